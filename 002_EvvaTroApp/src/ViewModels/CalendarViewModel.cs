/*
 * Shows task due dates and dated case events from the local services on a scheduler and lets
 * entries be dragged to new times. LoadAsync reads both sources, indexes tasks and events by GUID
 * and rebuilds the entry list, which PublishEvents turns into scheduler items. FindTask and
 * FindEvent map a scheduler entry back to its record through those indexes, so they only see what
 * the latest load found. MoveAsync writes the new time, saves it and reloads. SelectedDate and
 * Mode drive period navigation and the title.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Calendar;
using EvvaTro.App.Services;
using EvvaTro.Core.Calendar;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Tasks;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class CalendarViewModel : ObservableObject
{
    private readonly LocalTaskService _tasks = LocalTaskService.Current;
    private readonly LocalCaseService _cases = LocalCaseService.Current;
    private readonly List<CalendarEntry> _all = [];
    private readonly Dictionary<string, TaskItem> _tasksByGuid = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CaseEvent> _eventsByGuid = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced on every load, so a newer LoadAsync cancels any load still in progress.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public IReadOnlyList<Kalends.IKalendsEvent> SchedulerEvents { get; private set; } = [];

    [ObservableProperty] public partial DateOnly SelectedDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] public partial Kalends.KalendsMode Mode { get; set; } = Kalends.KalendsMode.Month;
    [ObservableProperty] public partial string StatusText { get; set; } = "Загрузка…";
    [ObservableProperty] public partial string PeriodTitle { get; set; } = "";
    [ObservableProperty] public partial string? ErrorText { get; set; }
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    public CalendarViewModel()
    {
        // The change hooks do not fire for initial property values, so the title is built once
        // here.
        UpdatePeriodTitle();
    }

    public async Task LoadAsync()
    {
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        ErrorText = null;
        try
        {
            var tasks = await _tasks.ListAsync(token);
            var events = await _cases.ListDatedEventsAsync(token);
            // A superseded load stops before touching the shared collections, so it cannot
            // overwrite the results of the newer one.
            if (token.IsCancellationRequested) return;
            _tasksByGuid.Clear();
            // All tasks are indexed, including finished ones, even though only open tasks with a
            // due date get calendar entries.
            foreach (var task in tasks) _tasksByGuid[task.Guid] = task;
            _eventsByGuid.Clear();
            _all.Clear();
            foreach (var (caseEvent, number) in events)
            {
                // Events with no date cannot be placed on the calendar and are left out of both
                // the index and the entries.
                if (caseEvent.EventDate is null) continue;
                _eventsByGuid[caseEvent.Guid] = caseEvent;
                _all.Add(CalendarEntry.FromEvent(caseEvent, number));
            }
            foreach (var task in tasks.Where(item => !item.IsDone && item.DueDate is not null))
                _all.Add(CalendarEntry.FromTask(task));
            PublishEvents();
            StatusText = "Сроки задач и события дел из локальной базы.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать календарь";
            // On failure the calendar is emptied instead of keeping entries that could be out of
            // date.
            _all.Clear(); _tasksByGuid.Clear(); _eventsByGuid.Clear(); PublishEvents();
        }
        finally
        {
            UpdatePeriodTitle();
            // ErrorVisibility is computed, so its change has to be raised by hand.
            OnPropertyChanged(nameof(ErrorVisibility));
        }
    }

    public void Cancel() => _loadCancellation.Cancel();

    public TaskItem? FindTask(CalendarEntry entry)
    {
        if (entry.Kind != CalendarEntryKind.Task || string.IsNullOrWhiteSpace(entry.TaskGuid))
            return null;
        // An entry whose record is missing from the latest load yields null, and MoveAsync then
        // does nothing.
        return _tasksByGuid.TryGetValue(entry.TaskGuid, out var task) ? task : null;
    }

    public CaseEvent? FindEvent(CalendarEntry entry)
    {
        if (entry.Kind != CalendarEntryKind.Event || string.IsNullOrWhiteSpace(entry.EventGuid))
            return null;
        return _eventsByGuid.TryGetValue(entry.EventGuid, out var caseEvent)
            ? caseEvent
            : null;
    }

    public async Task MoveAsync(CalendarEntry entry, DateTime start, DateTime end)
    {
        if (entry.Kind == CalendarEntryKind.Task)
        {
            var task = FindTask(entry);
            if (task is null) return;
            TaskEditor.UpdateDueDate(task, DateOnly.FromDateTime(start));
            // All-day entries keep their clock times; only timed entries get the dragged start and
            // end times.
            if (!entry.IsAllDay)
                TaskEditor.UpdateClock(task, TimeOnly.FromDateTime(start), TimeOnly.FromDateTime(end));
            await _tasks.SaveAsync(task, AppSession.Current.AuditAuthor);
            // Reloading rebuilds the entries so the scheduler shows the saved state.
            await LoadAsync();
            return;
        }

        var caseEvent = FindEvent(entry);
        if (caseEvent is null) return;
        // All-day moves change only EventDate; timed moves change only EventAt.
        if (entry.IsAllDay)
            caseEvent.EventDate = DateOnly.FromDateTime(start);
        else
            caseEvent.EventAt = start;
        await _cases.SaveEventAsync(caseEvent, AppSession.Current.AuditAuthor);
        await LoadAsync();
    }

    public void ShiftPeriod(int direction)
    {
        // direction is added as a count of periods, so -1 goes back one period. AddMonths clamps
        // to the month's last day, so moving forward one month from January 31 gives February 28
        // or 29.
        SelectedDate = Mode switch
        {
            Kalends.KalendsMode.Year => SelectedDate.AddYears(direction),
            Kalends.KalendsMode.Month => SelectedDate.AddMonths(direction),
            Kalends.KalendsMode.Day => SelectedDate.AddDays(direction),
            Kalends.KalendsMode.Agenda => SelectedDate.AddDays(direction * 30),
            _ => SelectedDate.AddDays(direction * 7),
        };
    }

    public void GoToday() => SelectedDate = DateOnly.FromDateTime(DateTime.Today);

    private void PublishEvents()
    {
        SchedulerEvents = _all.Select(entry => new CalendarKalendsItem(entry)).ToArray();
        // SchedulerEvents is a plain property replaced by a new array each time, so the change is
        // raised manually.
        OnPropertyChanged(nameof(SchedulerEvents));
    }

    partial void OnSelectedDateChanged(DateOnly value) => UpdatePeriodTitle();
    partial void OnModeChanged(Kalends.KalendsMode value) => UpdatePeriodTitle();

    private void UpdatePeriodTitle()
    {
        var date = SelectedDate.ToDateTime(TimeOnly.MinValue);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        PeriodTitle = Mode switch
        {
            Kalends.KalendsMode.Day => date.ToString("D", culture),
            Kalends.KalendsMode.Year => date.Year.ToString(culture),
            Kalends.KalendsMode.Agenda => $"Ближайшие дни · с {date.ToString("d MMMM", culture)}",
            _ => culture.TextInfo.ToTitleCase(date.ToString("MMMM yyyy", culture)),
        };
    }
}
