/*
 * Tests for court-site monitoring against a local CourtSiteServer. They add requests by card link
 * and by UID, then run checks through a change, an outage and a recovery. They also cover pausing
 * scheduled runs, turning a found case into a linked CRM case, and refusing bad input. Every test
 * uses the same LocalCourtMonitoringService.Current instance after opening its folder with an
 * author.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Monitoring;
using Microsoft.UI.Xaml;
using Xunit;

namespace EvvaTro.Tests;

public class MonitoringTests
{
    private static LocalCourtMonitoringService Monitoring => LocalCourtMonitoringService.Current;

    [Fact]
    public async Task ACardIsWatchedByLinkAndUidThroughChangesFailuresAndRecovery()
    {
        using var temp = new TempFolder();
        await using var court = await CourtSiteServer.StartAsync(temp);
        await CasesContactsTests.OpenWithAuthorAsync(temp);
        // A value of 60 here later gives a next check about an hour ahead, so this argument is the
        // minutes between checks; here it is 0.
        var byLink = await Monitoring.AddRequestAsync(new MonitoringRequestDraft { Kind = MonitoringRequestKind.DirectUrl, DirectCaseUrl = CourtSiteServer.CardUrl }, 0, default);
        // The UID is lowered to show that matching ignores letter case.
        var byUid = await Monitoring.AddRequestAsync(new MonitoringRequestDraft { Kind = MonitoringRequestKind.Uid, Uid = CourtSiteServer.Uid.ToLowerInvariant() }, 0, default);

        var first = await Monitoring.RunAllAsync(default);
        // Both requests are checked with no failures and resolve to one watched case.
        Assert.Equal((2, 0), (first.Checked, first.Failed));
        var watched = Assert.Single(Monitoring.GetCases());
        Assert.Equal(("2-15/2026", "Иванова И. И.", "20.12.2026 10:00 · Зал 5"), (watched.CaseNum, watched.Judge, watched.NextHearing));
        Assert.Equal("Истец: ООО Ромашка; Ответчик: ООО Лютик", watched.Participants);
        Assert.Equal(new[] { byLink.Id, byUid.Id }.Order(), Monitoring.GetRequestIdsForCase(watched.Id).Order());
        // Index 0 is the newest event, as the ordered list at the end of the test shows.
        Assert.Equal(MonitoringEventKind.Initial, Monitoring.GetEvents()[0].Kind);
        // A UID request takes its title from the number of the case it found.
        Assert.Equal("Дело № 2-15/2026", Monitoring.GetRequests().Single(request => request.Id == byUid.Id).Title);

        // Publish swaps in a card with a new hearing. The next check reports the old and new
        // values joined by an arrow.
        court.Publish(CourtSiteServer.Card(hearing: "15.01.2027 11:30"));
        Assert.True(await Monitoring.RunRequestAsync(byLink.Id, default));
        var changed = Monitoring.GetEvents()[0];
        Assert.Equal((MonitoringEventKind.Changed, "Изменились судебные заседания"), (changed.Kind, changed.Title));
        Assert.Equal("20.12.2026 10:00 · Зал 5 → 15.01.2027 11:30 · Зал 5", changed.Details);
        Assert.True(Monitoring.GetCases().Single().HasChanges);

        await court.StopAsync();
        // With the site stopped, the check returns false, stores LastError and adds an Error
        // event.
        Assert.False(await Monitoring.RunRequestAsync(byUid.Id, default));
        var failed = Monitoring.GetRequests().Single(request => request.Id == byUid.Id);
        Assert.StartsWith("Сайт суда недоступен", failed.LastError);
        Assert.Equal(MonitoringEventKind.Error, Monitoring.GetEvents()[0].Kind);

        await court.StartAsync();
        // The first successful check after a failure adds Recovered and clears LastError.
        Assert.True(await Monitoring.RunRequestAsync(byUid.Id, default));
        Assert.Equal(MonitoringEventKind.Recovered, Monitoring.GetEvents()[0].Kind);
        Assert.Null(Monitoring.GetRequests().Single(request => request.Id == byUid.Id).LastError);
        // Distinct over the newest-first list gives the whole story in reverse.
        Assert.Equal(
            [MonitoringEventKind.Recovered, MonitoringEventKind.Error, MonitoringEventKind.Changed, MonitoringEventKind.Initial],
            Monitoring.GetEvents().Select(item => item.Kind).Distinct());
    }

    [Fact]
    public async Task PausingStopsScheduledRuns()
    {
        using var temp = new TempFolder();
        await using var court = await CourtSiteServer.StartAsync(temp);
        await CasesContactsTests.OpenWithAuthorAsync(temp);
        try
        {
            // Pausing comes before adding the request, so the first tick finds nothing to run.
            await Monitoring.SetPausedAsync(true);
            var request = await Monitoring.AddRequestAsync(new MonitoringRequestDraft { Kind = MonitoringRequestKind.DirectUrl, DirectCaseUrl = CourtSiteServer.CardUrl }, 60, default);
            Assert.True(Monitoring.IsPaused);
            await Monitoring.TickAsync();
            Assert.Empty(Monitoring.GetEvents());

            await Monitoring.SetPausedAsync(false);
            // After unpausing, one tick runs the due request and moves NextCheckAt 59–60 minutes
            // ahead. The next tick therefore runs nothing.
            await Monitoring.TickAsync();
            Assert.Single(Monitoring.GetEvents());
            var next = Monitoring.GetRequests().Single().NextCheckAt!.Value;
            Assert.InRange(next - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(60));
            await Monitoring.TickAsync();
            Assert.Single(Monitoring.GetEvents());
        }
        finally
        {
            // The service instance outlives the test, so it is unpaused even when an assertion
            // fails.
            await Monitoring.SetPausedAsync(false);
        }
    }

    [Fact]
    public async Task AFoundCaseBecomesALinkedCrmCaseThatTheCasesListFlags()
    {
        using var temp = new TempFolder();
        await using var court = await CourtSiteServer.StartAsync(temp);
        await CasesContactsTests.OpenWithAuthorAsync(temp);
        await Monitoring.AddRequestAsync(new MonitoringRequestDraft { Kind = MonitoringRequestKind.DirectUrl, DirectCaseUrl = CourtSiteServer.CardUrl }, 0, default);
        await Monitoring.RunAllAsync(default);
        var found = Monitoring.GetCases().Single();
        Assert.Null(found.CaseGuid);

        // What "Завести дело" does once its dialog is confirmed.
        var draft = MonitoringCrmCaseMapper.ToDraft(found);
        var saved = await LocalCaseService.Current.CreateAsync(draft.Case, null, AppSession.Current.AuditAuthor);
        await LocalCaseService.Current.ApplyProgressAsync(saved.Guid, draft.Progress, AppSession.Current.AuditAuthor);
        // The case service keeps guids as strings, while the link takes a Guid, hence Parse.
        await Monitoring.LinkCrmCaseAsync(found.Id, Guid.Parse(saved.Guid));

        Assert.Equal(saved.Guid, Monitoring.GetCase(found.Id)!.CaseGuid.ToString());
        Assert.Equal(("2-15/2026", CourtSiteServer.Uid, "Взыскание долга"), (saved.NumberInCourt, saved.Uid, saved.Title));
        // Applying the progress creates one event, the hearing from the card.
        var hearing = Assert.Single(await LocalCaseService.Current.ListEventsAsync(saved.Guid));
        Assert.Equal(new DateTime(2026, 12, 20, 10, 0, 0), hearing.EventAt);

        var cases = new CasesViewModel();
        await cases.LoadAsync();
        var row = Assert.Single(cases.Items);
        // A linked case shows both monitoring markers in the list.
        Assert.Equal((Visibility.Visible, Visibility.Visible), (row.MonitoringVisibility, row.NormalMonitoringVisibility));
    }

    [Fact]
    public async Task AnInvalidLinkIsRefusedWithTheDialogsMessage()
    {
        using var temp = new TempFolder();
        await CasesContactsTests.OpenWithAuthorAsync(temp);
        // ThrowsAnyAsync accepts any ArgumentException subtype. Only the message is compared.
        async Task<string> Refusal(MonitoringRequestDraft draft) =>
            (await Assert.ThrowsAnyAsync<ArgumentException>(() => Monitoring.AddRequestAsync(draft, 0, default))).Message;
        Assert.Equal("Поддерживаются сайты mos-gorsud.ru, mos-sud.ru, *.sudrf.ru и vsrf.ru.",
            await Refusal(new() { Kind = MonitoringRequestKind.DirectUrl, DirectCaseUrl = "https://example.com/cases/1" }));
        // A bare loopback address gets its own message, separate from unsupported hosts.
        Assert.Equal("Адрес указывает не на сайт суда.", await Refusal(new() { Kind = MonitoringRequestKind.DirectUrl, DirectCaseUrl = "http://127.0.0.1:5190/cases/1" }));
        Assert.Equal("Вставьте ссылку на карточку дела на сайте суда.", await Refusal(new() { Kind = MonitoringRequestKind.DirectUrl, DirectCaseUrl = "не ссылка" }));
        Assert.StartsWith("Укажите УИД дела", await Refusal(new() { Kind = MonitoringRequestKind.Uid, Uid = "12345" }));
        // Refused requests leave nothing stored.
        Assert.Empty(Monitoring.GetRequests());
    }
}
