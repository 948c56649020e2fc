/*
 * Exercises contacts, cases and the case card through their view models on a fresh workspace file,
 * including the rules that refuse bad input and the labels that case list rows compute.
 * OpenWithAuthorAsync and CreateCaseWithClientAsync build the usual starting point: an own
 * natural-person card first, then an organization client and a case naming it as client. Other
 * test classes reuse both helpers. The own card has to come first, because a contact cannot be
 * created without it.
 */
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Monitoring;
using Microsoft.UI.Xaml;
using Xunit;

namespace EvvaTro.Tests;

public class CasesContactsTests
{
    /// <summary>A workspace whose author is the lawyer's own card, as "create own card" makes it.</summary>
    internal static async Task<ContactsViewModel> OpenWithAuthorAsync(TempFolder temp)
    {
        // Opens a fresh workspace file first; CreateOwnAsync accepts only a natural person, as a
        // later test checks.
        await BindingWizardTests.OpenWorkspaceAsync(temp);
        var contacts = new ContactsViewModel();
        await contacts.CreateOwnAsync(new Person { Type = PersonType.Natural, LastName = "Смирнова", FirstName = "Анна" });
        return contacts;
    }

    /// <summary>
    /// The caller relies on contacts.Selected being the organization just created. The code
    /// "lm.v1.debt" is what the card later shows as "Взыскание задолженности".
    /// </summary>
    internal static async Task<(CaseItem Case, Person Client)> CreateCaseWithClientAsync(ContactsViewModel contacts, string title = "Ромашка: взыскание долга")
    {
        await contacts.CreateAsync(new Person { Type = PersonType.Organization, PublicName = "ООО Ромашка", Inn = "7701000001" });
        var client = contacts.Selected!;
        var cases = new CasesViewModel();
        var item = new CaseItem { Title = title, Code = "lm.v1.debt" };
        var saved = await cases.CreateAsync(item, new CasePerson { CaseGuid = item.Guid, PersonGuid = client.Guid, Role = "Клиент", PersonName = client.DisplayName });
        return (saved, client);
    }

    [Fact]
    public async Task ContactsAndACaseAreCreatedListedSearchedAndEditedOnTheCard()
    {
        using var temp = new TempFolder();
        var contacts = await OpenWithAuthorAsync(temp);
        var (created, client) = await CreateCaseWithClientAsync(contacts);
        // Two contacts: the own card from the setup and the firm.
        Assert.Equal(2, contacts.Items.Count);

        var cases = new CasesViewModel();
        // A null participant gives a case with no client, which is used below to test setting the
        // first client.
        var labour = await cases.CreateAsync(new CaseItem { Title = "Трудовой спор" }, null);
        Assert.Equal(2, cases.Items.Count);
        Assert.Equal("2 дел", cases.StatusText);
        // Lowercase "ромашка" still finds the case, so the search ignores case. Filtering
        // completes asynchronously, which is why the count is polled rather than read at once.
        cases.SearchText = "ромашка";
        await TempFolder.EventuallyAsync(() => cases.Items.Count == 1);
        Assert.Equal("ООО Ромашка", cases.Items[0].Case.ClientName);

        var card = new CaseDetailViewModel();
        await card.LoadAsync(created.Guid);
        Assert.Equal("ООО Ромашка", card.ClientText);
        Assert.Equal("Взыскание задолженности", card.TypeText);
        // The own card is the only natural person, so it is picked as representative, giving two
        // participants.
        await card.AddParticipantAsync(new CasePerson { PersonGuid = contacts.Items.First(p => p.Type == PersonType.Natural).Guid, Role = "Представитель", PersonName = "Смирнова Анна" });
        Assert.Equal(2, card.Participants.Count);
        await card.SaveStageAsync(new CaseStage { StageName = "Первая инстанция", Instance = 1, NumberInCourt = "2-15/2026" });
        await card.SaveEventAsync(new CaseEvent { EventCode = "court_hearing", EventAt = new DateTime(2026, 12, 20, 10, 0, 0), IsPlanned = true });
        Assert.Single(card.Stages);
        Assert.Single(card.Events);

        // Saving the closed status and reading the case into a new view model shows that status,
        // participants and events were persisted, not only held in memory.
        var edited = card.Item!;
        edited.Status = CaseStatus.Closed;
        await card.SaveAsync(edited);
        var reread = new CaseDetailViewModel();
        await reread.LoadAsync(created.Guid);
        Assert.Equal("Завершено", reread.StatusText);
        Assert.Equal(2, reread.Participants.Count);
        Assert.Single(reread.Events);

        // The first client, set from the edit dialog, shows at once on the participants tab.
        var labourCard = new CaseDetailViewModel();
        await labourCard.LoadAsync(labour.Guid);
        var raised = new List<string?>();
        labourCard.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // The visibility notice must fire, or the participants tab would keep showing its empty
        // state until reloaded.
        await labourCard.SetClientAsync(client.Guid);
        Assert.Contains(nameof(CaseDetailViewModel.ParticipantsListVisibility), raised);
    }

