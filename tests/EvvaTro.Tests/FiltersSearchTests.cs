/*
 * Tests for the cases list filter with its saved presets, and for global search. The first test
 * seeds two cases, filters the list by status, saves that filter as a preset and re-applies it in
 * a new view model. The second seeds twenty matching cases plus the client and agreement from the
 * finance helper. It then checks hit grouping, the kind filter and chip counts, and the empty
 * state for a one-letter query. The third checks that a pasted court card link is recognised and
 * its identifiers become the query.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Queries;
using Xunit;

namespace EvvaTro.Tests;

public class FiltersSearchTests
{
    [Fact]
    public async Task AStatusFilterKeepsCasesInWorkAndItsPresetComesBack()
    {
        using var temp = new TempFolder();
        // The seeded case and the archived one created below make two rows. Only the seeded one
        // survives the status filter, so it must carry the Opened status.
        var contacts = await CasesContactsTests.OpenWithAuthorAsync(temp);
        await CasesContactsTests.CreateCaseWithClientAsync(contacts);
        // LoadAsync is never called on this view model. Even so, Items holds both cases after
        // CreateAsync, so the count includes the seeded case.
        var cases = new CasesViewModel();
        await cases.CreateAsync(new CaseItem { Title = "Архивное дело", Status = CaseStatus.Archived }, null);
        Assert.Equal(2, cases.Items.Count);

        // As the Single assertion shows, Toggle leaves exactly one criterion row to fill in.
        cases.Filter.Toggle();
        var row = Assert.Single(cases.Filter.Criteria);
        row.FieldKey = "status";
        row.OperatorCode = "isOne";
        // The option is the enum's integer value written as text, so the criterion matches the
        // numeric status and not its label.
        row.OptionId = ((int)CaseStatus.Opened).ToString();
        // One filled criterion gives the count 1 in the button text.
        Assert.Equal("Фильтр · 1", cases.Filter.FilterButtonText);
        // Filtering is applied asynchronously, so the test polls until the list shrinks instead of
        // asserting at once.
        await TempFolder.EventuallyAsync(() => cases.Items.Count == 1);
        Assert.Equal(CaseStatus.Opened, cases.Items[0].Case.Status);
        await cases.Filter.SaveCurrentAsync("В работе");

        var reopened = new CasesViewModel();
        await reopened.LoadAsync();
        var preset = Assert.Single(reopened.Filter.Presets);
        // Loading lists the saved preset but does not apply it, so both cases still show until
        // ApplyPreset is called.
        Assert.Equal(2, reopened.Items.Count);
        reopened.Filter.ApplyPreset(preset);
        await TempFolder.EventuallyAsync(() => reopened.Items.Count == 1);
        Assert.Equal("В работе", reopened.Items[0].Case.StatusLabel);
    }

    [Fact]
    public async Task SearchFindsAClientsCaseContactAndAgreementGroupedAndLimited()
    {
        using var temp = new TempFolder();
        // The helper's client is named "ООО Ромашка", which the lowercase query also matches. That
        // is how one contact and one agreement join the case hits.
        var (_, agreement, clientGuid) = await FinanceTests.AgreementWithFeeAsync(temp);
        for (var i = 1; i <= 20; i++)
        {
            var item = new CaseItem { Title = $"Ромашка: спор {i}" };
            // Each case links the helper's client through a CasePerson whose CaseGuid is the new
            // item's own Guid.
            await LocalCaseService.Current.CreateAsync(item, new CasePerson { CaseGuid = item.Guid, PersonGuid = clientGuid, Role = "Клиент", PersonName = "ООО Ромашка" }, AppSession.Current.AuditAuthor);
        }

        // Setting Query starts the search. The test waits until IsSearching is false and rows
        // exist.
        var search = new SearchViewModel(new SearchHistory()) { Query = "ромашка" };
        await TempFolder.EventuallyAsync(() => !search.IsSearching && search.HasRows);
        var headers = search.Rows.Where(row => row.IsHeader).Select(row => row.Header).ToList();
        // Group headers come in the fixed order: case, contact, agreement.
        Assert.Equal([SearchHitKindInfo.Label(SearchHitKind.Case), SearchHitKindInfo.Label(SearchHitKind.Contact), SearchHitKindInfo.Label(SearchHitKind.Agreement)], headers);
        var hits = search.Rows.Where(row => row.Hit is not null).Select(row => row.Hit!).ToList();
        Assert.Equal(20, hits.Count(hit => hit.Kind == SearchHitKind.Case));
        Assert.Equal(agreement.Guid, hits.Single(hit => hit.Kind == SearchHitKind.Agreement).Route.Id);
        Assert.Equal(clientGuid, hits.Single(hit => hit.Kind == SearchHitKind.Contact).Route.Id);

        // With the contact filter only two rows remain: the contact header and its single hit. The
        // chips still count the unfiltered result, 20 cases.
        search.KindFilter = SearchHitKind.Contact;
        Assert.Equal(2, search.Rows.Count);
        Assert.Equal(20, search.KindChips.Single(chip => chip.Kind == SearchHitKind.Case).Count);

        search.KindFilter = null;
        // A one-letter query yields no hit rows and the prompt to start typing, so a single
        // character does not count as a query.
        search.Query = "р";
        await TempFolder.EventuallyAsync(() => !search.IsSearching);
        Assert.DoesNotContain(search.Rows, row => row.Hit is not null);
        Assert.Equal("Начните вводить запрос", search.EmptyTitle);
    }

    [Fact]
    public void APastedCourtCardLinkGivesItsUidAsTheQuery()
    {
        // The uid comes first, then the case number with its escaped slash decoded.
        var court = CourtSearchUrl.Detect("https://mos-gorsud.ru/rs/savelovskij/services/cases/civil/details/6b4d?uid=77RS0001-01-2026-000123-45&number=2-15%2F2026");
        Assert.NotNull(court);
        Assert.Equal(["77RS0001-01-2026-000123-45", "2-15/2026"], court.SearchableValues);
        Assert.Equal("Карточка дела: Мосгорсуд", court.SourceLabel);
        // The same uid parameter on an unknown host gives null, so recognition rests on the host
        // and not on the parameter.
        Assert.Null(CourtSearchUrl.Detect("https://example.com/cases?uid=77RS0001-01-2026-000123-45"));

        // Without a number parameter, only the uid is offered as a court value.
        var search = new SearchViewModel(new SearchHistory()) { Query = "https://mos-gorsud.ru/rs/savelovskij/services/cases/civil/details/6b4d?uid=77RS0001-01-2026-000123-45" };
        Assert.True(search.HasCourt);
        Assert.Equal(["77RS0001-01-2026-000123-45"], search.CourtValues);
        // Cancel stops the search that the Query setter started.
        search.Cancel();
    }
}
