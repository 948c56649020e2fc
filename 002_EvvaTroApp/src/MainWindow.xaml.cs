/*
 * Hosts the main window shell, including the custom title bar, navigation pane, quick-open overlay
 * and File/Sync menu handlers, and keeps them consistent with the workspace, sync and monitoring
 * services. The constructor sets up chrome and subscribes to the shared singletons, and StartAsync
 * opens the local database behind a startup overlay. While startup is pending or sync blocks
 * changes, navigation, quick open and database switches are refused. NavigateTopLevel is the gated
 * route into NavFrame, and NavFrame_Navigated maps the page that actually loaded back to a pane
 * tag. DIP sizes are converted to physical pixels through the window's DPI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvvaTro.App.Controls;
using EvvaTro.App.Pages;
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Queries;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Workspace;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;

namespace EvvaTro.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Minimum window size in DIPs. ApplyMinimumSize multiplies it by the current DPI scale, so at
    /// 150% it becomes 1080 by 720 pixels.
    /// </summary>
    private const int MinimumWidthDip = 720;
    private const int MinimumHeightDip = 480;
    /// <summary>
    /// Pane tag of the current top-level section. NavigateTopLevel uses it to skip repeat
    /// navigations, and NavFrame_Navigated corrects it to match the page that loaded.
    /// </summary>
    private string? _selectedTag;
    /// <summary>
    /// Set by CloseQuickOpen so that focus returning to the title bar search box does not
    /// immediately reopen quick open.
    /// </summary>
    private bool _suppressTitleBarFocus;
    /// <summary>
    /// Tracks whether the quick-open overlay is showing, so that repeated focus, click and
    /// accelerator events open it only once.
    /// </summary>
    private bool _quickOpenOpen;
    public static MainWindow? Instance { get; private set; }

    public Visibility BoolToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Starts true so that every gated action is refused until RunStartupAsync has finished opening
    /// the workspace.
    /// </summary>
    private bool _startupPending = true;

    public AppSession Session { get; } = AppSession.Current;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        // Registered with handledEventsToo so the click handler runs even when the search box
        // marks the pointer press as handled itself.
        TitleBarSearchBox.AddHandler(
            UIElement.PointerPressedEvent,
            new PointerEventHandler(TitleBarSearch_PointerPressed),
            handledEventsToo: true);
        // Window content is drawn into the title bar area. AppTitleBar becomes the drag region,
        // and the caption buttons are recoloured in UpdateTitleBarColors.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        // Theme settings must exist before ApplyTheme so that UpdateTitleBarColors can already see
        // the high-contrast state.
        TryListenForContrastTheme();
        ApplyTheme();
        RootGrid.ActualThemeChanged += (_, _) => UpdateTitleBarColors();
        // A missing or unreadable icon file is ignored and the default icon stays.
        try { AppWindow.SetIcon("Assets/AppIcon.ico"); } catch { }
        TryEnableMica();
        // The initial size is given in DIPs. At 144 DPI (scale 1.5), 1240 by 800 becomes 1860 by
        // 1200 pixels.
        ResizeToDip(1240, 800);
        ApplyMinimumSize();
        // Handles DPI changes later, once a XamlRoot exists to report them.
        RootGrid.Loaded += RootGrid_Loaded;
        // These services are process-wide singletons. MainWindow_Closed detaches each of these
        // handlers again.
        LocalCourtMonitoringService.Current.StateChanged += Monitoring_StateChanged;
        LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        SyncCoordinator.Current.PropertyChanged += Sync_PropertyChanged;
        AppWindow.Closing += AppWindow_Closing;
        Closed += MainWindow_Closed;
        UpdateMonitoringNavProgress();
        // Only properties shown in the window chrome trigger a full binding refresh. Other session
        // changes are ignored here.
        Session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppSession.WorkModeLabel) or nameof(AppSession.ProfileName)
                or nameof(AppSession.HasActor) or nameof(AppSession.DatabasePath))
            {
                RefreshChromeBindings();
            }
        };
    }

    public Task StartAsync() => RunStartupAsync();

    /// <summary>
    /// Can run more than once: at launch, and again from the retry action after a failed open.
    /// Failure does not abort startup; the shell still navigates and reports the error afterwards.
    /// </summary>
    private async Task RunStartupAsync()
    {
        _startupPending = true;
        WorkspaceErrorBar.IsOpen = false;
        StartupPathText.Text = LocalWorkspace.Current.FilePath;
        StartupRing.IsActive = true;
        StartupHost.Visibility = Visibility.Visible;

        string? error = null;
        try
        {
            // Only the error message is kept. The rest of startup continues so the user lands on a
            // usable shell.
            await WorkspaceController.InitializeAsync();
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // This must be cleared before NavigateTopLevel below, which returns early while startup is
        // pending.
        _startupPending = false;
        StartupRing.IsActive = false;
        StartupHost.Visibility = Visibility.Collapsed;
        RefreshChromeBindings();

        // On first launch there is no page yet, so the gated path is used to record the
        // "dashboard" tag. On retry a page already exists, and the frame is sent straight to a
        // fresh dashboard.
        if (NavFrame.CurrentSourcePageType is null)
        {
            NavigateTopLevel(typeof(DashboardPage), tag: "dashboard");
        }
        else
        {
            NavFrame.Navigate(typeof(DashboardPage));
        }
        // Sync status refresh and monitoring start are fire-and-forget, so they do not delay the
        // error dialog.
        _ = SyncCoordinator.Current.RefreshStatusAsync();
        _ = WorkspaceController.StartMonitoringAsync();

        if (error is not null)
        {
            // The error bar stays open after the dialog so the user can retry later. Opening or
            // creating a database from the dialog closes it.
            WorkspaceErrorBar.Message =
                $"{error} Откройте другой файл через «Файл → Открыть базу…», создайте новую или повторите попытку.";
            WorkspaceErrorBar.IsOpen = true;
            await ShowStartupErrorAsync(error);
        }
    }

    /// <summary>
    /// Ignored while a startup is already running or sync holds the workspace, so two startups
    /// cannot overlap.
    /// </summary>
    private async void RetryStartup_Click(object sender, RoutedEventArgs e)
    {
        if (_startupPending || SyncCoordinator.Current.BlocksWorkspaceChanges)
        {
            return;
        }
        await RunStartupAsync();
    }

    private async Task ShowStartupErrorAsync(string message)
    {
        // Without a XamlRoot the dialog cannot be shown, so only the error bar reports the
        // failure.
        if (Content.XamlRoot is null) return;
        ContentDialog dialog = new()
        {
            Title = "Не удалось открыть локальную базу",
            Content = message,
            PrimaryButtonText = "Открыть другую…",
            SecondaryButtonText = "Создать новую…",
            CloseButtonText = "Продолжить",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };

        ContentDialogResult result = await AppDialogs.ShowAsync(dialog);
        try
        {
            // Primary opens an existing file and Secondary creates a new one. Any other result,
            // such as Continue, leaves the workspace as it is. The error bar closes only when the
            // controller reports a change.
            bool changed = result switch
            {
                ContentDialogResult.Primary => await WorkspaceController.PickAndOpenAsync(this),
                ContentDialogResult.Secondary => await WorkspaceController.PickAndCreateAsync(this),
                _ => false,
            };
            if (changed) WorkspaceErrorBar.IsOpen = false;
        }
        catch (Exception ex)
        {
            await ShowWorkspaceErrorAsync("Не удалось открыть базу", ex.Message);
        }
    }

    /// <summary>
    /// Shared guard for actions that replace the open database. It tells the user why the action
    /// was refused instead of failing silently.
    /// </summary>
    private async Task<bool> EnsureWorkspaceChangeAllowedAsync()
    {
        if (_startupPending)
        {
            await ShowWorkspaceErrorAsync("База", "Подождите: локальная база ещё открывается.");
            return false;
        }
        if (SyncCoordinator.Current.BlocksWorkspaceChanges)
        {
            await ShowWorkspaceErrorAsync("База",
                "Дождитесь завершения операции с базой или остановите её в «Файл → Синхронизация».");
            return false;
        }
        return true;
    }

    private async void NewDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureWorkspaceChangeAllowedAsync()) return;
        try { await WorkspaceController.PickAndCreateAsync(this); }
        catch (Exception ex) { await ShowWorkspaceErrorAsync("Не удалось создать базу", ex.Message); }
    }

    private async void OpenDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureWorkspaceChangeAllowedAsync()) return;
        try { await WorkspaceController.PickAndOpenAsync(this); }
        catch (Exception ex) { await ShowWorkspaceErrorAsync("Не удалось открыть базу", ex.Message); }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Detaches from the singleton services so they stop calling into a closed window. Instance is
    /// cleared only if it still points to this window, in case another window has taken over.
    /// </summary>
    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        LocalCourtMonitoringService.Current.StateChanged -= Monitoring_StateChanged;
        LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        SyncCoordinator.Current.PropertyChanged -= Sync_PropertyChanged;
        AppWindow.Closing -= AppWindow_Closing;
        _themeSettings = null;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Path changes may be raised outside the UI thread, so UI work is queued on the window's
    /// dispatcher. A newly opened database clears any old error and refreshes sync status for it.
    /// </summary>
    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            WorkspaceErrorBar.IsOpen = false;
            _ = SyncCoordinator.Current.RefreshStatusAsync();
        });
    }

    /// <summary>
    /// Runs once: it unsubscribes itself and then watches the XamlRoot for DPI changes, for example
    /// when the window moves to another monitor.
    /// </summary>
    private void RootGrid_Loaded(object sender, RoutedEventArgs e)
    {
        RootGrid.Loaded -= RootGrid_Loaded;
        if (RootGrid.XamlRoot is { } root)
        {
            double scale = root.RasterizationScale;
            root.Changed += (XamlRoot root, XamlRootChangedEventArgs _) =>
            {
                // XamlRoot.Changed also fires for size and visibility changes. The minimum size is
                // recomputed only when the scale really changed, for example from 1.0 to 1.5.
                if (Math.Abs(root.RasterizationScale - scale) < 0.001)
                {
                    return;
                }
                scale = root.RasterizationScale;
                ApplyMinimumSize();
            };
        }
    }

    private void Sync_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateSyncMenu);
    }

    /// <summary>
    /// While sync blocks workspace changes, closing the window is cancelled so a running database
    /// operation is not cut off.
    /// </summary>
    private void AppWindow_Closing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        if (SyncCoordinator.Current.BlocksWorkspaceChanges)
        {
            args.Cancel = true;
        }
    }

    /// <summary>
    /// Run, push and reset need a sync target and no running job. Stop is available only while
    /// busy. Conflicts stay reachable while bound, or while unresolved conflicts remain after
    /// unbinding.
    /// </summary>
    private void UpdateSyncMenu()
    {
        SyncCoordinator sync = SyncCoordinator.Current;
        bool connected = sync.IsBound;
        SyncNowItem.IsEnabled = sync.CanSync && !sync.IsBusy;
        SyncStopItem.IsEnabled = sync.IsBusy;
        SyncPushItem.IsEnabled = sync.CanSync && !sync.IsBusy;
        SyncResetItem.IsEnabled = sync.CanSync && !sync.IsBusy;
        SyncConflictsItem.IsEnabled = connected || sync.OpenConflicts > 0;
        // The back button follows the same navigation lock as TitleBar_BackRequested.
        AppTitleBar.IsBackButtonEnabled = NavFrame.CanGoBack && !sync.BlocksNavigation;
    }

    private void Monitoring_StateChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(UpdateMonitoringNavProgress);
    }

    /// <summary>
    /// Shows a progress ring in the pane while the monitoring service is checking.
    /// </summary>
    private void UpdateMonitoringNavProgress()
    {
        bool running = LocalCourtMonitoringService.Current.IsChecking;
        MonitoringRunningRing.IsActive = running;
        MonitoringRunningRing.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
    }

    private Task ShowWorkspaceErrorAsync(string title, string message) =>
        AppDialogs.TipAsync(Content.XamlRoot, title, message);

    /// <summary>
    /// Re-evaluates the window's x:Bind bindings so chrome such as the profile name and work mode
    /// reflects the session.
    /// </summary>
    private void RefreshChromeBindings() => Bindings.Update();

    /// <summary>
    /// Maps each page type to its pane tag. Detail pages and sub-pages map to their parent section,
    /// so CaseDetailPage highlights "cases" and the sync pages highlight "settings".
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, string> NavigationTags = new Dictionary<Type, string>
    {
        [typeof(DashboardPage)] = "dashboard",
        [typeof(SearchPage)] = "search",
        [typeof(CasesPage)] = "cases",
        [typeof(CaseDetailPage)] = "cases",
        [typeof(InboxPage)] = "inbox",
        [typeof(MonitoringPage)] = "monitoring",
        [typeof(TasksPage)] = "tasks",
        [typeof(CalendarPage)] = "calendar",
        [typeof(TimePage)] = "time",
        [typeof(AssignmentsPage)] = "assignments",
        [typeof(AttorneyPage)] = "attorney",
        [typeof(DocumentsPage)] = "documents",
        [typeof(TemplatesPage)] = "templates",
        [typeof(ContactsPage)] = "contacts",
        [typeof(ReceivablesPage)] = "receivables",
        [typeof(BillingQueuePage)] = "billing",
        [typeof(AgreementsPage)] = "agreements",
        [typeof(InvoicesPage)] = "invoices",
        [typeof(ActsPage)] = "acts",
        [typeof(PaymentsPage)] = "payments",
        [typeof(SettingsShellPage)] = "settings",
        [typeof(BindingWizardPage)] = "settings",
        [typeof(SyncConflictsPage)] = "settings",
    };

    private void TitleBar_PaneToggleRequested(TitleBar sender, object args)
    {
        NavView.IsPaneOpen = !NavView.IsPaneOpen;
    }

    private void ProfileSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettings();
    }

    private void CreateOwnContact_Click(object sender, RoutedEventArgs e)
    {
        NavigateTopLevel(typeof(ContactsPage), "create-own-contact", "contacts");
    }

    private void ProfileContact_Click(object sender, RoutedEventArgs e)
    {
        // Without a linked person there is no contact to open, so the click does nothing.
        if (string.IsNullOrWhiteSpace(Session.CurrentPersonGuid))
        {
            return;
        }
        NavigateTopLevel(typeof(ContactsPage), Session.CurrentPersonGuid, "contacts");
    }

    private void TitleBar_BackRequested(TitleBar sender, object args)
    {
        if (SyncCoordinator.Current.BlocksNavigation)
        {
            return;
        }
        if (NavFrame.CanGoBack)
        {
            NavFrame.GoBack();
        }
    }

    private void SyncSettings_Click(object sender, RoutedEventArgs e) => OpenSettings("data");

    private async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        await RunSyncAsync();
    }

    private void SyncStop_Click(object sender, RoutedEventArgs e)
    {
        SyncCoordinator.Current.Cancel();
    }

    private async void SyncPushOnly_Click(object sender, RoutedEventArgs e)
    {
        await RunSyncAsync(pushOnly: true);
    }

    /// <summary>
    /// The menu item's Tag names the resource to reset. A missing or non-string Tag passes null.
    /// </summary>
    private async void SyncReset_Click(object sender, RoutedEventArgs e)
    {
        string? resource = (sender as MenuFlyoutItem)?.Tag as string;
        await RunSyncAsync(resetResource: resource);
    }

    private void SyncConflicts_Click(object sender, RoutedEventArgs e)
    {
        NavigateTopLevel(typeof(SyncConflictsPage), tag: "settings");
    }

    private async void SyncLog_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<string> log = SyncCoordinator.Current.LogLines;
        // With an empty log, the current status text is shown instead so the dialog is never
        // blank.
        string text = log.Count == 0
            ? SyncCoordinator.Current.StatusText
            : string.Join(Environment.NewLine, log);
        await ShowWorkspaceErrorAsync("Журнал синхронизации", text);
    }

    private async Task RunSyncAsync(bool pushOnly = false, string? resetResource = null)
    {
        // When sync cannot run, the coordinator's reason is shown, or a generic hint if it gives
        // none. Sync errors are shown in a dialog rather than propagated.
        if (!SyncCoordinator.Current.CanSync)
        {
            await ShowWorkspaceErrorAsync(
                "Синхронизация",
                SyncCoordinator.Current.BlockReason ?? "Откройте настройки синхронизации.");
            return;
        }
        try
        {
            await SyncCoordinator.Current.SyncEverythingAsync(pushOnly: pushOnly, resetResource: resetResource);
        }
        catch (Exception ex)
        {
            await ShowWorkspaceErrorAsync("Синхронизация", ex.Message);
        }
    }

    /// <summary>
    /// Translates pane item tags into page navigations. Search carries the session's last query.
    /// Unknown tags, and items without a string Tag, are ignored.
    /// </summary>
    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer is not NavigationViewItem item || item.Tag is not string tag)
        {
            return;
        }
        switch (tag)
        {
            case "search": NavigateTopLevel(typeof(SearchPage), Session.SearchQuery, tag); break;
            case "intent-lab": NavigateTopLevel(typeof(PlaceholderPage), PlaceholderSection.IntentLab, tag); break;
            case "dashboard": NavigateTopLevel(typeof(DashboardPage), tag: tag); break;
            case "cases": NavigateTopLevel(typeof(CasesPage), tag: tag); break;
            case "inbox": NavigateTopLevel(typeof(InboxPage), tag: tag); break;
            case "monitoring": NavigateTopLevel(typeof(MonitoringPage), tag: tag); break;
            case "tasks": NavigateTopLevel(typeof(TasksPage), tag: tag); break;
            case "calendar": NavigateTopLevel(typeof(CalendarPage), tag: tag); break;
            case "contacts": NavigateTopLevel(typeof(ContactsPage), tag: tag); break;
            case "receivables": NavigateTopLevel(typeof(ReceivablesPage), tag: tag); break;
            case "billing": NavigateTopLevel(typeof(BillingQueuePage), tag: tag); break;
            case "agreements": NavigateTopLevel(typeof(AgreementsPage), tag: tag); break;
            case "time": NavigateTopLevel(typeof(TimePage), tag: tag); break;
            case "assignments": NavigateTopLevel(typeof(AssignmentsPage), tag: tag); break;
            case "invoices": NavigateTopLevel(typeof(InvoicesPage), tag: tag); break;
            case "acts": NavigateTopLevel(typeof(ActsPage), tag: tag); break;
            case "payments": NavigateTopLevel(typeof(PaymentsPage), tag: tag); break;
            case "attorney": NavigateTopLevel(typeof(AttorneyPage), tag: tag); break;
            case "documents": NavigateTopLevel(typeof(DocumentsPage), tag: tag); break;
            case "templates": NavigateTopLevel(typeof(TemplatesPage), tag: tag); break;
        }
    }

    /// <summary>
    /// Marked handled even when quick open is already showing, so the shortcut does not reach other
    /// controls.
    /// </summary>
    private void QuickOpenAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        if (!_quickOpenOpen)
        {
            OpenQuickOpen();
        }
        args.Handled = true;
    }

    private void QuickOpen_Click(object sender, RoutedEventArgs e)
    {
        OpenQuickOpen();
    }

    private void OpenSearch_Click(object sender, RoutedEventArgs e)
    {
        OpenSearch(Session.SearchQuery);
    }

    /// <summary>
    /// Focus arriving because CloseQuickOpen moved focus away consumes the suppression flag once
    /// and is ignored. Any later focus opens quick open.
    /// </summary>
    private void TitleBarSearch_GotFocus(object sender, RoutedEventArgs e)
    {
        if (_suppressTitleBarFocus)
        {
            _suppressTitleBarFocus = false;
            return;
        }
        if (_quickOpenOpen)
        {
            return;
        }
        OpenQuickOpen();
    }

    private void TitleBarSearch_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A real click always counts as intent to search, so any pending suppression is dropped.
        _suppressTitleBarFocus = false;
        if (!_quickOpenOpen)
        {
            OpenQuickOpen();
        }
    }

    private void QuickOpenScrim_Tapped(object sender, TappedRoutedEventArgs e)
    {
        CloseQuickOpen();
    }

    private void QuickOpenHost_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            CloseQuickOpen();
            e.Handled = true;
        }
    }

    private void QuickOpen_Dismissed(object? sender, EventArgs e)
    {
        CloseQuickOpen();
    }

    /// <summary>
    /// Hits and recent entries are recorded in the quick-open history before opening. Court and
    /// ShowAll rows hand the typed query to the full search page.
    /// </summary>
    private void QuickOpen_Activated(object? sender, SearchRow row)
    {
        switch (row.RowKind)
        {
            case SearchRowKind.Hit when row.Hit is { } hit:
                QuickOpen.Vm.RememberOpen(hit);
                OpenHit(hit);
                break;
            case SearchRowKind.RecentOpen when row.RecentOpen is { } open:
                QuickOpen.Vm.RememberOpen(open);
                OpenRecent(open);
                break;
            case SearchRowKind.Court:
            case SearchRowKind.ShowAll:
                OpenSearch(QuickOpen.Vm.Query);
                break;
        }
    }

    /// <summary>
    /// A non-blank query is trimmed, stored in the session and in the search history; "  lease  "
    /// becomes "lease". A blank query keeps the previous session query, which SearchPage then
    /// receives.
    /// </summary>
    public void OpenSearch(string? query = null)
    {
        CloseQuickOpen();
        string trimmed = query?.Trim() ?? "";
        if (trimmed.Length > 0)
        {
            Session.SearchQuery = trimmed;
            SearchHistory.Current.RememberQuery(trimmed);
        }
        NavigateTopLevel(typeof(SearchPage), Session.SearchQuery, "search");
    }

    /// <summary>
    /// Routes a search hit to the page for its kind, usually passing the route id as the page
    /// parameter. Monitoring hits pass a fixed section name instead of an id. Unlisted kinds do
    /// nothing beyond closing quick open.
    /// </summary>
    public void OpenHit(SearchHit hit)
    {
        CloseQuickOpen();
        switch (hit.Kind)
        {
            case SearchHitKind.Case:
                // Case details go straight to the frame. NavFrame_Navigated then highlights
                // "cases" through NavigationTags.
                NavFrame.Navigate(typeof(CaseDetailPage), hit.Route.Id);
                break;
            case SearchHitKind.Contact:
                NavigateTopLevel(typeof(ContactsPage), hit.Route.Id, "contacts");
                break;
            case SearchHitKind.Task:
                NavigateTopLevel(typeof(TasksPage), hit.Route.Id, "tasks");
                break;
            case SearchHitKind.Time:
                NavigateTopLevel(typeof(TimePage), hit.Route.Id, "time");
                break;
            case SearchHitKind.MonitoringCase:
                NavigateTopLevel(typeof(MonitoringPage), "cases", "monitoring");
                break;
            case SearchHitKind.MonitoringRequest:
                NavigateTopLevel(typeof(MonitoringPage), "requests", "monitoring");
                break;
            case SearchHitKind.Assignment:
                NavigateTopLevel(typeof(AssignmentsPage), hit.Route.Id, "assignments");
                break;
            case SearchHitKind.Agreement:
                NavigateTopLevel(typeof(AgreementsPage), hit.Route.Id, "agreements");
                break;
            case SearchHitKind.Invoice:
                NavigateTopLevel(typeof(InvoicesPage), hit.Route.Id, "invoices");
                break;
            case SearchHitKind.Act:
                NavigateTopLevel(typeof(ActsPage), hit.Route.Id, "acts");
                break;
            case SearchHitKind.Payment:
                NavigateTopLevel(typeof(PaymentsPage), hit.Route.Id, "payments");
                break;
            case SearchHitKind.Document:
                NavigateTopLevel(typeof(DocumentsPage), hit.Route.Id, "documents");
                break;
            case SearchHitKind.Template:
                NavigateTopLevel(typeof(TemplatesPage), hit.Route.Id, "templates");
                break;
            case SearchHitKind.PowerOfAttorney:
                NavigateTopLevel(typeof(AttorneyPage), hit.Route.Id, "attorney");
                break;
        }
    }

    /// <summary>
    /// Recent entries saved without a route id fall back to an id derived from the hit id. They are
    /// rebuilt as a SearchHit so that OpenHit does the routing.
    /// </summary>
    public void OpenRecent(RecentSearchOpen open)
    {
        string routeId = string.IsNullOrWhiteSpace(open.RouteId)
            ? EntityIdFromHit(open.Id, open.Kind)
            : open.RouteId;
        OpenHit(new SearchHit(
            open.Id,
            open.Kind,
            open.Title,
            open.Subtitle,
            null,
            new SearchRoute(open.Kind, routeId)));
    }

    /// <summary>
    /// Strips the kind's id prefix, ignoring case, so "case-42" or "CASE-42" for a Case gives "42".
    /// Ids without the prefix, and kinds with no prefix, are returned unchanged.
    /// </summary>
    private static string EntityIdFromHit(string hitId, SearchHitKind kind)
    {
        string prefix = kind switch
        {
            SearchHitKind.Case => "case-",
            SearchHitKind.Task => "task-",
            SearchHitKind.Contact => "person-",
            SearchHitKind.Time => "time-",
            SearchHitKind.MonitoringCase => "mon-",
            SearchHitKind.MonitoringRequest => "mreq-",
            SearchHitKind.Assignment => "asg-",
            SearchHitKind.Agreement => "agr-",
            SearchHitKind.Invoice => "inv-",
            SearchHitKind.Act => "act-",
            SearchHitKind.Payment => "pay-",
            SearchHitKind.Document => "doc-",
            SearchHitKind.Template => "tpl-",
            SearchHitKind.PowerOfAttorney => "poa-",
            _ => "",
        };
        return prefix.Length > 0 && hitId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? hitId[prefix.Length..]
            : hitId;
    }

    /// <summary>
    /// Refused until startup ends, so the quick-open search never runs against a database that is
    /// still opening.
    /// </summary>
    private void OpenQuickOpen(string? query = null)
    {
        if (_startupPending)
        {
            return;
        }
        _quickOpenOpen = true;
        QuickOpenHost.Visibility = Visibility.Visible;
        QuickOpen.Open(query);
    }

    private void CloseQuickOpen()
    {
        // Nothing to do when the overlay is already hidden. This matters because several events
        // (scrim tap, Escape, dismissal, activation) can all end up here.
        if (!_quickOpenOpen && QuickOpenHost.Visibility == Visibility.Collapsed)
        {
            return;
        }
        _quickOpenOpen = false;
        // Focus is moved to the pane programmatically, and the flag stops the search box from
        // reopening quick open if it receives that focus.
        _suppressTitleBarFocus = true;
        QuickOpen.Close();
        QuickOpenHost.Visibility = Visibility.Collapsed;
        TitleBarSearchBox.Text = "";
        NavView.Focus(FocusState.Programmatic);
    }

    public void OpenSettings(string? category = null)
    {
        if (_startupPending || SyncCoordinator.Current.BlocksNavigation)
        {
            return;
        }
        // When settings are already showing, only the category is switched, with no new frame
        // entry. The pane selection is cleared because settings is not a pane item.
        if (NavFrame.Content is SettingsShellPage shell)
        {
            if (category is not null)
            {
                shell.ShowCategory(category);
            }
            _selectedTag = "settings";
            NavView.SelectedItem = null;
            return;
        }
        // Settings open on the "data" category when none is given.
        NavigateTopLevel(typeof(SettingsShellPage), category ?? "data", "settings");
    }

    public void OpenPage(Type pageType, object? parameter = null, string? tag = null)
    {
        NavigateTopLevel(pageType, parameter, tag);
    }

    public void ApplyTheme()
    {
        EvvaTro.App.Services.AppTheme.Apply(RootGrid);
        UpdateTitleBarColors();
    }

    /// <summary>
    /// All top-level navigations pass this gate. A repeat request for the same page and tag with no
    /// parameter is dropped, so clicking "cases" while on CasesPage does nothing. A search with a
    /// query still navigates again.
    /// </summary>
    private void NavigateTopLevel(Type pageType, object? parameter = null, string? tag = null)
    {
        if (_startupPending || SyncCoordinator.Current.BlocksNavigation)
        {
            return;
        }
        bool sameTag = tag is not null && tag == _selectedTag;
        if (parameter is null or "" && sameTag && NavFrame.CurrentSourcePageType == pageType)
        {
            return;
        }
        _selectedTag = tag;
        NavFrame.Navigate(pageType, parameter);
    }

    private void NavFrame_Navigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Runs after every frame navigation, including back navigation, so the back button and
        // pane selection stay in step with the page actually shown.
        AppTitleBar.IsBackButtonEnabled = NavFrame.CanGoBack && !SyncCoordinator.Current.BlocksNavigation;
        if (e.SourcePageType is { } pageType
            && (pageType == typeof(SettingsShellPage)
                || pageType == typeof(BindingWizardPage)
                || pageType == typeof(SyncConflictsPage)))
        {
            _selectedTag = "settings";
            NavView.SelectedItem = null;
            return;
        }
        // PlaceholderPage takes its tag from its section parameter. Other pages use
        // NavigationTags, falling back to the last requested tag when a page is not mapped.
        string? tag = e.SourcePageType == typeof(PlaceholderPage)
            ? (e.Parameter as PlaceholderSection)?.Tag ?? _selectedTag
            : e.SourcePageType is { } page && NavigationTags.TryGetValue(page, out string? mapped)
                ? mapped
                : _selectedTag;
        _selectedTag = tag;
        if (tag is not null)
        {
            // Only MenuItems are searched. A tag with no matching item makes FirstOrDefault return
            // null, which clears the selection.
            NavView.SelectedItem = NavView.MenuItems
                .OfType<NavigationViewItem>()
                .FirstOrDefault(item => Equals(item.Tag, tag));
        }
    }

    private Microsoft.UI.System.ThemeSettings? _themeSettings;

    private void TryListenForContrastTheme()
    {
        try
        {
            // Theme settings are per window, and any change re-applies the theme on the UI thread.
            // If creation fails the field stays null, and title bar colours then follow the normal
            // light or dark path.
            _themeSettings = Microsoft.UI.System.ThemeSettings.CreateForWindowId(AppWindow.Id);
            _themeSettings.Changed += (_, _) => DispatcherQueue.TryEnqueue(ApplyTheme);
        }
        catch (Exception)
        {
            _themeSettings = null;
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hWnd);

    private void UpdateTitleBarColors()
    {
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }
        AppWindowTitleBar bar = AppWindow.TitleBar;
        // In high contrast, setting each caption button colour to null hands them back to the
        // system defaults.
        if (_themeSettings?.HighContrast == true)
        {
            bar.ButtonBackgroundColor = null;
            bar.ButtonInactiveBackgroundColor = null;
            bar.ButtonForegroundColor = null;
            bar.ButtonInactiveForegroundColor = null;
            bar.ButtonHoverBackgroundColor = null;
            bar.ButtonPressedBackgroundColor = null;
            bar.ButtonHoverForegroundColor = null;
            bar.ButtonPressedForegroundColor = null;
            return;
        }
        bool dark = RootGrid.ActualTheme == ElementTheme.Dark;
        // Caption button backgrounds are fully transparent so the title bar's own background shows
        // through. Hover and pressed states use alpha 24 and 40, which is about 9% and 16% of
        // white on dark or black on light.
        bar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        bar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        if (dark)
        {
            bar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            bar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 160, 160, 160);
            bar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(24, 255, 255, 255);
            bar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(40, 255, 255, 255);
            bar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            bar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        }
        else
        {
            bar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
            bar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 96, 96, 96);
            bar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(24, 0, 0, 0);
            bar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(40, 0, 0, 0);
            bar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
            bar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
        }
    }

    private void TryEnableMica()
    {
        try
        {
            // If Mica cannot be created, the failure is ignored and the window keeps its default
            // background.
            SystemBackdrop = new MicaBackdrop();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Converts DIPs to physical pixels, truncating any fraction, and ignores resize failures.
    /// </summary>
    private void ResizeToDip(int widthDip, int heightDip)
    {
        try
        {
            double scale = WindowScale();
            AppWindow.Resize(new SizeInt32(
                (int)(widthDip * scale),
                (int)(heightDip * scale)));
        }
        catch
        {
        }
    }

    private void ApplyMinimumSize()
    {
        try
        {
            // Only overlapped windows have a minimum size. Other presenters are left unchanged.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                double scale = WindowScale();
                presenter.PreferredMinimumWidth = (int)(MinimumWidthDip * scale);
                presenter.PreferredMinimumHeight = (int)(MinimumHeightDip * scale);
            }
        }
        catch
        {
        }
    }

    private double WindowScale()
    {
        uint dpi = GetDpiForWindow(Microsoft.UI.Win32Interop.GetWindowFromWindowId(AppWindow.Id));
        // GetDpiForWindow returns 0 for an invalid window handle. Scale 1 is used then, and
        // otherwise DPI over 96, so 120 DPI gives 1.25.
        return dpi == 0 ? 1d : dpi / 96d;
    }
}
