/*
 * Keeps every time entry from LocalTimeService in _all and shows in Items the subset that matches
 * the chosen period and search text. LoadAsync refills _all and calls ApplyFilter, and the
 * generated change hooks for SearchText and PeriodCode call ApplyFilter again whenever either
 * changes. Create, save and delete each call the service, reload, and then reselect by Guid.
 * ApplyFilter keeps the selection across refilters by Guid, giving priority to a one-shot
 * _preferredGuid that SelectByGuid sets.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Time;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class TimeViewModel : ObservableObject
{
    private readonly LocalTimeService _time = LocalTimeService.Current;
    private readonly List<TimeEntry> _all = new();
    /// <summary>
    /// Replaced on every load; cancelling it marks the running load as superseded.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<TimeEntry> Items { get; } = new();

    [ObservableProperty]
    private TimeEntry? _selected;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _periodCode = "week";

    [ObservableProperty]
    private string _statusText = "Загрузка…";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorText;

    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ListVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public bool HasSelection => Selected is not null;

    public async Task LoadAsync()
    {
        // Cancelling first makes any earlier load still in flight discard its result instead of
        // overwriting this one.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        IsBusy = true;
        ErrorText = null;

        try
        {
            var all = await _time.ListAsync(token);
            // Covers a service that returns normally even though the token was cancelled.
            if (token.IsCancellationRequested) return;
            _all.Clear();
            _all.AddRange(all);
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
            // A superseded load leaves IsBusy and the list to the load that replaced it.
            return;
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать учёт времени";
            // On failure the list is emptied, so old entries are not shown next to the error.
            _all.Clear();
            ApplyFilter();
        }
        finally
        {
            // An older load that finishes late must not clear the busy flag that belongs to the
            // newer load.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            // ErrorVisibility is computed from ErrorText, so its change has to be raised by hand.
            OnPropertyChanged(nameof(ErrorVisibility));
        }
    }

    public void Cancel() => _loadCancellation.Cancel();

    /// <summary>
    /// Read and cleared by the next ApplyFilter call.
    /// </summary>
    private string? _preferredGuid;

    /// <summary>
    /// Сбрасывает фильтр периода/поиска и выделяет упомянутую запись, когда
    /// она есть в таблице.
    /// </summary>
    public void SelectByGuid(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid)) return;

        _preferredGuid = guid;
        var hadFilter = false;
        if (SearchText.Length > 0)
        {
            // Changing SearchText runs ApplyFilter through its hook, and that call uses up
            // _preferredGuid.
            SearchText = "";
            hadFilter = true;
        }

        if (!string.Equals(PeriodCode, "all", StringComparison.OrdinalIgnoreCase))
        {
            // Set again because the search reset above may already have cleared it.
            _preferredGuid = guid;
            PeriodCode = "all";
            hadFilter = true;
        }

        // When neither filter changed, no hook fires, so the filter is run here to apply the
        // preferred selection.
        if (!hadFilter) ApplyFilter();
    }

    public async Task CreateAsync(TimeEntry item)
    {
        var saved = await _time.CreateAsync(item, AppSession.Current.AuditAuthor);
        await LoadAsync();
        // LoadAsync has already rebuilt Items, so the saved entry is looked up by Guid there.
        Selected = Items.FirstOrDefault(entry =>
            string.Equals(entry.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
    }

    public async Task SaveAsync(TimeEntry item)
    {
        var saved = await _time.SaveAsync(item, AppSession.Current.AuditAuthor);
        await LoadAsync();
        Selected = Items.FirstOrDefault(entry =>
            string.Equals(entry.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
    }

    public async Task DeleteAsync(TimeEntry item)
    {
        await _time.DeleteAsync(item.Guid, AppSession.Current.AuditAuthor);
        await LoadAsync();
    }

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        var start = PeriodStart(PeriodCode);
        IEnumerable<TimeEntry> filtered = _all;
        if (start is not null)
        {
            var from = start.Value;
            // Only a lower bound is applied, so entries dated after today are included too.
            filtered = filtered.Where(item => item.EntryDate >= from);
        }

        if (query.Length > 0)
            filtered = filtered.Where(item => Matches(item, query));

        var selectedId = _preferredGuid ?? Selected?.Guid;
        _preferredGuid = null;
        Items.Clear();
        foreach (var item in filtered)
            Items.Add(item);

        // Uses the preferred or current Guid, falls back to the first visible item if that entry
        // was filtered out, and gives null when the list is empty.
        Selected = selectedId is null
            ? Items.FirstOrDefault()
            : Items.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase))
              ?? Items.FirstOrDefault();

        // The total counts only the visible items, while the status line also shows how many of
        // all loaded entries are visible.
        var minutes = Items.Sum(item => item.DurationMin);
        StatusText = _all.Count == 0
            ? "Записей времени пока нет"
            : $"{TimeEntry.FormatMinutes(minutes)} за период · {Items.Count} из {_all.Count}";
        EmptyVisibility = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The visibility properties are plain properties, so their changes are raised by hand.
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(HasSelection));
    }

    /// <summary>
    /// Any code other than the four listed, including "week", means the last seven days counting
    /// today; for example, on the 10th the range starts on the 4th.
    /// </summary>
    private static DateOnly? PeriodStart(string period)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        return period switch
        {
            "day" => today,
            "month" => new DateOnly(today.Year, today.Month, 1),
            "year" => new DateOnly(today.Year, 1, 1),
            "all" => null,
            _ => today.AddDays(-6)
        };
    }

    private static bool Matches(TimeEntry item, string query)
    {
        return Contains(item.Description, query)
               || Contains(item.DisplayDescription, query)
               || Contains(item.CaseTitle, query)
               || Contains(item.ActivityLabel, query)
               || Contains(item.ClientName, query);
    }

    /// <summary>
    /// Null or blank fields never match; the comparison ignores case using the current culture.
    /// </summary>
    private static bool Contains(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    partial void OnSelectedChanged(TimeEntry? value) => OnPropertyChanged(nameof(HasSelection));
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnPeriodCodeChanged(string value) => ApplyFilter();
}
