/*
 * Hosts a quick-open palette over a SearchViewModel in palette mode, with the keyboard driving the
 * selection in the results list. It raises Activated for a chosen row and Dismissed on Escape.
 * Open clears the preferred row, re-runs or changes the query, then focuses the box and reselects.
 * Each rebuild of the rows restores the preferred row, or else the first selectable one.
 * Recent-query rows rewrite the query instead of being activated.
 */
using System;
using System.Linq;
using EvvaTro.App.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;

namespace EvvaTro.App.Controls;

public sealed partial class QuickOpenPalette
{
    public event EventHandler<SearchRow>? Activated;
    public event EventHandler? Dismissed;
    public SearchViewModel Vm { get; } = new(null!) { PaletteMode = true };

    public QuickOpenPalette()
    {
        InitializeComponent();
        // Keeps the highlight on the preferred row across every rebuild of the results.
        Vm.RowsRebuilt += (_, _) => RestoreSelection();
    }

    public static Visibility BoolToVisibility(bool value) => value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public static Visibility HeaderVisibility(bool isHeader) => isHeader ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public static Visibility RowVisibility(bool isHeader) => isHeader ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    public static Visibility TextVisibility(string text) => string.IsNullOrWhiteSpace(text) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

    public void Open(string query)
    {
        var normalized = query ?? "";
        Vm.PreferRow(null);
        // When the text is unchanged, results are refreshed explicitly rather than by assigning
        // Query.
        if (string.Equals(Vm.Query, normalized, StringComparison.CurrentCulture))
            Vm.RefreshAsync();
        else
            Vm.Query = normalized;
        // Queued on the dispatcher so focus, caret-at-end and reselection run after Open returns.
        DispatcherQueue.TryEnqueue(() =>
        {
            QueryBox.Focus(FocusState.Programmatic);
            QueryBox.Select(QueryBox.Text.Length, 0);
            RestoreSelection();
        });
    }

    public void Close()
    {
        Vm.Cancel();
    }

    private void Results_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SearchRow row)
            Activate(row);
    }

    private void Query_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            Dismissed?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (e.Key == VirtualKey.Enter)
        {
            if (ResultsList.SelectedItem is SearchRow selected)
                Activate(selected);
            else if (Vm.Trimmed.Length >= 2)
                Activate(new SearchRow { Id = "showAll", RowKind = SearchRowKind.ShowAll, Title = "Все результаты в Поиске" });
            e.Handled = true;
            return;
        }

        if (e.Key is VirtualKey.Down or VirtualKey.Up)
        {
            MoveSelection(e.Key == VirtualKey.Down ? 1 : -1);
            e.Handled = true;
        }
    }

    private void Activate(SearchRow row)
    {
        // Header rows are never activated, even if clicked.
        if (row.IsHeader)
            return;
        if (row.RowKind == SearchRowKind.RecentQuery && row.RecentQuery is { } recentQuery)
        {
            Vm.ApplyRecentQuery(recentQuery);
            return;
        }
        Activated?.Invoke(this, row);
    }

    private void RestoreSelection()
    {
        var preferred = Vm.PreferredRow() ?? Vm.FirstSelectable();
        if (preferred is not null)
            ResultsList.SelectedItem = preferred;
    }

    private void MoveSelection(int delta)
    {
        var selectable = Vm.Rows.Where(row => !row.IsHeader).ToList();
        if (selectable.Count == 0)
            return;
        var current = ResultsList.SelectedItem as SearchRow;
        // No selection, or a selection missing from the list, gives index -1.
        var index = current is null ? -1 : selectable.FindIndex(item => item.Id == current.Id);
        // With 5 selectable rows, index 4 plus 1 clamps to 4, and index 0 minus 1 stays 0; index
        // -1 goes to 0 in either direction.
        var next = index < 0 ? 0 : Math.Clamp(index + delta, 0, selectable.Count - 1);
        // Recorded so the next rebuild restores this row rather than the first.
        Vm.PreferRow(selectable[next].Id);
        ResultsList.SelectedItem = selectable[next];
        ResultsList.ScrollIntoView(selectable[next]);
    }
}