    [Fact]
    public async Task AnEmptyTitleIsRefusedWithTheDialogsMessage()
    {
        using var temp = new TempFolder();
        await OpenWithAuthorAsync(temp);
        // A title of only spaces counts as empty.
        var error = await Assert.ThrowsAsync<CaseWriteException>(() => new CasesViewModel().CreateAsync(new CaseItem { Title = "  " }, null));
        Assert.Equal("Укажите название дела.", error.Message);
    }

    [Fact]
    public async Task AContactNeedsAnAuthorAndOnlyANaturalPersonCanBeTheOwnCard()
    {
        using var temp = new TempFolder();
        await BindingWizardTests.OpenWorkspaceAsync(temp);
        var contacts = new ContactsViewModel();
        // With no own card yet, both calls fail; the second also shows that an organization cannot
        // become the own card.
        await Assert.ThrowsAsync<InvalidOperationException>(() => contacts.CreateAsync(new Person { Type = PersonType.Organization, PublicName = "ООО Ромашка" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => contacts.CreateOwnAsync(new Person { Type = PersonType.Organization, PublicName = "ООО Ромашка" }));
        await contacts.CreateOwnAsync(new Person { Type = PersonType.Natural, LastName = "Смирнова", FirstName = "Анна", SecondName = "Петровна" });
        // The display name joins last, first and second names with spaces.
        Assert.Equal("Смирнова Анна Петровна", contacts.Selected!.DisplayName);
        Assert.Equal("Физ. лицо", contacts.Selected.KindLabel);
    }

    [Fact]
    public void LabelsParticipantLinesAndMonitoringFlagsFollowTheRows()
    {
        Assert.Equal("В работе", CaseStatusOption.LabelOf(CaseStatus.Opened));
        Assert.Equal("В архиве", new CaseItem { Status = CaseStatus.Archived }.StatusLabel);
        // A case code with no known type falls back to "Другое".
        Assert.Equal("Другое", new CaseItem { Code = "unknown" }.TypeLabel);

        var item = new CaseItem
        {
            Title = "Ромашка",
            Uid = "77RS0001-01-2026-000123-45",
            Participants =
            [
                new CasePerson { PersonGuid = "p1", Role = "Клиент", PersonName = "ООО Ромашка" },
                new CasePerson { PersonGuid = "p2", Role = "Судья", PersonName = "Иванов И. И." },
                new CasePerson { PersonGuid = null, Role = "Ответчик", PersonName = "Без карточки" },
                new CasePerson { PersonGuid = "p3", Role = "", PersonName = "Петров" },
            ],
        };
        var row = new CaseListRow(item);
        // The expected text leaves out the judge and the row with no PersonGuid, and an empty role
        // drops the " — role" part, so only two of the four rows appear.
        Assert.Equal("ООО Ромашка — Клиент; Петров", row.ParticipantsDescription);
        Assert.Equal("", row.ExtraParticipants);

        Assert.Equal(Visibility.Collapsed, row.MonitoringVisibility);
        // This first match is by UIN, equal to the case's Uid, and the case has no changes, so the
        // normal marker shows.
        row.UpdateMonitoring(new CaseMonitoringIndex([new LocalMonitoringCase { CaseUin = "77RS0001-01-2026-000123-45" }]));
        Assert.Equal(Visibility.Visible, row.NormalMonitoringVisibility);
        // This second match is by case guid alone; HasChanges switches the row to the changed
        // marker and description.
        row.UpdateMonitoring(new CaseMonitoringIndex([new LocalMonitoringCase { CaseGuid = Guid.Parse(item.Guid), HasChanges = true }]));
        Assert.Equal(Visibility.Visible, row.ChangedMonitoringVisibility);
        Assert.Equal("На мониторинге, есть изменения", row.MonitoringDescription);
    }
}
