/*
 * Tests the task, time and calendar view models against a workspace opened with an author set,
 * through the helpers in CasesContactsTests. Tasks are created, completed, reopened and filtered
 * by bucket. Time entries are totalled per period, with an entry of zero length refused. A week
 * view merges tasks with case events, and dragging an event saves its new time to the case.
 */
using EvvaTro.App.Calendar;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Calendar;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Tasks;
using EvvaTro.Core.Time;
using Kalends;
using Xunit;

namespace EvvaTro.Tests;

public class TasksTimeCalendarTests
{
    [Fact]
    public async Task TasksForACaseAreAddedCompletedAndFilteredByBucket()
    {
        using var temp = new TempFolder();
        var (@case, _) = await CasesContactsTests.CreateCaseWithClientAsync(await CasesContactsTests.OpenWithAuthorAsync(temp));
        var tasks = new TasksViewModel();
        // Both tasks are tied to the case, and the view model fills in each task's case title from
        // that link.
        var claim = await tasks.CreateAsync(new TaskItem { Caption = "Подать иск", CaseGuid = @case.Guid, GtdStatus = GtdStatus.Next, Finish = DateTime.Today.AddDays(2) });
        await tasks.CreateAsync(new TaskItem { Caption = "Ждать ответа на претензию", CaseGuid = @case.Guid, GtdStatus = GtdStatus.Waiting, Finish = DateTime.Today.AddDays(9) });
        Assert.Equal(2, tasks.Items.Count);
        Assert.All(tasks.Items, task => Assert.Equal(@case.Title, task.CaseTitle));

        await tasks.MarkDoneAsync(tasks.Items.Single(task => task.Guid == claim.Guid));
        // A fresh view model reloads from the workspace, so the done state checked below is what
        // was stored, not what is held in memory.
        var reloaded = new TasksViewModel();
        await reloaded.LoadAsync();
        var done = reloaded.Items.Single(task => task.Guid == claim.Guid);
        Assert.True(done.IsDone);
        Assert.Equal("done", done.StoredGtdStatusCode);
        // Moving a finished task to another bucket, as the task dialog does, opens it again.
        TaskEdit.ApplyStatusChoice(done, true, GtdStatus.Next, null);
        await reloaded.SaveAsync(done);
        Assert.False(reloaded.Items.Single(task => task.Guid == claim.Guid).IsDone);

        reloaded.BucketCode = "waiting";
        // With the bucket set to "waiting", the list shows only the waiting task. The reopened
        // task is in Next.
        Assert.Equal("Ждать ответа на претензию", Assert.Single(reloaded.Items).Caption);
        // A caption of only whitespace is refused, so a blank task is never written.
        await Assert.ThrowsAsync<TaskWriteException>(() => reloaded.CreateAsync(new TaskItem { Caption = " " }));
    }

    [Fact]
    public async Task TimeEntriesAreTotalledPerPeriodAndOneWithoutDurationIsRefused()
    {
        using var temp = new TempFolder();
        await CasesContactsTests.OpenWithAuthorAsync(temp);
        var time = new TimeViewModel();
        var today = DateOnly.FromDateTime(DateTime.Today);
        await time.CreateAsync(new TimeEntry { EntryDate = today, DurationMin = 90, Description = "Подготовка иска" });
        await time.CreateAsync(new TimeEntry { EntryDate = today.AddDays(-3), DurationMin = 30, Description = "Звонок клиенту" });
        await time.CreateAsync(new TimeEntry { EntryDate = today.AddDays(-40), DurationMin = 45, Description = "Консультация" });

        // Day counts only today's 90 min, shown as 1 h 30 min, with 1 of the 3 entries.
        time.PeriodCode = "day";
        Assert.Equal("1 ч 30 мин за период · 1 из 3", time.StatusText);
        time.PeriodCode = "week";
        // Week adds the entry from three days back: 90 + 30 = 120 min, shown as 2 h, with 2 of 3.
        // The entry from 40 days back falls outside.
        Assert.Equal("2 ч за период · 2 из 3", time.StatusText);
        time.PeriodCode = "all";
        // All periods sum to 90 + 30 + 45 = 165 min, which is 2 h 45 min.
        Assert.Equal("2 ч 45 мин за период · 3 из 3", time.StatusText);

        var error = await Assert.ThrowsAsync<TimeWriteException>(() => time.CreateAsync(new TimeEntry { EntryDate = today, DurationMin = 0 }));
        Assert.Equal("Укажите длительность больше нуля.", error.Message);
    }

    [Fact]
    public async Task TheWeekShowsTasksAndCaseEventsAndMovingOneSavesTheNewTime()
    {
        using var temp = new TempFolder();
        var (@case, _) = await CasesContactsTests.CreateCaseWithClientAsync(await CasesContactsTests.OpenWithAuthorAsync(temp));
        // The Monday of next week, so both the task set a day later and the event set two days
        // later fall inside one shown week.
        var monday = KalendsDate.StartOfWeek(DateTime.Today.AddDays(7), DayOfWeek.Monday);
        await new TasksViewModel().CreateAsync(new TaskItem { Caption = "Отзыв на иск", CaseGuid = @case.Guid, Finish = monday.AddDays(1) });
        // Due 30 days after that Monday, so this task falls outside the week and the count below
        // stays 2.
        await new TasksViewModel().CreateAsync(new TaskItem { Caption = "Через месяц", Finish = monday.AddDays(30) });
        var card = new CaseDetailViewModel();
        await card.LoadAsync(@case.Guid);
        await card.SaveEventAsync(new CaseEvent { EventCode = "court_hearing", EventAt = monday.AddDays(2).AddHours(10), IsPlanned = true });

        var calendar = new CalendarViewModel { Mode = KalendsMode.Week, SelectedDate = DateOnly.FromDateTime(monday) };
        await calendar.LoadAsync();
        // Only items that overlap the week from Monday to the next Monday are kept.
        var week = calendar.SchedulerEvents.Where(item => KalendsDate.Intersects(item, monday, monday.AddDays(7))).Cast<CalendarKalendsItem>().ToList();
        Assert.Equal(2, week.Count);
        var hearing = week.Single(item => item.Entry.Kind == CalendarEntryKind.Event);
        Assert.Equal(monday.AddDays(2).AddHours(10), hearing.Start);
        Assert.Equal(KalendsColor.FromRgb(0x74, 0x4D, 0xA9), hearing.Color);
        Assert.NotNull(calendar.FindEvent(hearing.Entry));
        // A task is shown as an all-day item. The event keeps its 10:00 start time.
        Assert.True(week.Single(item => item.Entry.Kind == CalendarEntryKind.Task).IsAllDay);

        // Moving the event to 14:00–15:00 on Thursday writes the new time to the case event, and
        // the calendar's items are refreshed.
        await calendar.MoveAsync(hearing.Entry, monday.AddDays(3).AddHours(14), monday.AddDays(3).AddHours(15));
        var moved = (await LocalCaseService.Current.ListEventsAsync(@case.Guid)).Single();
        Assert.Equal(monday.AddDays(3).AddHours(14), moved.EventAt);
        Assert.Contains(calendar.SchedulerEvents, item => item.Start == monday.AddDays(3).AddHours(14));
    }
}
