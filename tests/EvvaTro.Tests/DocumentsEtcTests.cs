/*
 * Tests documents with versions, templates, powers of attorney, assignments, the inbox and the
 * dashboard, each on a workspace built by the shared helpers (an own card, a firm client and one
 * case). Each view model or service is called the way a page would call it, and rules are checked
 * through the exception types and messages it throws. Dates are set relative to today, so statuses
 * such as "expiring soon" or "overdue" hold whenever the tests run.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Assignments;
using EvvaTro.Core.Authorities;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Documents;
using EvvaTro.Core.Tasks;
using EvvaTro.Core.Time;
using EvvaTro.Core.Workspace;
using Xunit;

namespace EvvaTro.Tests;

public class DocumentsEtcTests
{
    [Fact]
    public async Task DocumentsTemplatesAndPowersOfAttorneyAreKeptForACase()
    {
        using var temp = new TempFolder();
        var (@case, client) = await CasesContactsTests.CreateCaseWithClientAsync(await CasesContactsTests.OpenWithAuthorAsync(temp));
        var documents = new DocumentsViewModel();
        // A new document starts as version 1, and adding a file makes version 2. Order() makes the
        // check independent of how Versions is sorted.
        await documents.SaveAsync(new DocumentItem { Title = "Исковое заявление", CaseGuid = @case.Guid, FileName = "иск-1.docx" }, isNew: true);
        await documents.AddVersionAsync(documents.Selected!.Guid, new DocumentVersion { FileName = "иск-2.docx", Note = "После правок клиента" });
        var document = documents.Selected!;
        Assert.Equal([1, 2], document.Versions.Select(version => version.Number).Order());
        // The document's FileName follows the latest version, not the first one saved.
        Assert.Equal(("иск-2.docx", @case.Title), (document.FileName, document.CaseTitle));
        var untitled = await Assert.ThrowsAsync<DocumentWriteException>(() => documents.SaveAsync(new DocumentItem { Title = " " }, isNew: true));
        Assert.Equal("Укажите название документа.", untitled.Message);

        var templates = new TemplatesViewModel();
        // The template reuses the saved document's DocType.
        await templates.SaveAsync(new DocumentTemplate { Title = "Претензия", Category = "Письма и запросы", DocType = documents.Selected.DocType });
        var template = templates.Selected!;
        Assert.Equal(("Свой", "Письма и запросы"), (template.KindLabel, template.CategoryLabel));
        // Generating from the template produces a document titled "template — case" and counts one
        // use. The documents list has to be reloaded before the generated document shows as the
        // second item.
        var produced = await templates.GenerateAsync(template.Guid, @case.Guid, @case.Title);
        Assert.Equal("Претензия — " + @case.Title, produced.Title);
        Assert.Equal("использован 1 раз", templates.Items.Single(item => item.Guid == template.Guid).UsageLabel);
        await documents.LoadAsync();
        Assert.Equal(2, documents.Items.Count);

        var attorney = new AttorneyViewModel();
        // Issued 11 months ago and expiring in 10 days, the power counts as expiring soon and
        // raises the attention count to 1.
        await attorney.SaveAsync(new AuthorityDoc
        {
            Number = "77 АА 1234567", IssueDate = DateOnly.FromDateTime(DateTime.Today).AddMonths(-11), ExpiryDate = DateOnly.FromDateTime(DateTime.Today).AddDays(10),
            PrincipalGuid = client.Guid, RepresentativeGuid = AppSession.Current.CurrentPersonGuid, Powers = ["Подписание иска"], CaseGuids = [@case.Guid],
        }, isNew: true);
        Assert.Equal(("Скоро истекает", "ООО Ромашка"), (attorney.Selected!.StatusLabel, attorney.Selected.PrincipalName));
        Assert.Equal("1 требуют внимания", attorney.StatusText);
        await attorney.RevokeAsync(attorney.Selected.Guid);
        Assert.Equal("Отозвана", attorney.Selected!.StatusLabel);
        // A power that is already revoked cannot be revoked again.
        await Assert.ThrowsAsync<AuthorityWriteException>(() => attorney.RevokeAsync(attorney.Selected.Guid));
    }

    [Fact]
    public async Task AnAssignmentIsGivenAcceptedAndCompleted()
    {
        using var temp = new TempFolder();
        var (@case, client) = await CasesContactsTests.CreateCaseWithClientAsync(await CasesContactsTests.OpenWithAuthorAsync(temp));
        var me = AppSession.Current.CurrentPersonGuid!;
        // Assigning to the firm client is refused because only a natural person can carry out an
        // assignment. The current user is passed as the author, along with the workspace file
        // path.
        var toFirm = await Assert.ThrowsAsync<AssignmentWriteException>(() => LocalAssignmentService.Current.CreateAsync(
            new AssignmentCreateRequest { TargetType = "case", TargetGuid = @case.Guid, AssignedToGuid = client.Guid }, me, LocalWorkspace.Current.FilePath));
        Assert.Equal("Исполнителем может быть только человек.", toFirm.Message);
        await LocalAssignmentService.Current.CreateAsync(
            new AssignmentCreateRequest { TargetType = "case", TargetGuid = @case.Guid, AssignedToGuid = me, Message = "Подготовить отзыв" }, me, LocalWorkspace.Current.FilePath);

        var assignments = new AssignmentsViewModel();
        await assignments.LoadAsync();
        var given = Assert.Single(assignments.Items);
        Assert.Equal("Дело: " + @case.Title, given.TargetLine);
        // Completing is refused before the assignment has been accepted.
        await Assert.ThrowsAsync<AssignmentWriteException>(() => assignments.CompleteAsync(given, "рано"));
        await assignments.AcceptAsync(given);
        await assignments.CompleteAsync(assignments.Items.Single(), "Отзыв направлен");
        var done = assignments.Items.Single();
        Assert.Equal(("completed", "Отзыв направлен"), (done.Status, done.CompletionNote));
        // The count matches the three steps taken: given, accepted and completed.
        Assert.Equal(3, done.Events.Count);
    }

    [Fact]
    public async Task TheInboxTakesOutcomesAndTheDashboardCountsTheRows()
    {
        using var temp = new TempFolder();
        var (@case, _) = await CasesContactsTests.CreateCaseWithClientAsync(await CasesContactsTests.OpenWithAuthorAsync(temp));
        // The closed case is why the KpiCases figure below is 1 even though two cases exist.
        await new CasesViewModel().CreateAsync(new CaseItem { Title = "Закрытое дело", Status = CaseStatus.Closed }, null);
        var card = new CaseDetailViewModel();
        await card.LoadAsync(@case.Guid);
        // This past hearing with no outcome feeds both the dashboard's "Нет исхода" item and the
        // single inbox entry. The hearing in two days is only upcoming.
        await card.SaveEventAsync(new CaseEvent { EventCode = "court_hearing", EventAt = DateTime.Today.AddDays(-3).AddHours(10), IsPlanned = true });
        await card.SaveEventAsync(new CaseEvent { EventCode = "court_hearing", EventAt = DateTime.Today.AddDays(2).AddHours(11), IsPlanned = true });
        await card.AddTaskAsync(new TaskItem { Caption = "Отзыв просрочен", Finish = DateTime.Today.AddDays(-1) });
        await card.AddTaskAsync(new TaskItem { Caption = "Ходатайство", Finish = DateTime.Today.AddDays(1) });
        // 90 minutes show as "1,5" hours, with a comma as the decimal separator.
        await new TimeViewModel().CreateAsync(new TimeEntry { DurationMin = 90, Description = "Заседание", AuthorGuid = AppSession.Current.CurrentPersonGuid });

        var dashboard = new DashboardViewModel();
        await dashboard.LoadAsync();
        string Kpi(string key) => dashboard.Kpis.Single(kpi => kpi.Key == key).Value;
        // Worked figures: one open case; one overdue task, due yesterday; one hearing in the
        // KpiHearings figure; 90 / 60 = 1.5 hours.
        Assert.Equal(("1", "1", "1", "1,5"), (Kpi("KpiCases"), Kpi("KpiOverdue"), Kpi("KpiHearings"), Kpi("KpiTime")));
        Assert.Equal(["Отзыв просрочен", "Нет исхода: Судебное заседание"], dashboard.Attention.Select(item => item.Headline));
        Assert.Equal(2, dashboard.Upcoming.Count);
        Assert.Equal("ООО Ромашка", Assert.Single(dashboard.Clients).Name);

        var inbox = new InboxViewModel();
        await inbox.LoadAsync();
        var hearing = Assert.Single(inbox.Items);
        Assert.True(hearing.CanConfirm);
        Assert.Equal("3 дн. назад", hearing.DaysAgoLabel);
        // Confirming the first offered outcome clears the only inbox item. After a reload the
        // dashboard keeps one attention row, the overdue task.
        await inbox.ConfirmAsync(hearing.EventGuid, hearing.Outcomes[0].Code);
        Assert.Empty(inbox.Items);
        Assert.Equal("Всё разобрано", inbox.StatusText);
        await dashboard.LoadAsync();
        Assert.Single(dashboard.Attention);
    }
}
