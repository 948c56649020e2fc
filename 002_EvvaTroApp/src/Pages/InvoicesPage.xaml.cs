/*
 * Shows the invoice list through a view model fixed to the invoice kind, and routes filter, list
 * and button events into it. Navigation may pass a document Guid, which is selected only after the
 * list has loaded. While the page is loaded, every workspace path or data change triggers a
 * reload, and unloading unsubscribes and calls the view model's Cancel. Editing, issuing and
 * cancelling go through shared dialog helpers, and exceptions from these flows are caught and
 * shown in a tip dialog instead of propagating.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using EvvaTro.App.Controls;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Workspace;

namespace EvvaTro.App.Pages;

/// <summary>Страница «Счета» в области «Финансы».</summary>
public sealed partial class InvoicesPage : Page
{
    public FinanceDocsViewModel Vm { get; } = new(FinanceDocumentKind.Invoice);

    /// <summary>
    /// Holds the navigation parameter until loading finishes; a parameter that is not a string
    /// becomes null, so nothing is selected.
    /// </summary>
    private string? _pendingGuid;

    public InvoicesPage()
    {
        InitializeComponent();
        StatusFilterBox.SelectedIndex = 0;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pendingGuid = e.Parameter as string;
        // Fire-and-forget, so navigation returns at once and any exception from loading is not
        // observed here.
        _ = LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        await Vm.LoadAsync();
        if (!string.IsNullOrWhiteSpace(_pendingGuid))
        {
            // Runs after the load so the row can be found, then is cleared so a later reload does
            // not reselect it.
            Vm.SelectByGuid(_pendingGuid!);
            _pendingGuid = null;
        }
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both events share one handler and each causes a full reload; they are removed on
        // Unloaded so the workspace no longer calls into an unloaded page.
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
    /// The reload is queued on the page's dispatcher queue, so it runs on the UI thread even if the
    /// workspace raises the event on another thread.
    /// </summary>
    private void Workspace_PathChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) =>
        Vm.SearchText = sender.Text ?? "";

    private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selected item's Tag is the filter value; a blank or missing Tag is normalised to
        // null so both cases behave the same.
        Vm.StatusFilter = (StatusFilterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        if (string.IsNullOrWhiteSpace(Vm.StatusFilter))
            Vm.StatusFilter = null;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) => await Vm.LoadAsync();

    private async void New_Click(object sender, RoutedEventArgs e) => await EditAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } row)
            await EditAsync(row);
    }

    private async void Issue_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } row)
            await RunAsync(() => Vm.IssueAsync(row.Guid));
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } row)
            await RunAsync(() => Vm.CancelDocumentAsync(row.Guid));
    }

    private async void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not FinanceDocRow row)
            return;
        try
        {
            var charges = await Vm.DocumentChargesAsync(row.Guid);
            var result = await FinanceDocumentDialogs.ShowCardAsync(XamlRoot!, FinanceDocumentKind.Invoice, row, charges);
            switch (result.Action)
            {
                case FinanceDocCardAction.Edit: await EditAsync(row); break;
                case FinanceDocCardAction.Issue: await RunAsync(() => Vm.IssueAsync(row.Guid)); break;
                case FinanceDocCardAction.Cancel: await RunAsync(() => Vm.CancelDocumentAsync(row.Guid)); break;
                // A Sign result is accepted but does nothing on this page.
                case FinanceDocCardAction.Sign: break;
            }
        }
        catch (Exception exception)
        {
            await AgreementDialogs.TipAsync(XamlRoot!, "Счёт", exception.Message);
        }
    }

    private async Task EditAsync(FinanceDocRow? existing)
    {
        // Without a profile nothing is opened or saved; only the hint is shown.
        if (!Vm.CanMutate)
        {
            await AgreementDialogs.TipAsync(XamlRoot!, "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе».");
            return;
        }
        try
        {
            var charges = await Vm.ChargesAsync();
            FinanceDocumentDraft? initial = null;
            // Only rows carrying an Invoice get a prefilled draft with their current charge Guids;
            // otherwise the editor starts empty, though the row's Guid is still passed.
            if (existing?.Invoice is { } invoice)
            {
                var docCharges = await Vm.DocumentChargesAsync(invoice.Guid);
                initial = new FinanceDocumentDraft
                {
                    Guid = invoice.Guid,
                    Date = invoice.Date,
                    DueDate = invoice.DueDate,
                    Currency = invoice.Currency,
                    AgreementGuid = invoice.AgreementGuid,
                    OwnerGuid = invoice.OwnerGuid,
                    ChargeGuids = docCharges.Select(item => item.Guid).ToList()
                };
            }
            var draft = await FinanceDocumentDialogs.ShowEditorAsync(XamlRoot!, FinanceDocumentKind.Invoice, charges, initial, existing?.Guid);
            // A null draft means the editor was dismissed, so nothing is saved.
            if (draft is null)
                return;
            // New versus update depends only on whether a row was passed in, not on the draft's
            // contents.
            await Vm.SaveDraftAsync(draft, isNew: existing is null);
        }
        catch (Exception exception)
        {
            await AgreementDialogs.TipAsync(XamlRoot!, "Счёт", exception.Message);
        }
    }

    /// <summary>
    /// Shared wrapper for issue and cancel, showing any failure in a tip dialog with the same title
    /// as the other error paths.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            await AgreementDialogs.TipAsync(XamlRoot!, "Счёт", exception.Message);
        }
    }
}
