/*
 * Shows the dashboard view model and keeps it current, then turns clicks on its tiles and items
 * into navigation to other pages. The model starts loading when the page is navigated to. While
 * the page is loaded, change events from the workspace and from each local service reload it.
 * Unloading the page removes those handlers and cancels the model's work. Clicks on KPI tiles and
 * client chips carry a target string, which Go maps to a page and its navigation parameter.
 */
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Dashboard;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Pages;

public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Created together with the page, so one model instance serves both the navigation-time load
    /// and every later reload for as long as the page exists.
    /// </summary>
    public DashboardViewModel Vm { get; } = new(null);

    public DashboardPage()
    {
        InitializeComponent();
    }

    public static Visibility VisibleWhen(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Null, empty and whitespace-only strings all count as absent and give Collapsed.
    /// </summary>
    public static Visibility TextVisibility(string? value)
        => !string.IsNullOrWhiteSpace(value) ? Visibility.Visible : Visibility.Collapsed;

    public static bool HasTarget(string? target) => !string.IsNullOrWhiteSpace(target);

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The returned task is discarded, so navigation does not wait for the load to finish.
        _ = Vm.LoadAsync();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Each subscription here has a matching removal in Page_Unloaded. A handler added here
        // without that removal would keep reloading the model after the page is gone. The
        // workspace's DataChanged shares the path-change handler, and both handlers do the same
        // reload.
        EvvaTro.Core.Workspace.LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        EvvaTro.Core.Workspace.LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
        EvvaTro.Core.Cases.LocalCaseService.Current.Changed += Data_Changed;
        EvvaTro.Core.Tasks.LocalTaskService.Current.Changed += Data_Changed;
        EvvaTro.Core.Time.LocalTimeService.Current.Changed += Data_Changed;
        EvvaTro.Core.Finance.LocalFinanceService.Current.Changed += Data_Changed;
        EvvaTro.Core.Inbox.LocalInboxService.Current.Changed += Data_Changed;
        EvvaTro.Core.Assignments.LocalAssignmentService.Current.Changed += Data_Changed;
        EvvaTro.Core.Documents.LocalDocumentService.Current.Changed += Data_Changed;
        EvvaTro.Core.Monitoring.LocalCourtMonitoringService.Current.StateChanged += Data_Changed;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        EvvaTro.Core.Workspace.LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        EvvaTro.Core.Workspace.LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        EvvaTro.Core.Cases.LocalCaseService.Current.Changed -= Data_Changed;
        EvvaTro.Core.Tasks.LocalTaskService.Current.Changed -= Data_Changed;
        EvvaTro.Core.Time.LocalTimeService.Current.Changed -= Data_Changed;
        EvvaTro.Core.Finance.LocalFinanceService.Current.Changed -= Data_Changed;
        EvvaTro.Core.Inbox.LocalInboxService.Current.Changed -= Data_Changed;
        EvvaTro.Core.Assignments.LocalAssignmentService.Current.Changed -= Data_Changed;
        EvvaTro.Core.Documents.LocalDocumentService.Current.Changed -= Data_Changed;
        EvvaTro.Core.Monitoring.LocalCourtMonitoringService.Current.StateChanged -= Data_Changed;
        // Cancels the model's in-flight work once no event handlers remain to start more loads.
        Vm.Cancel();
    }

    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // Queues the reload on the page's dispatcher, so LoadAsync runs on the UI thread whichever
        // thread raised the event.
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private void Data_Changed(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) => await Vm.LoadAsync();

    private void NewCase_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(CasesPage));

    private void NewTask_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(TasksPage));

    private void NewContact_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(ContactsPage));

    private void NewMonitoring_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(MonitoringPage));

    private void Kpi_Click(object sender, RoutedEventArgs e)
    {
        // The target string is read from the clicked element's Tag. Elements without a string Tag
        // are ignored.
        if (sender is FrameworkElement { Tag: string target })
            Go(target);
    }

    private void Client_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DashboardClientChip chip })
            Go(chip.Target);
    }

    private void Attention_Click(object sender, RoutedEventArgs e)
    {
        // Passes the item's CaseGuid to the detail page as its navigation parameter.
        if (sender is FrameworkElement { DataContext: DashboardAttentionItem item })
            Frame.Navigate(typeof(CaseDetailPage), item.CaseGuid);
    }

    private void Upcoming_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DashboardUpcomingItem item }) return;
        // A task link wins over a case link. An item with both GUIDs opens TasksPage, and an item
        // with neither does nothing.
        if (!string.IsNullOrWhiteSpace(item.TaskGuid))
            Frame.Navigate(typeof(TasksPage), item.TaskGuid);
        else if (!string.IsNullOrWhiteSpace(item.CaseGuid))
            Frame.Navigate(typeof(CaseDetailPage), item.CaseGuid);
    }

    private void OpenCases_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(CasesPage));

    private void OpenCalendar_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(CalendarPage));

    private void OpenTime_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(TimePage));

    private void OpenReceivables_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(ReceivablesPage));

    /// <summary>
    /// The three workload buttons only change the day window (7, 14 or 30) on the model.
    /// </summary>
    private void Workload7_Click(object sender, RoutedEventArgs e) => Vm.SetWorkloadDays(7);

    private void Workload14_Click(object sender, RoutedEventArgs e) => Vm.SetWorkloadDays(14);

    private void Workload30_Click(object sender, RoutedEventArgs e) => Vm.SetWorkloadDays(30);

    private void Go(string target)
    {
        // Client filters are forwarded whole. For example, "cases:client:X" reaches CasesPage
        // unchanged, and that page receives the full string as its parameter.
        if (target.StartsWith("cases:client:", StringComparison.Ordinal))
        {
            Frame.Navigate(typeof(CasesPage), target);
            return;
        }

        switch (target)
        {
            // "cases" and "cases:inProgress" both open CasesPage with "inProgress". Any target not
            // listed here falls through the switch and causes no navigation.
            case "cases":
            case "cases:inProgress":
                Frame.Navigate(typeof(CasesPage), "inProgress");
                break;
            case "calendar":
                Frame.Navigate(typeof(CalendarPage));
                break;
            case "tasks:overdue":
                Frame.Navigate(typeof(TasksPage), "overdue");
                break;
            case "monitoring":
                // Monitoring opens with "cases" as its parameter, while the calendar, time and
                // receivables targets navigate without a parameter.
                Frame.Navigate(typeof(MonitoringPage), "cases");
                break;
            case "time":
                Frame.Navigate(typeof(TimePage));
                break;
            case "receivables":
                Frame.Navigate(typeof(ReceivablesPage));
                break;
        }
    }
}
