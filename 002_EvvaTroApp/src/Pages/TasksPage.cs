/*
 * Runs the task list screen. A view model loads and filters the tasks, and the page connects XAML
 * events to it and opens dialogs to create, edit, finish, delete and assign tasks. Navigation may
 * pass a string that is applied once the first load finishes: it either switches to the overdue
 * filter or selects one task by guid. While loaded, the page reloads the view model on its UI
 * thread whenever the shared workspace reports a path or data change, and unloading detaches those
 * handlers and cancels the view model. Errors from view model operations are shown in tip dialogs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

public sealed partial class TasksPage : Page
{
    public TasksViewModel Vm { get; } = new();

    /// <summary>
    /// Kept until LoadAsync completes, because selection needs the loaded list, and cleared after
    /// one use so later reloads do not apply it again.
    /// </summary>
    private string? _pendingGuid;

    public TasksPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _pendingGuid = e.Parameter as string;
        // Not awaited, so navigation is not held up by the load.
        _ = LoadAndSelectAsync();
    }

    private async Task LoadAndSelectAsync()
    {
        await Vm.LoadAsync();
        ApplyPendingSelection();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Both events share one handler, so a path switch and a data change each cause a full
        // reload. Subscribing here and removing in Page_Unloaded keeps the shared workspace from
        // holding this page after it leaves.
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
        // TryEnqueue posts the reload to this page's dispatcher, whichever thread raised the
        // event.
        DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());
    }

    private void ApplyPendingSelection()
    {
        if (string.IsNullOrWhiteSpace(_pendingGuid))
            return;
        // The literal "overdue" is read as a filter request, not a guid. Both branches first move
        // the bucket bar to "all", so a narrower bucket does not hide the target.
        if (string.Equals(_pendingGuid, "overdue", StringComparison.Ordinal))
        {
            SelectBarItem(TasksBucketBar, "all");
            Vm.ApplyOverdueFilter();
            _pendingGuid = null;
            return;
        }
        SelectBarItem(TasksBucketBar, "all");
        Vm.SelectByGuid(_pendingGuid);
        _pendingGuid = null;
    }

    private static void SelectBarItem(SelectorBar bar, string tag)
    {
        // Tags are matched ignoring case. If no item carries the tag, the bar keeps its current
        // selection.
        var item = bar.Items.OfType<SelectorBarItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
            bar.SelectedItem = item;
    }

    private void FilterToggle_Click(object sender, RoutedEventArgs e)
    {
        Vm.Filter.IsPresented = TasksFilterToggle.IsChecked == true;
    }

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        Vm.SearchText = sender.Text ?? "";
    }

    private void Bucket_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        var tag = sender.SelectedItem?.Tag as string;
        // The "all" tag becomes null for the view model. Any other tag passes through unchanged,
        // including null when nothing is selected.
        Vm.BucketCode = string.Equals(tag, "all", StringComparison.OrdinalIgnoreCase) ? null : tag;
    }

    private async void TasksList_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on items that are not TaskItem are ignored.
        if (e.ClickedItem is TaskItem task)
            await EditAsync(task);
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        await EditAsync(null);
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        var task = Vm.Selected;
        if (task is null)
            return;
        await EditAsync(task);
    }

    private async void Done_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is null)
            return;
        try
        {
            await Vm.MarkDoneAsync(Vm.Selected);
        }
        catch (Exception ex)
        {
            await TaskDialogs.TipAsync(XamlRoot, "Не удалось завершить задачу", ex.Message);
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation dialog needs a XamlRoot, so without one the delete does nothing.
        if (Vm.Selected is null || XamlRoot is null)
            return;
        var confirm = new ContentDialog
        {
            Title = "Удалить задачу?",
            Content = $"«{Vm.Selected.DisplayCaption}» будет скрыта в этой базе.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // The Close button is the default, so only an explicit Primary choice continues to the
        // delete.
        if (await AppDialogs.ShowAsync(confirm) != ContentDialogResult.Primary)
            return;
        try
        {
            await Vm.DeleteAsync(Vm.Selected);
        }
        catch (Exception ex)
        {
            await TaskDialogs.TipAsync(XamlRoot, "Не удалось удалить задачу", ex.Message);
        }
    }

    private async void Assign_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is null)
            return;
        await AssignmentDialogs.CreateFromTargetAsync(XamlRoot, "task", Vm.Selected.Guid, Vm.Selected.DisplayCaption);
    }

    private async Task EditAsync(TaskItem? existing)
    {
        if (XamlRoot is null)
            return;
        try
        {
            // Cases and contacts are fetched on every edit, so the dialog's pickers reflect the
            // current workspace.
            var cases = await LocalCaseService.Current.ListAsync();
            var contacts = await LocalPersonService.Current.ListAsync();
            var edited = await TaskDialogs.ShowAsync(XamlRoot, existing, cases, contacts);
            // A null result means the dialog was cancelled, and nothing is saved.
            if (edited is null)
                return;
            // A null existing task means New was clicked, so the result is created. Otherwise it
            // is saved over the existing task.
            if (existing is null)
            {
                await Vm.CreateAsync(edited);
                return;
            }
            await Vm.SaveAsync(edited);
        }
        catch (Exception ex)
        {
            // The error title uses the same null test to tell a failed create from a failed save.
            await TaskDialogs.TipAsync(XamlRoot, existing is null ? "Не удалось создать задачу" : "Не удалось сохранить задачу", ex.Message);
        }
    }
}
