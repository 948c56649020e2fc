/*
 * Shows act finance documents. The view model loads the rows, and the page passes search and
 * status filter input to it, opens card and editor dialogs, and sends issue, sign and cancel
 * actions back through it. A navigation string is held until the first load finishes and is then
 * used to select the matching row. While loaded, the page reloads whenever the workspace path or
 * data changes; on unload it unsubscribes and cancels the view model.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

public sealed partial class ActsPage : Page
{
    /// <summary>
    /// Built with the Act kind, so this view model instance only handles act documents.
    /// </summary>
    public FinanceDocsViewModel Vm { get; } = new(FinanceDocumentKind.Act);
    /// <summary>
    /// Guid from navigation, applied after loading so the rows exist when selection happens.
    /// </summary>
    private string? _pendingGuid;

    public ActsPage()
    {
        InitializeComponent();
        StatusFilterBox.SelectedIndex = 0;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any parameter that is not a string becomes null, and then nothing is selected.
        _pendingGuid = e.Parameter as string;
        // The result is discarded, so navigation does not wait for loading and this method does
        // not observe the task's exceptions.
        _ = LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        await Vm.LoadAsync();
        if (!string.IsNullOrWhiteSpace(_pendingGuid))
        {
            Vm.SelectByGuid(_pendingGuid);
            // Cleared after use, so the guid applies to this one load only.
            _pendingGuid = null;
        }
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // One handler serves both events. Subscribing here and removing in Page_Unloaded stops the
        // shared workspace from holding the page after it leaves.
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
    /// Queues the reload on the page's dispatcher so LoadAsync runs on the UI thread whichever
    /// thread raised the event; the bool that TryEnqueue returns is ignored.
    /// </summary>
    private void Workspace_PathChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) =>
        Vm.SearchText = sender.Text ?? "";

    private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The chosen item's Tag string is the filter value. A missing, blank or whitespace tag is
        // normalised to null.
        Vm.StatusFilter = (StatusFilterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        if (string.IsNullOrWhiteSpace(Vm.StatusFilter))
            Vm.StatusFilter = null;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) => await Vm.LoadAsync();
    private async void New_Click(object sender, RoutedEventArgs e) => await EditAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the click does nothing.
        if (Vm.Selected is { } row) await EditAsync(row);
    }

    private async void Issue_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } row) await RunAsync(() => Vm.IssueAsync(row.Guid));
    }

    private async void Sign_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } row) await RunAsync(() => Vm.SignAsync(row.Guid));
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } row) await RunAsync(() => Vm.CancelDocumentAsync(row.Guid));
    }

    private async void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Only FinanceDocRow items open the card.
        if (e.ClickedItem is not FinanceDocRow { } row) return;
        try
        {
            var charges = await Vm.DocumentChargesAsync(row.Guid);
            // The card returns an action. Any value not in the switch falls through with no
            // effect.
            var result = await FinanceDocumentDialogs.ShowCardAsync(XamlRoot!, FinanceDocumentKind.Act, row, charges);
            switch (result.Action)
            {
                case FinanceDocCardAction.Edit: await EditAsync(row); break;
                case FinanceDocCardAction.Issue: await RunAsync(() => Vm.IssueAsync(row.Guid)); break;
                case FinanceDocCardAction.Sign: await RunAsync(() => Vm.SignAsync(row.Guid)); break;
                case FinanceDocCardAction.Cancel: await RunAsync(() => Vm.CancelDocumentAsync(row.Guid)); break;
            }
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot!, "Акт", ex.Message);
        }
    }

    private async Task EditAsync(FinanceDocRow? existing)
    {
        // When mutation is not allowed, a tip is shown and no editor opens. This check is outside
        // the try.
        if (!Vm.CanMutate)
        {
            await AgreementDialogs.TipAsync(XamlRoot!, "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе».");
            return;
        }
        try
        {
            var charges = await Vm.ChargesAsync();
            FinanceDocumentDraft? draft = null;
            // A draft is built only for rows that carry an Act. New documents open the editor with
            // a null draft.
            if (existing?.Act is { } act)
            {
                // The act's own linked charge guids go into the draft, alongside the charges list
                // from ChargesAsync.
                var docCharges = await Vm.DocumentChargesAsync(act.Guid);
                draft = new FinanceDocumentDraft
                {
                    Guid = act.Guid,
                    Date = act.Date,
                    Currency = act.Currency,
                    AgreementGuid = act.AgreementGuid,
                    OwnerGuid = act.OwnerGuid,
                    ChargeGuids = docCharges.Select(item => item.Guid).ToList(),
                };
            }

            var result = await FinanceDocumentDialogs.ShowEditorAsync(
                XamlRoot!, FinanceDocumentKind.Act, charges, draft, existing?.Guid);
            // A null result means the editor was dismissed, so nothing is saved.
            if (result is null) return;
            // The flag is true only when creating a new act.
            await Vm.SaveDraftAsync(result, existing is null);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot!, "Акт", ex.Message);
        }
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Turns any exception from the action into a tip dialog so it does not escape the async
        // void handlers.
        try { await action(); }
        catch (Exception ex) { await AgreementDialogs.TipAsync(XamlRoot!, "Акт", ex.Message); }
    }
}
