/*
 * Hosts the assignments list and hands every user action to AssignmentsViewModel, exposing accept,
 * reject, complete and revoke through the host interface so the dialogs can call back. A string
 * navigation parameter is held until the first load finishes; then the scope bar switches to the
 * "all" item and the matching entry is selected. While loaded, the page listens for workspace path
 * and data changes and reloads on each one. Unloading detaches those handlers and cancels the view
 * model's work. The search, scope and status controls write straight into the view model's filter
 * properties.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Assignments;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

public sealed partial class AssignmentsPage : Page, AssignmentsViewModelHost
{
    public AssignmentsViewModel Vm { get; } = new();

    /// <summary>
    /// Identifier from the navigation parameter, kept until the list has loaded; it is null when
    /// the parameter is not a string.
    /// </summary>
    private string? _pendingGuid;

    public AssignmentsPage()
    {
        InitializeComponent();
        StatusFilterBox.SelectedIndex = 0;
    }

    public Task AcceptAsync(AssignmentItem item) => Vm.AcceptAsync(item);
    public Task RejectAsync(AssignmentItem item, string reason) => Vm.RejectAsync(item, reason);
    public Task CompleteAsync(AssignmentItem item, string note) => Vm.CompleteAsync(item, note);
    public Task RevokeAsync(AssignmentItem item, string reason) => Vm.RevokeAsync(item, reason);
    public Task OpenTargetAsync(AssignmentItem item) =>
        AssignmentDialogs.OpenTargetAsync(XamlRoot, Frame, item);

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pendingGuid = e.Parameter as string;
        // Navigation returns at once without awaiting, and the selection is applied only after
        // LoadAsync completes.
        _ = LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        await Vm.LoadAsync();
        ApplyPendingSelection();
    }

    private void ApplyPendingSelection()
    {
        if (string.IsNullOrWhiteSpace(_pendingGuid)) return;

        var allItem = AssignmentScopeBar.Items.OfType<SelectorBarItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, "all", StringComparison.OrdinalIgnoreCase));
        // Switching to the "all" scope first keeps the target entry from being hidden by the
        // current scope filter.
        if (allItem is not null) AssignmentScopeBar.SelectedItem = allItem;

        Vm.SelectByGuid(_pendingGuid);
        // Cleared so that later calls select nothing.
        _pendingGuid = null;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        EvvaTro.Core.Workspace.LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
        EvvaTro.Core.Workspace.LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        EvvaTro.Core.Workspace.LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
        EvvaTro.Core.Workspace.LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
        Vm.Cancel();
    }

    private void Workspace_PathChanged(object? sender, EventArgs e)
    {
        // The workspace events may be raised off the UI thread, so the reload is queued on the
        // page's dispatcher.
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        Vm.SearchText = sender.Text ?? "";
    }

    private void Scope_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Falls back to "toMe" when nothing is selected or the tag is not a string.
        Vm.ScopeCode = sender.SelectedItem?.Tag as string ?? "toMe";
    }

    private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Vm.StatusFilter = (StatusFilterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // Blank tags become null, so the view model applies no status filter.
        if (string.IsNullOrWhiteSpace(Vm.StatusFilter)) Vm.StatusFilter = null;
    }

    private async void AssignmentsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not AssignmentItem item || XamlRoot is null) return;
        await AssignmentDialogs.ShowCardAsync(XamlRoot, item, this);
    }
}
