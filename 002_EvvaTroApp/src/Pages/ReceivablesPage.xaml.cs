/*
 * Code-behind for the receivables page, which shows its data through ReceivablesViewModel. The
 * view model loads when the page is navigated to, and again whenever the local workspace raises
 * PathChanged or DataChanged. The workspace subscriptions are tied to Loaded and Unloaded, and
 * unloading also cancels the view model's work. Charge and payment quick actions go through
 * RunAsync, which reloads only after a successful action. A payment targets the client of the row
 * last clicked in the list.
 */
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Finance;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

/// <summary>
/// Должники: дебиторка по клиентам, старение долга и быстрые действия —
/// начисление и приём платежа.
/// </summary>
public sealed partial class ReceivablesPage : Page
{
    public ReceivablesViewModel Vm { get; } = new();

    public ReceivablesPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The load is not awaited, so navigation finishes while it runs.
        _ = Vm.LoadAsync();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // The workspace keeps a reference to this handler and so to the page, which is why
        // Page_Unloaded removes it.
        Core.Workspace.LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        // Both events share one handler, so a data change triggers the same reload as a path
        // change.
        Core.Workspace.LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        Core.Workspace.LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        Core.Workspace.LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // The events may arrive off the UI thread, so the reload is queued on the page's
        // dispatcher; if TryEnqueue fails, the reload is skipped.
        _ = DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
        => await Vm.LoadAsync();

    private async void Charge_Click(object sender, RoutedEventArgs e)
        => await RunAsync(() => FinanceQuickActions.ChargeAsync(XamlRoot, null));

    /// <summary>
    /// With no row selected, the payment dialog receives a null payer.
    /// </summary>
    private async void Pay_Click(object sender, RoutedEventArgs e)
        => await PayAsync(Vm.Selected?.ClientGuid);

    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ReceivableRow row)
        {
            Vm.Selected = row;
        }
    }

    private async void List_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (Vm.Selected is { } row)
        {
            await PayAsync(row.ClientGuid);
        }
    }

    private async Task PayAsync(string? payerGuid)
        => await RunAsync(() => FinanceQuickActions.PaymentAsync(XamlRoot, payerGuid));

    /// <summary>
    /// Успешное действие перечитывает снимок; ошибка показывается подсказкой.
    /// </summary>
    private async Task RunAsync(Func<Task<bool>> action)
    {
        try
        {
            // A false result leaves the shown snapshot untouched.
            if (await action())
            {
                await Vm.LoadAsync();
            }
        }
        catch (Exception exception)
        {
            // Failures from either the action or the reload end here, and only the exception
            // message is shown.
            await AgreementDialogs.TipAsync(XamlRoot, "Дебиторка", exception.Message);
        }
    }
}
