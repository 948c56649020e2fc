#pragma warning disable CS0105

using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Collections.ObjectModel;
using global::System.Linq;
using global::System.Threading.Tasks;
using global::EvvaTro.App.Services;
using global::EvvaTro.App.ViewModels;
using global::EvvaTro.Soltedex;
using global::Microsoft.UI.Input;
using global::Microsoft.UI.Text;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Automation;
using global::Microsoft.UI.Xaml.Automation.Peers;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Controls.Primitives;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Documents;
using global::Microsoft.UI.Xaml.Input;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Media.Imaging;
using global::Microsoft.UI.Xaml.Navigation;
using global::Microsoft.UI.Xaml.Shapes;
using global::Windows.Foundation;
using global::Windows.Foundation.Collections;
using global::Windows.System;
using global::WinRT;
using Microsoft.UI.Xaml.Markup;


namespace EvvaTro.App.Pages
{
    /// <summary>
    /// A free-text search box over the whole data set.
    ///
    /// <para>
    /// Results are grouped by kind, and a chip per kind narrows the list to that kind.
    /// When a court lookup is available for the query, its values and a link to the
    /// court's own search page are shown. <c>Enter</c> opens the selected result, or the
    /// first selectable one.
    /// </para>
    ///
    /// <para>
    /// pointer keys and <c>Escape</c> from the search bar are handled by the AutoSuggestBox itself.
    /// </para>
    /// </summary>
    public sealed partial class SearchPage : 
        global::Microsoft.UI.Xaml.Controls.Page
    {

        public static global::Microsoft.UI.Xaml.Visibility BoolToVisibility(bool value)
        {
        return value ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        public static global::Microsoft.UI.Xaml.Visibility HeaderVisibility(bool isHeader)
        {
        return isHeader ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        public static global::Microsoft.UI.Xaml.Visibility RowVisibility(bool isHeader)
        {
        return isHeader ? global::Microsoft.UI.Xaml.Visibility.Collapsed : global::Microsoft.UI.Xaml.Visibility.Visible;
        }
        
        public static global::Microsoft.UI.Xaml.Visibility TextVisibility(string? text)
        {
        return string.IsNullOrWhiteSpace(text) ? global::Microsoft.UI.Xaml.Visibility.Collapsed : global::Microsoft.UI.Xaml.Visibility.Visible;
        }

        public static global::Microsoft.UI.Xaml.Visibility HistoryClearVisibility(string query, bool hasRows)
        {
        return query.Trim().Length < 2 && hasRows ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// A kind's chip count. Nothing when there is none.
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public static string CountText(int count)
        {
        return count > 0 ? count.ToString() : "";
        }

        public EvvaTro.App.ViewModels.SearchViewModel Vm { get; } = new(null);

        public SearchPage()
        {
            this.InitializeComponent();
        }



        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A query from the caller, or else the one kept in the session, wins and is
            // searched immediately. With an empty box the view is refreshed instead.
            string? requested = e.Parameter as string ?? AppSession.Current.SearchQuery;
            if (!string.IsNullOrWhiteSpace(requested) && !string.Equals(Vm.Query, requested, StringComparison.CurrentCulture))
            {
                Vm.Query = requested;
            }
            else if (string.IsNullOrWhiteSpace(Vm.Query))
            {
                _ = Vm.RefreshAsync();
            }

            // Type-and-Enter has to work without a click.
            _ = DispatcherQueue.TryEnqueue(() => SearchQueryBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic));
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancel the in-flight search once the page is gone.
            Vm.Cancel();
        }

        // ---------------------------------------------------------------------
        // User actions
        // ---------------------------------------------------------------------

        private void Query_Submitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            // A picked result goes where it goes. Anything else goes with the best result:
            // keep typing, press Enter, you're there.
            if (ResultsList.SelectedItem is SearchRow picked)
            {
                _ = ActivateAsync(picked);
                return;
            }
            if (Vm.FirstSelectable() is { } row)
            {
                _ = ActivateAsync(row);
            }
        }

        private void Results_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Tapping a result opens it.
            if (e.ClickedItem is SearchRow row)
            {
                _ = ActivateAsync(row);
            }
        }

        private void KindChip_Click(object sender, RoutedEventArgs e)
        {
            // Every chip is a ToggleButton, IsChecked is display state not an answer.
            // One filter is on at a time, so choosing a chip narrows to that kind;
            // choosing it again, or a chip without a kind, clears the filter.
            if (sender is not ToggleButton { Tag: SearchKindChip chip })
            {
                return;
            }

            Vm.KindFilter = chip.Kind is { } kind && Vm.KindFilter != kind ? kind : null;
        }

        private void CourtValue_Click(object sender, RoutedEventArgs e)
        {
            // A value from the court lookup is searched for.
            if (sender is FrameworkElement { Tag: string value } && !string.IsNullOrWhiteSpace(value))
            {
                Vm.Query = value;
            }
        }

        private async void OpenCourt_Click(object sender, RoutedEventArgs e)
        {
            // The court's own search page, opened outside the app.
            if (Vm.Court is { } url)
            {
                _ = await Launcher.LaunchUriAsync(url.RequestUrl);
            }
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            Vm.ClearHistory();
        }

        private async Task ActivateAsync(SearchRow row)
        {
            switch (row.RowKind)
            {
                case SearchRowKind.Header:
                    break;

                case SearchRowKind.RecentQuery when row.RecentQuery is { } recent:
                    // A remembered search is searched again, not opened.
                    Vm.ApplyRecentQuery(recent);
                    break;

                case SearchRowKind.RecentOpen when row.RecentOpen is { } opened:
                    // Remember it again on the way out before it is opened.
                    Vm.RememberOpen(opened);
                    MainWindow.Instance?.OpenRecent(opened);
                    break;

                case SearchRowKind.Hit when row.Hit is { } hit:
                    // The hit is remembered and the query kept for the session before
                    // the hit is opened.
                    Vm.RememberOpen(hit);
                    AppSession.Current.SearchQuery = Vm.Query;
                    MainWindow.Instance?.OpenHit(hit);
                    break;

                case SearchRowKind.Court:
                    // The court lookup's first value goes straight into the search box.
                    if (Vm.Court?.SearchableValues.FirstOrDefault() is { } value)
                    {
                        Vm.Query = value;
                    }
                    break;

                case SearchRowKind.ShowAll:
                    AppSession.Current.SearchQuery = Vm.Query;
                    break;

                default:
                    await Task.CompletedTask;
                    break;
            }
        }
    }
}
