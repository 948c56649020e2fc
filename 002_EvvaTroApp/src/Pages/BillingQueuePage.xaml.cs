/*
 * Shows the billing queue held by the view model and lets the user charge or collect invoices for
 * a row. The queue loads on navigation, on Retry, and whenever the local workspace raises
 * PathChanged or DataChanged. Selection, row buttons and double-tap lead to one collect path.
 * Every finance action goes through RunAsync, which reloads the queue after a true result and
 * shows any exception in a tip dialog.
 */
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace EvvaTro.App.Pages;

public sealed partial class BillingQueuePage : Page
{
    public BillingQueueViewModel Vm { get; } = new();

    public BillingQueuePage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Loads the queue on every navigation to the page; the task is not awaited, so navigation
        // does not wait for it.
        Vm.LoadAsync();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribed in Loaded and removed in Unloaded, so workspace events stop reaching the page
        // once it leaves the tree; both events share one reload handler.
        LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    /// <summary>
    /// The reload is queued on the page's dispatcher queue rather than run inside the event
    /// handler.
    /// </summary>
    private void Workspace_PathChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());

    private async void Retry_Click(object sender, RoutedEventArgs e) => await Vm.LoadAsync();

    private async void Charge_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(() => FinanceQuickActions.ChargeAsync(XamlRoot, Vm.Selected?.AgreementGuid));
    }

    private async void Collect_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } row)
            await CollectAsync(row);
    }

    private async void RowCollect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: BillingQueueRow row })
        {
            // Selecting the row first keeps Vm.Selected in step with the row whose button was
            // pressed.
            Vm.Selected = row;
            await CollectAsync(row);
        }
    }

    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is BillingQueueRow row)
            Vm.Selected = row;
    }

    private async void List_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (Vm.Selected is { } row)
            await CollectAsync(row);
    }

    private async System.Threading.Tasks.Task CollectAsync(BillingQueueRow row)
    {
        await RunAsync(() => FinanceQuickActions.CollectInvoiceAsync(XamlRoot, row.AgreementGuid, row.ChargeGuids));
    }

    private async System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task<bool>> action)
    {
        try
        {
            // Reloads only when the action reports true; a false result leaves the list as it is.
            if (await action())
                await Vm.LoadAsync();
        }
        catch (Exception ex)
        {
            // Catching here keeps exceptions from escaping the async void click handlers that call
            // RunAsync.
            await AgreementDialogs.TipAsync(XamlRoot, "К выставлению", ex.Message);
        }
    }
}
