/*
 * Shows calendar entries from CalendarViewModel in the Kalends scheduler control and lets the user
 * move entries and open or create tasks and events. Handlers first change the view model's date,
 * mode or data, and ApplyScheduler then pushes date, mode and events into the control. Data is
 * reloaded on navigation and whenever the local workspace raises a path or data change. Task and
 * event dialogs share one flag so that only one is open at a time, and each successful save
 * triggers a reload.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Kalends;
using EvvaTro.App.Calendar;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Calendar;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Workspace;

namespace EvvaTro.App.Pages;

public sealed partial class CalendarPage : Page
{
    /// <summary>
    /// Set in Page_Loaded; until then View_SelectionChanged ignores the selector bar, so selection
    /// changes raised during load don't overwrite Vm.Mode.
    /// </summary>
    bool _ready;
    /// <summary>
    /// True only while SelectView sets the bar from code, so the SelectionChanged it raises does
    /// not feed back into Vm.
    /// </summary>
    bool _syncing;
    /// <summary>
    /// Shared by EditEventAsync and EditTaskAsync; a request made while a dialog is open is
    /// dropped, not queued.
    /// </summary>
    bool _dialogOpen;

    public CalendarViewModel Vm { get; } = new();

    public CalendarPage()
    {
        InitializeComponent();
        Scheduler.Culture = System.Globalization.CultureInfo.CurrentCulture;
        Scheduler.FirstDayOfWeek = DayOfWeek.Monday;
        Scheduler.Strings = Calendar.KalendsRu.Strings;
        Scheduler.EditRequested += Scheduler_EditRequested;
        Scheduler.TimeChanged += Scheduler_TimeChanged;
        Scheduler.DuplicateRequested += Scheduler_DuplicateRequested;
        Scheduler.NavigateRequested += Scheduler_NavigateRequested;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Not awaited, so navigation finishes first and the scheduler is filled once loading
        // completes.
        _ = ReloadAsync();
    }

    async Task ReloadAsync()
    {
        await Vm.LoadAsync();
        ApplyScheduler();
    }

    void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both workspace events go to the same handler; they are removed in Page_Unloaded so the
        // shared workspace stops calling into an unloaded page.
        LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
        _ready = true;
        ApplyScheduler();
    }

    void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // Queues the reload on this page's dispatcher, so the scheduler is updated on its UI
        // thread whichever thread raised the event.
        DispatcherQueue.TryEnqueue(async () => await ReloadAsync());
    }

    void Today_Click(object sender, RoutedEventArgs e)
    {
        Vm.GoToday();
        // Jumping to today resets the scroll; Previous and Next keep it.
        ApplyScheduler(true);
    }

    void Previous_Click(object sender, RoutedEventArgs e)
    {
        Vm.ShiftPeriod(-1);
        ApplyScheduler();
    }

    void Next_Click(object sender, RoutedEventArgs e)
    {
        Vm.ShiftPeriod(1);
        ApplyScheduler();
    }

    void View_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // The item's Tag must be a KalendsMode name; Enum.Parse here is case-sensitive and throws
        // on a tag that matches no member.
        if (!_ready || _syncing || sender.SelectedItem is not FrameworkElement { Tag: string tag }) return;
        Vm.Mode = Enum.Parse<KalendsMode>(tag);
        ApplyScheduler(true);
    }

    async void NewTask_Click(object sender, RoutedEventArgs e)
    {
        await EditTaskAsync(null, Vm.SelectedDate);
    }

    async void Scheduler_EditRequested(object? sender, KalendsEventRequestEventArgs e)
    {
        if (e.Event is CalendarKalendsItem item)
        {
            await OpenEntryAsync(item.Entry);
            return;
        }

        // A request without a CalendarKalendsItem opens a new task due on that start's day; 14:30
        // on some day becomes just that day.
        await EditTaskAsync(null, DateOnly.FromDateTime(e.Event.Start));
    }

    async void Scheduler_DuplicateRequested(object? sender, KalendsEventRequestEventArgs e)
    {
        // The source entry is not copied; only its start day presets the due date.
        await EditTaskAsync(null, DateOnly.FromDateTime(e.Event.Start));
    }

    async void Scheduler_TimeChanged(object? sender, KalendsTimeChangedEventArgs e)
    {
        // Only entries wrapping a CalendarEntry can be moved; other items are ignored.
        if (e.Event is not CalendarKalendsItem item) return;
        try
        {
            await Vm.MoveAsync(item.Entry, e.Start, e.End);
            ApplyScheduler();
        }
        catch (Exception ex)
        {
            // Applied on failure too, so the control redraws from the view model's entries instead
            // of keeping the dragged position.
            ApplyScheduler();
            if (XamlRoot is not null) await TaskDialogs.TipAsync(XamlRoot, "Не удалось перенести запись", ex.Message);
        }
    }

    void Scheduler_NavigateRequested(object? sender, KalendsNavigateEventArgs e)
    {
        // The view model is updated before the bar is synced, so ApplyScheduler reads the new date
        // and mode.
        Vm.SelectedDate = DateOnly.FromDateTime(e.Date);
        Vm.Mode = e.Mode;
        SelectView(e.Mode);
        ApplyScheduler(true);
    }

    async Task OpenEntryAsync(CalendarEntry entry)
    {
        if (entry.Kind == CalendarEntryKind.Event)
        {
            await EditEventAsync(entry);
            return;
        }

        // Non-event entries are looked up as tasks; if FindTask returns null, nothing opens.
        var task = Vm.FindTask(entry);
        if (task is not null) await EditTaskAsync(task, entry.Date);
    }

    async Task EditEventAsync(CalendarEntry entry)
    {
        // Events without a case GUID cannot be edited here.
        if (_dialogOpen || XamlRoot is null || string.IsNullOrWhiteSpace(entry.CaseGuid)) return;
        var existing = Vm.FindEvent(entry);
        if (existing is null) return;

        _dialogOpen = true;
        try
        {
            var caseGuid = entry.CaseGuid;
            // The callback lets the dialog navigate to the entry's case page.
            var edited = await CaseDialogs.ShowEventAsync(
                XamlRoot,
                caseGuid,
                existing,
                () => Frame.Navigate(typeof(CaseDetailPage), caseGuid));
            if (edited is null) return;
            await LocalCaseService.Current.SaveEventAsync(edited, Services.AppSession.Current.AuditAuthor);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await CaseDialogs.TipAsync(XamlRoot, "Не удалось сохранить событие", ex.Message);
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    async Task EditTaskAsync(Core.Tasks.TaskItem? existing, DateOnly? presetDue)
    {
        if (_dialogOpen || XamlRoot is null) return;
        _dialogOpen = true;
        try
        {
            // Cases and people are fetched again each time and passed to the dialog.
            var cases = await LocalCaseService.Current.ListAsync();
            var people = await LocalPersonService.Current.ListAsync();
            var edited = await TaskDialogs.ShowAsync(XamlRoot, existing, cases, people, presetDue: presetDue);
            if (edited is null) return;
            // A null existing task means creation; the same test picks the error text below.
            if (existing is null)
                await Core.Tasks.LocalTaskService.Current.CreateAsync(edited, Services.AppSession.Current.AuditAuthor);
            else
                await Core.Tasks.LocalTaskService.Current.SaveAsync(edited, Services.AppSession.Current.AuditAuthor);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            await TaskDialogs.TipAsync(XamlRoot, existing is null ? "Не удалось создать задачу" : "Не удалось сохранить задачу", ex.Message);
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    void ApplyScheduler(bool resetScroll = false)
    {
        // The scheduler takes a DateTime, so the selected day is set at midnight.
        Scheduler.Date = Vm.SelectedDate.ToDateTime(TimeOnly.MinValue);
        Scheduler.Mode = Vm.Mode;
        Scheduler.Events = Vm.SchedulerEvents;
        // Refresh runs only once the control is loaded; before that only its properties are set.
        if (Scheduler.IsLoaded) Scheduler.Refresh(resetScroll);
    }

    void SelectView(KalendsMode mode)
    {
        var tag = mode.ToString();
        // Matches the item whose tag equals the mode name, ignoring case; if none matches, the bar
        // is left unchanged.
        if (ViewBar.Items.OfType<SelectorBarItem>().FirstOrDefault(item => string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase)) is not { } selected) return;
        // Skipping an already selected item avoids a redundant SelectionChanged.
        if (ReferenceEquals(ViewBar.SelectedItem, selected)) return;
        _syncing = true;
        ViewBar.SelectedItem = selected;
        _syncing = false;
    }
}
