/*
 * Loads the payment list through the view model and, when navigation passes a string, selects that
 * payment once loading finishes. While the page is loaded, it reloads whenever the shared
 * workspace reports a path or data change. Toolbar buttons and the card opened by clicking an item
 * lead to three helpers: editing a draft, allocating or releasing a payment against a charge, and
 * a confirm-then-run step used for posting and cancelling. The edit, allocation, confirmation and
 * card paths each catch exceptions and show the message in a tip dialog. Editing and allocating
 * first require Vm.CanMutate.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Workspace;

namespace EvvaTro.App.Pages;

/// <summary>
/// Список платежей базы с полным циклом чернового ввода:
/// создать/исправить, разнести по задолженности, провести, отменить.
/// </summary>
public sealed partial class PaymentsPage : Page
{
    /// <summary>
    /// Keeps the navigation parameter until the list has loaded, because selection by identifier
    /// needs the rows to exist. It is cleared after one use so later reloads don't select it again.
    /// </summary>
    private string _pendingGuid;

    public PaymentsViewModel Vm { get; } = new PaymentsViewModel();

    public PaymentsPage()
    {
        InitializeComponent();

        // Starts the status filter box on its first item.
        StatusFilterBox.SelectedIndex = 0;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pendingGuid = e.Parameter as string;
        // The call is not awaited, so navigation returns at once and the selection happens after
        // loading completes.
        LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        await Vm.LoadAsync();
        if (!string.IsNullOrWhiteSpace(_pendingGuid))
        {
            Vm.SelectByGuid(_pendingGuid);
            _pendingGuid = null;
        }
    }

    // ------------------------------------------------------------------
    // События страницы
    // ------------------------------------------------------------------

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both workspace events share one handler. They are attached on Loaded and detached on
        // Unloaded so the long-lived workspace doesn't keep calling a page that has left the tree.
        LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    private void Workspace_PathChanged(object sender, EventArgs e)
    {
        // Queues the reload on the page's dispatcher so it runs on the UI thread, whichever thread
        // raised the event.
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private void Search_TextChanged(AutoSuggestBox sender,
                                    AutoSuggestBoxTextChangedEventArgs args)
    {
        // A null text becomes an empty string, so the view model always gets a non-null search
        // string.
        Vm.SearchText = sender.Text ?? "";
    }

    private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Vm.StatusFilter = (StatusFilterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        if (string.IsNullOrWhiteSpace(Vm.StatusFilter))
        {
            Vm.StatusFilter = null;
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await Vm.LoadAsync();
    }

    // ------------------------------------------------------------------
    // Действия
    // ------------------------------------------------------------------

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        await EditAsync(null);
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the button does nothing.
        PaymentRow row = Vm.Selected;
        if (row != null)
        {
            await EditAsync(row.Payment);
        }
    }

    private async void Allocate_Click(object sender, RoutedEventArgs e)
    {
        PaymentRow row = Vm.Selected;
        if (row != null)
        {
            await AllocateAsync(row.Payment);
        }
    }

    private async void Post_Click(object sender, RoutedEventArgs e)
    {
        PaymentRow row = Vm.Selected;
        if (row == null)
        {
            return;
        }

        // Posting is final, so the action runs only after the user confirms. The item card uses
        // the same text.
        await ConfirmAndRunAsync(
            "Провести платёж?",
            "Это подтверждение, что деньги уже пришли или уже ушли. " +
            "Вернуть платёж в черновик нельзя.",
            "Провести",
            () => Vm.PostAsync(row.Guid));
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        PaymentRow row = Vm.Selected;
        if (row == null)
        {
            return;
        }

        await ConfirmAndRunAsync(
            "Отменить платёж?",
            "Запись останется в списке со статусом «Отменён». " +
            "Если им уже закрывали долги, зачёты снимутся.",
            "Отменить платёж",
            () => Vm.CancelPaymentAsync(row.Guid));
    }

    private async void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on anything other than a PaymentRow are ignored.
        if (!(e.ClickedItem is PaymentRow row))
        {
            return;
        }

        try
        {
            // The card needs the payment's current allocations and the charge list before it can
            // open. The action it returns picks the branch below. Any value not listed falls
            // through without doing anything.
            var allocations = await Vm.AllocationsAsync(row.Guid);
            var charges = await Vm.ChargesAsync();
            PaymentCardAction action = await PaymentDialogs.ShowCardAsync(
                XamlRoot, row.Payment, allocations, charges);

            switch (action)
            {
                case PaymentCardAction.Edit:
                    await EditAsync(row.Payment);
                    break;
                case PaymentCardAction.Allocate:
                    await AllocateAsync(row.Payment);
                    break;
                case PaymentCardAction.Post:
                    await ConfirmAndRunAsync(
                        "Провести платёж?",
                        "Это подтверждение, что деньги уже пришли или уже ушли. " +
                        "Вернуть платёж в черновик нельзя.",
                        "Провести",
                        () => Vm.PostAsync(row.Guid));
                    break;
                case PaymentCardAction.Cancel:
                    await ConfirmAndRunAsync(
                        "Отменить платёж?",
                        "Запись останется в списке со статусом «Отменён». " +
                        "Если им уже закрывали долги, зачёты снимутся.",
                        "Отменить платёж",
                        () => Vm.CancelPaymentAsync(row.Guid));
                    break;
            }
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Платёж", ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Диалоги
    // ------------------------------------------------------------------

    private async Task EditAsync(Payment existing)
    {
        // Changes need a current profile. Without one, the user gets a hint and no dialogs open.
        if (!Vm.CanMutate)
        {
            await AgreementDialogs.TipAsync(XamlRoot,
                "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе».");
            return;
        }

        try
        {
            var people = await Vm.PeopleAsync();
            var charges = await Vm.ChargesAsync();
            var ourGuids = await Vm.OurFirmGuidsAsync();
            // The acting person's identifier is passed to the editor together with the people,
            // charges and firm identifiers it offers.
            string actor = AppSessionActor();

            PaymentDraft draft = await PaymentDialogs.ShowEditorAsync(
                XamlRoot, existing, people, charges, ourGuids, actor, null);
            // A null draft means the editor was dismissed, so nothing is saved.
            if (draft == null)
            {
                return;
            }

            // The flag is true only when no existing payment was passed, which tells the view
            // model whether to create a payment or update one.
            await Vm.SaveAsync(draft, existing == null);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Платёж", ex.Message);
        }
    }

    private async Task AllocateAsync(Payment payment)
    {
        if (!Vm.CanMutate)
        {
            await AgreementDialogs.TipAsync(XamlRoot,
                "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе».");
            return;
        }

        try
        {
            var charges = await Vm.ChargesAsync();
            // The allocation dialog receives both the charges and this payment's existing
            // allocations so it can offer either a new allocation or a release.
            var allocations = await Vm.AllocationsAsync(payment.Guid);

            AllocationWork work = await PaymentDialogs.ShowAllocationAsync(
                XamlRoot, payment, charges, allocations);
            if (work == null)
            {
                return;
            }

            // Release removes the payment's allocation to the chosen charge. Otherwise the
            // dialog's Sum is allocated to that charge.
            if (work.Release)
            {
                await Vm.ReleaseAsync(payment.Guid, work.ChargeGuid);
            }
            else
            {
                await Vm.AllocateAsync(payment.Guid, work.ChargeGuid, work.Sum);
            }
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Разнесение", ex.Message);
        }
    }

    private async Task ConfirmAndRunAsync(string title, string message,
                                          string confirm, Func<Task> action)
    {
        bool yes = await PaymentDialogs.ConfirmAsync(XamlRoot, title, message, confirm);
        // Declining the confirmation returns before the action runs, so nothing changes.
        if (!yes)
        {
            return;
        }

        try
        {
            // The action closes over the row's Guid captured at click time, so it targets that
            // payment even if the selection changes while the dialog is open.
            await action();
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Платёж", ex.Message);
        }
    }

    private static string AppSessionActor()
    {
        // Reads the current person's identifier from the app session each time it is called.
        return Services.AppSession.Current.CurrentPersonGuid;
    }
}
