using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Queries;
using System.Collections.ObjectModel;

namespace EvvaTro.App.ViewModels;

/// <summary>Search results, background request state, and row selection.</summary>
public sealed partial class SearchViewModel : ObservableObject
{
    /// <summary>Current grouped result rows.</summary>
    public ObservableCollection<SearchRow> Rows { get; } = new();
    /// <summary>Result-kind filter choices.</summary>
    public ObservableCollection<SearchKindChip> KindChips { get; } = new();
    [ObservableProperty]
    private string _query = "";
    [ObservableProperty]
    private SearchHitKind? _kindFilter;
    [ObservableProperty]
    private bool _isSearching;
    [ObservableProperty]
    private CourtSearchUrl? _court;
    [ObservableProperty]
    private string _statusText = "";
    [ObservableProperty]
    private string _emptyTitle = "Поиск по базе";
    [ObservableProperty]
    private string _emptyText = "Дела, контакты, задачи, поручения, соглашения, документы, время и мониторинг — в одном запросе. Можно вставить ссылку на карточку суда.";
    private readonly SearchHistory _history;
    private readonly List<SearchHit> _hits = new();
    private SearchQueryInput? _cachedInput;
    private DateTimeOffset _cachedAt;
    private string? _cachedPath;
    private string? _preferredRowId;
    private CancellationTokenSource _searchCancellation = new();
    /// <summary>Creates search state, optionally with an injected history.</summary>
    public SearchViewModel(SearchHistory? history = null)
    {
        _history = history ?? SearchHistory.Current;
    }
    /// <summary>Gets a value indicating whether this search is shared by the global result sheet.</summary>
    public bool PaletteMode { get; init; }
    /// <summary>Gets the searchable values of the detected court link.</summary>
    public IReadOnlyList<string> CourtValues => Court?.SearchableValues ?? Array.Empty<string>();
    /// <summary>Gets a value indicating whether text contains a detectable court link.</summary>
    public bool HasCourt => Court is not null;
    /// <summary>Gets a value indicating whether result rows are visible.</summary>
    public bool HasRows => Rows.Count > 0;
    /// <summary>Gets a value indicating whether an empty search state should be shown.</summary>
    public bool ShowEmpty => !HasRows && !IsSearching;
    /// <summary>Gets a value indicating whether search is running before results arrive.</summary>
    public bool ShowProgress => IsSearching && !HasRows && Trimmed.Length >= 2;
    /// <summary>Gets the query without surrounding whitespace.</summary>
    public string Trimmed => Query.Trim();
    /// <summary>Runs the current search asynchronously, debounced for typed text.</summary>
    public async Task RefreshAsync()
    {
        // Cancelling the previous token makes an older search stop at its debounce or at its next
        // check, so a slow earlier query cannot overwrite results for newer text.
        _searchCancellation.Cancel();
        _searchCancellation.Dispose();
        _searchCancellation = new CancellationTokenSource();
        var token = _searchCancellation.Token;
        // Court detection runs before the length check, so a pasted link is recognised even while
        // the query is still too short to search.
        Court = CourtSearchUrl.Detect(Query);
        OnPropertyChanged(nameof(HasCourt));
        OnPropertyChanged(nameof(CourtValues));
        var query = Trimmed;
        // With fewer than two trimmed characters no search runs. Old hits are dropped and the list
        // shows recent opens and queries instead.
        if (query.Length < 2)
        {
            _hits.Clear();
            IsSearching = false;
            RebuildRows();
            return;
        }
        IsSearching = true;
        // The list is rebuilt while IsSearching is true, so the previous hits stay visible and the
        // status reads "Ищем…" until new results arrive.
        RebuildRows();
        try
        {
            // A newer keystroke cancels this delay, and the OperationCanceledException is
            // swallowed below. Only text that stays unchanged for the debounce period reaches the
            // catalog.
            await Task.Delay(Core.Queries.SearchEngine.Debounce, token);
            var input = await LoadInputAsync(token);
            // The palette shows at most 5 hits per kind and the full search page shows 20, which
            // keeps the sheet short.
            var perKind = PaletteMode ? 5 : 20;
            // Matching runs on the thread pool so the UI thread stays responsive. The token lets a
            // newer refresh stop it partway.
            var hits = await Task.Run(() => SearchEngine.Search(query, input, perKindLimit: perKind, cancellationToken: token), token);
            // A newer refresh may have cancelled this token while the search finished anyway. Its
            // results are then discarded so they don't replace fresher state.
            if (token.IsCancellationRequested) return;
            _hits.Clear();
            _hits.AddRange(hits);
            IsSearching = false;
            RebuildRows();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // A failed search keeps the previous hits. Only the search that is still current
            // clears the progress state.
            if (!token.IsCancellationRequested)
            {
                IsSearching = false;
                RebuildRows();
            }
        }
    }
    /// <summary>Cancels pending or running search work.</summary>
    public void Cancel() => _searchCancellation.Cancel();
    /// <summary>Saves the current query in the session history.</summary>
    public void RememberQuery() => _history.RememberQuery(Query);
    /// <summary>Saves a selected result and its query.</summary>
    public void RememberOpen(SearchHit hit)
    {
        _history.RememberQuery(Query);
        _history.RememberOpen(hit);
    }
    /// <summary>Saves a replayable recent-open entry from another recently opened item.</summary>
    public void RememberOpen(RecentSearchOpen open) => _history.RememberOpen(open);
    /// <summary>Raised after search results are added, removed, or regrouped.</summary>
    public event EventHandler? RowsRebuilt;
    /// <summary>Applies a recent query to the box and refreshes.</summary>
    public void ApplyRecentQuery(string text) => Query = text;
    /// <summary>Clears the current search history.</summary>
    public void ClearHistory()
    {
        _history.Clear();
        RebuildRows();
    }
    /// <summary>Returns the first selectable row.</summary>
    public SearchRow? FirstSelectable() => Rows.FirstOrDefault(row => !row.IsHeader);
    /// <summary>Returns the best selectable row, preferring the one selected before a reload.</summary>
    public SearchRow? PreferredRow()
    {
        if (_preferredRowId is not null)
        {
            // Headers are never returned, even if a header id was remembered.
            var selected = Rows.FirstOrDefault(row => !row.IsHeader && row.Id == _preferredRowId);
            if (selected is not null) return selected;
        }
        return null;
    }
    /// <summary>Remembers the row that should stay selected after the next row rebuild.</summary>
    public void PreferRow(string? id) => _preferredRowId = id;
    private async Task<SearchQueryInput> LoadInputAsync(CancellationToken cancellationToken)
    {
        var path = Core.Workspace.LocalWorkspace.Current.FilePath;
        // The loaded catalog is reused for 8 seconds while the workspace file path is unchanged,
        // compared without case. For example, typing "ива" and then "иван" within 8 seconds loads
        // the catalog only once.
        if (_cachedInput is not null
            && string.Equals(_cachedPath, path, StringComparison.OrdinalIgnoreCase)
            && DateTimeOffset.UtcNow - _cachedAt < TimeSpan.FromSeconds(8))
        {
            return _cachedInput;
        }
        _cachedInput = await SearchCatalog.LoadAsync(cancellationToken);
        _cachedPath = path;
        _cachedAt = DateTimeOffset.UtcNow;
        return _cachedInput;
    }
    private void RebuildRows()
    {
        // Reloading keeps the current selection when the row still exists.
        // Otherwise typing or refreshing would make a previously chosen match
        // look unopened until the lawyer clicked it again.
        var selectedId = _preferredRowId;
        Rows.Clear();
        KindChips.Clear();
        // This is history mode. It shows "Недавние" first and then "Запросы", and the headers
        // appear only when their list is non-empty.
        if (Trimmed.Length < 2)
        {
            var opens = _history.Opens();
            var queries = _history.Queries();
            if (opens.Count > 0)
            {
                AddHeader("Недавние");
                foreach (var open in opens)
                {
                    Rows.Add(new SearchRow
                    {
                        Id = "open:" + open.Id,
                        RowKind = SearchRowKind.RecentOpen,
                        Title = open.Title,
                        Subtitle = Join(SearchHitKindInfo.Label(open.Kind), open.Subtitle),
                        Glyph = SearchHitKindInfo.Glyph(open.Kind),
                        RecentOpen = open,
                    });
                }
            }
            if (queries.Count > 0)
            {
                AddHeader("Запросы");
                foreach (var id in queries)
                {
                    Rows.Add(new SearchRow { Id = "query:" + id, RowKind = SearchRowKind.RecentQuery, Title = id, Glyph = "\uE823", RecentQuery = id });
                }
            }
            EmptyTitle = "Начните вводить запрос";
            EmptyText = PaletteMode
                ? "Названия, УИД, ИНН или ссылка на карточку суда. Ctrl+K открывает этот список."
                : SearchEngine.Help;
            StatusText = "";
            PublishEmpty();
            return;
        }
        if (Court is { } court)
        {
            AddHeader("Ссылка суда");
            Rows.Add(new SearchRow { Id = "court:" + court.RequestUrl.AbsoluteUri, RowKind = SearchRowKind.Court, Title = court.SourceLabel, Subtitle = court.DisplayHost, Glyph = "\uE825", Court = court });
        }
        // The kind filter limits only the rows. The chips below still count every hit, so the
        // other kinds stay visible with their totals.
        var items = KindFilter is { } filter
            ? _hits.Where(item => item.Kind == filter).ToList()
            : _hits;
        foreach (var group in SearchEngine.Grouped(items))
        {
            AddHeader(SearchHitKindInfo.Label(group.Kind));
            foreach (var hit in group.Hits)
            {
                Rows.Add(RowFromHit(hit));
            }
        }
        if (PaletteMode && Trimmed.Length >= 2)
        {
            AddHeader("Обзор");
            Rows.Add(new SearchRow { Id = "showAll", RowKind = SearchRowKind.ShowAll, Title = "Все результаты в Поиске", Glyph = "\uE11A" });
        }
        // Per-kind totals come from all hits, not the filtered list.
        var byKind = _hits.GroupBy(item => item.Kind).ToDictionary(group => group.Key, group => group.Count());
        KindChips.Add(new SearchKindChip { Kind = null, Label = "Все", Count = _hits.Count, IsSelected = KindFilter is null, Glyph = "\uEA37" });
        foreach (var kind in Enum.GetValues<SearchHitKind>())
        {
            byKind.TryGetValue(kind, out var count);
            // Kinds with no hits are hidden, except the selected one. That chip stays shown with a
            // zero count so the filter can still be seen and changed.
            if (count == 0 && KindFilter != kind) continue;
            KindChips.Add(new SearchKindChip { Kind = kind, Label = SearchHitKindInfo.Label(kind), Count = count, IsSelected = KindFilter == kind, Glyph = SearchHitKindInfo.Glyph(kind) });
        }
        // Emptiness is judged on the filtered items. A filter that matches nothing therefore shows
        // "Ничего не найдено" even when other kinds have hits.
        if (IsSearching && items.Count == 0)
        {
            EmptyTitle = "Ищем…";
            EmptyText = "";
            StatusText = "Ищем…";
        }
        else if (items.Count == 0)
        {
            EmptyTitle = "Ничего не найдено";
            EmptyText = Court is null
                ? "По запросу «" + Trimmed + "» в локальной базе нет совпадений."
                : "В базе этого дела нет. Можно искать по УИД или открыть карточку на сайте суда.";
            StatusText = Court is null ? "Ничего не найдено" : "Ссылка на карточку суда";
        }
        else
        {
            StatusText = IsSearching ? "Ищем…" : $"{items.Count} найдено";
        }
        // The preferred id survives only if a row with that id exists after the rebuild. Otherwise
        // it is cleared, so a later rebuild cannot restore a row the user no longer sees.
        _preferredRowId = selectedId is not null && Rows.Any(row => row.Id == selectedId) ? selectedId : null;
        PublishEmpty();
    }
    private void AddHeader(string title)
    {
        // The "header:" prefix, like "open:", "query:" and "court:", keeps these ids apart from
        // hit ids, which are used as they are.
        Rows.Add(new SearchRow { Id = "header:" + title, RowKind = SearchRowKind.Header, Header = title });
    }
    private static SearchRow RowFromHit(SearchHit hit)
    {
        return new SearchRow
        {
            Id = hit.Id,
            RowKind = SearchRowKind.Hit,
            Title = hit.Title,
            Subtitle = Join(hit.Subtitle, hit.Detail),
            Glyph = SearchHitKindInfo.Glyph(hit.Kind),
            Hit = hit,
        };
    }
    /// <summary>
    /// Blank parts are dropped. ("Дело", "А40-1") gives "Дело · А40-1", and ("", "А40-1") gives
    /// "А40-1".
    /// </summary>
    private static string Join(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first)) return second ?? "";
        return string.IsNullOrWhiteSpace(second) ? first : first + " · " + second;
    }
    /// <summary>Notifies property and rows-rebuilt subscribers that empty state changed.</summary>
    private void PublishEmpty()
    {
        // HasRows, ShowEmpty and ShowProgress are computed, so they must be raised by hand after
        // every change to Rows or IsSearching.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(HasCourt));
        OnPropertyChanged(nameof(CourtValues));
        RowsRebuilt?.Invoke(this, EventArgs.Empty);
    }
    /// <inheritdoc />
    partial void OnQueryChanged(string value)
    {
        // The refresh runs without being awaited. RefreshAsync catches its own exceptions, and
        // each new query cancels the one before it.
        _ = RefreshAsync();
    }
    /// <inheritdoc />
    partial void OnKindFilterChanged(SearchHitKind? value) => RebuildRows();
}
