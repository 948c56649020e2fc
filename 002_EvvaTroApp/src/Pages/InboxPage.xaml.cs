/*
 * Drives an inbox page by handing loads, search text and outcome confirmations to a view model,
 * and keeps that view model in step with the shared workspace. Navigation starts a load. While the
 * page is in the visual tree, workspace path and data events trigger reloads on the UI dispatcher.
 * On unload the page detaches those handlers and cancels the view model. Click handlers find their
 * InboxItem by walking up the visual tree, then confirm a preset or typed outcome or open the case
 * page, and every confirmation needs an acting profile.
 */
using System;
using System.Threading.Tasks;
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Inbox;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages
{
    public sealed partial class InboxPage : Page
    {
        public InboxViewModel Vm { get; } = new InboxViewModel(null);

        public InboxPage()
        {
            InitializeComponent();
        }

        public static Visibility VisibleWhen(bool value)
        {
            return value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Inverse of VisibleWhen: true gives Collapsed, false gives Visible.
        /// </summary>
        public static Visibility HiddenWhen(bool value)
        {
            return value ? Visibility.Collapsed : Visibility.Visible;
        }

        public static Visibility TextVisibility(string value)
        {
            // Whitespace-only text such as "  " counts as empty and is collapsed, as is null.
            return string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The load is discarded rather than awaited, so navigation finishes at once and any
            // exception from this call is not observed here.
            _ = Vm.LoadAsync();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing on Loaded and unsubscribing on Unloaded keeps the pair balanced, so the
            // static workspace stops calling a page that has left the tree. Both events share one
            // reload handler.
            LocalWorkspace.Current.PathChanged += Workspace_PathChanged;
            LocalWorkspace.Current.DataChanged += Workspace_PathChanged;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            LocalWorkspace.Current.PathChanged -= Workspace_PathChanged;
            LocalWorkspace.Current.DataChanged -= Workspace_PathChanged;
            // Runs after the handlers are detached, so no workspace event can start a new load
            // after the cancel.
            Vm.Cancel();
        }

        private void Workspace_PathChanged(object sender, EventArgs e)
        {
            // Moves the reload onto the page's UI thread. If TryEnqueue returns false the reload
            // is silently skipped.
            DispatcherQueue.TryEnqueue(async () =>
            {
                await Vm.LoadAsync();
            });
        }

        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            await Vm.LoadAsync();
        }

        private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            Vm.SearchText = sender.Text ?? "";
        }

        private async void Outcome_Click(object sender, RoutedEventArgs e)
        {
            // The outcome code travels in the button's Tag. A sender that is not a Button, or has
            // no string Tag, does nothing.
            if (sender is not Button button || button.Tag is not string code)
            {
                return;
            }

            InboxItem item = FindItem(button);
            if (item == null)
            {
                return;
            }

            await ConfirmAsync(item, code);
        }

        private async void Custom_Click(object sender, RoutedEventArgs e)
        {
            InboxItem item = FindItem(sender as DependencyObject);
            if (item == null)
            {
                return;
            }

            // Checked before the dialog opens so the user does not type an outcome that
            // ConfirmAsync would then refuse.
            if (!AppSession.Current.HasActor)
            {
                await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль", "Сначала выберите «Я в этой базе» в настройках — карточку человека, от имени которой идут записи.");
                return;
            }

            var box = new TextBox
            {
                Header = "Что произошло",
                PlaceholderText = "Свой исход",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 72
            };

            var dialog = new ContentDialog
            {
                Title = "Свой исход",
                Content = box,
                PrimaryButtonText = "Зафиксировать",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                return;
            }

            // Blank input falls back to "custom". Other input is trimmed, e.g. "  called back \n"
            // becomes "called back".
            await ConfirmAsync(item, string.IsNullOrWhiteSpace(box.Text) ? "custom" : box.Text.Trim());
        }

        private void OpenCase_Click(object sender, RoutedEventArgs e)
        {
            InboxItem item = FindItem(sender as DependencyObject);
            if (item == null)
            {
                return;
            }

            // The case GUID is the navigation parameter for CaseDetailPage.
            Frame.Navigate(typeof(CaseDetailPage), item.CaseGuid);
        }

        private async Task ConfirmAsync(InboxItem item, string outcomeCode)
        {
            if (!AppSession.Current.HasActor)
            {
                await AgreementDialogs.TipAsync(XamlRoot, "Нужен профиль", "Сначала выберите «Я в этой базе» в настройках — карточку человека, от имени которой идут записи.");
                return;
            }

            // Shows failures as a tip with the exception message, so they do not escape through
            // the async void click handlers that await this method.
            try
            {
                await Vm.ConfirmAsync(item.EventGuid, outcomeCode);
            }
            catch (Exception ex)
            {
                await AgreementDialogs.TipAsync(XamlRoot, "Инбокс", ex.Message);
            }
        }

        private static InboxItem FindItem(DependencyObject start)
        {
            // Climbs from the clicked element through its parents, and the nearest element whose
            // DataContext is an InboxItem wins. It returns null when the start is null or no
            // ancestor carries an item.
            for (DependencyObject current = start; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement element && element.DataContext is InboxItem item)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
