/*
 * Hosts a list page of AuthorityDoc records backed by AttorneyViewModel. Navigating here loads the
 * view model and then selects the record whose guid arrived as the navigation parameter. While the
 * page is loaded, workspace path or data changes trigger a reload. Search text and the status
 * filter are pushed into the view model, and the new, edit and revoke actions open dialogs before
 * saving or revoking through it. Editing and revoking need an actor in AppSession, and exceptions
 * from these actions are shown to the user in a tip dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Authorities;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

public sealed partial class AttorneyPage : Page
{
    /// <summary>
    /// The guid is held until LoadAsync finishes so that selection runs against loaded items, then
    /// cleared so later reloads do not select it again.
    /// </summary>
    private string? _pendingGuid;

    public AttorneyViewModel Vm { get; } = new AttorneyViewModel();

    public AttorneyPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pendingGuid = e.Parameter as string;
        // The task is discarded so navigation returns at once while loading continues.
        _ = LoadAndSelectAsync();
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

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both events go to the same handler. Subscribing on Loaded and unsubscribing on Unloaded
        // stops the shared workspace from keeping a reference to a page that has left the tree.
        LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // The reload is queued onto this page's dispatcher so the view model is updated on the UI
        // thread, whichever thread raised the event.
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await Vm.LoadAsync();
    }

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        Vm.SearchText = sender.Text ?? "";
    }

    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a ComboBoxItem with a string Tag sets the filter. A blank or whitespace tag becomes
        // null, the same as having no tagged item selected.
        Vm.StatusFilter = StatusFilterBox.SelectedItem is ComboBoxItem { Tag: string tag }
            ? tag
            : null;
        if (string.IsNullOrWhiteSpace(Vm.StatusFilter))
        {
            Vm.StatusFilter = null;
        }
    }


    private void Attention_Click(object sender, RoutedEventArgs e)
    {
        // Setting SelectedItem raises SelectionChanged, so Filter_SelectionChanged applies the
        // filter. If no item is tagged "attention", in any letter case, nothing changes.
        foreach (var item in StatusFilterBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, "attention", StringComparison.OrdinalIgnoreCase))
            {
                StatusFilterBox.SelectedItem = item;
                break;
            }
        }
    }
    private async void New_Click(object sender, RoutedEventArgs e)
    {
        await EditAsync(null);
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } d)
        {
            await EditAsync(d);
        }
    }

    private async void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is not { } d)
        {
            return;
        }

        try
        {
            if (!AppSession.Current.HasActor)
            {
                await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль",
                    "Сначала выберите в настройках карточку «Я в этой базе».");
                return;
            }

            // Revoking goes ahead only after the user confirms, and it uses the selected
            // document's Guid.
            if (await AuthorityDialogs.ConfirmRevokeAsync(XamlRoot, d))
            {
                await Vm.RevokeAsync(d.Guid);
            }
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Доверенности", ex.Message);
        }
    }

    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is AuthorityDoc d)
        {
            Vm.Selected = d;
        }
    }

    private async void List_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (Vm.Selected is { } d)
        {
            // The card receives today's local date as a DateOnly.
            await AuthorityDialogs.ShowCardAsync(XamlRoot, d, DateOnly.FromDateTime(DateTime.Today));
        }
    }

    /// <summary>
    /// A null existing means a new document is being created.
    /// </summary>
    private async Task EditAsync(AuthorityDoc? existing)
    {
        if (!AppSession.Current.HasActor)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль",
                "Сначала выберите в настройках карточку «Я в этой базе». Без неё документ нельзя сохранить.");
            return;
        }

        try
        {
            // People and cases are fetched on every call so the editor always offers current
            // choices.
            var people = await LocalPersonService.Current.ListAsync();
            var cases = await LocalCaseService.Current.ListAsync();
            var result = await AuthorityDialogs.ShowEditorAsync(XamlRoot, existing, people, cases);
            // A null result from the editor means the user cancelled, so nothing is saved.
            if (result is null)
            {
                return;
            }

            // The second argument is true only when creating a new document.
            await Vm.SaveAsync(result, existing is null);
        }
        catch (Exception ex)
        {
            await AgreementDialogs.TipAsync(XamlRoot, "Доверенности", ex.Message);
        }
    }
}
