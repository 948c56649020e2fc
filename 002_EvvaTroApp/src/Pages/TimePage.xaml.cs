/*
 * A WinUI page that shows time entries through a TimeViewModel, filters them by search text and
 * period, and opens dialogs to create, edit or delete them. Navigation may pass a string
 * identifier: once the view model has loaded, the page switches the period bar to the item tagged
 * "all", selects the entry with that identifier and clears it. While the page is loaded, workspace
 * path and data changes reload the view model on the UI dispatcher, and unloading unsubscribes and
 * cancels the view model. Create and edit both load the case list, show the time dialog, then
 * create or save the result, and any failure is shown as a tip with the exception message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Time;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace EvvaTro.App.Pages
{
    public sealed partial class TimePage : Page
    {
        public TimeViewModel Vm { get; } = new();

        /// <summary>
        /// Identifier from navigation, kept until the first load finishes so selection runs against
        /// loaded data; null or whitespace means nothing to select.
        /// </summary>
        private string? _pendingGuid;

        public TimePage() => InitializeComponent();

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _pendingGuid = e.Parameter as string;
            // Started without awaiting so navigation returns at once; selection happens only after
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
            if (string.IsNullOrWhiteSpace(_pendingGuid))
            {
                return;
            }

            // The tag is matched case-insensitively; if no item carries "all", the current period
            // is left unchanged before selecting.
            var all = TimePeriodBar.Items.OfType<SelectorBarItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, "all", StringComparison.OrdinalIgnoreCase));
            if (all is not null)
            {
                TimePeriodBar.SelectedItem = all;
            }

            Vm.SelectByGuid(_pendingGuid);
            // Cleared once used; each navigation sets it afresh.
            _pendingGuid = null;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
            // Both events share one handler, so either one triggers a full reload.
            LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
            LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
            // Removing the handlers here mirrors Page_Loaded, so a page loaded again does not
            // receive each event twice.
            Vm.Cancel();
        }

        /// <summary>
        /// The reload is posted to the page's dispatcher queue so it runs on the UI thread
        /// whichever thread raised the event; the bool from TryEnqueue is ignored.
        /// </summary>
        private void Workspace_PathChanged(object? sender, EventArgs e) =>
            DispatcherQueue.TryEnqueue(async () => await Vm.LoadAsync());

        private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) =>
            Vm.SearchText = sender.Text ?? "";

        private void Period_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args) =>
            Vm.PeriodCode = (sender.SelectedItem as FrameworkElement)?.Tag as string ?? "week";

        private async void TimeList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is TimeEntry entry)
            {
                await EditAsync(entry);
            }
        }

        private async void New_Click(object sender, RoutedEventArgs e) => await EditAsync(null);
        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.Selected is not null)
            {
                await EditAsync(Vm.Selected);
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (Vm.Selected is null || XamlRoot is null)
            {
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "Удалить запись?",
                Content = $"{Vm.Selected.DateLabel} · {Vm.Selected.DurationLabel} будет скрыта в этой базе.",
                PrimaryButtonText = "Удалить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            if (await Services.AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                return;
            }

            try
            {
                // A failed delete is caught and shown to the user rather than escaping this async
                // void handler.
                await Vm.DeleteAsync(Vm.Selected);
            }
            catch (Exception x)
            {
                await TimeDialogs.TipAsync(XamlRoot, "Не удалось удалить запись", x.Message);
            }
        }

        private async Task EditAsync(TimeEntry? existing)
        {
            if (XamlRoot is null)
            {
                return;
            }

            try
            {
                // Cases are fetched on every edit, so the dialog gets the current list; a failure
                // here reaches the same catch as a failed save.
                var cases = await Core.Cases.LocalCaseService.Current.ListAsync();
                var lead = await TimeDialogs.ShowAsync(XamlRoot, existing, cases);
                // Null means the dialog was dismissed, so nothing is written.
                if (lead is not null)
                {
                    // Create or save is chosen by whether an entry was passed in, not by the
                    // returned object.
                    if (existing is null)
                    {
                        await Vm.CreateAsync(lead);
                    }
                    else
                    {
                        await Vm.SaveAsync(lead);
                    }
                }
            }
            catch (Exception x)
            {
                await TimeDialogs.TipAsync(XamlRoot, existing is null ? "Не удалось внести время" : "Не удалось сохранить запись", x.Message);
            }
        }
    }
}
