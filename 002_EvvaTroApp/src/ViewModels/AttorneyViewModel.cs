/*
 * Backs a list view of authority documents that can be filtered, searched and edited. LoadAsync
 * refreshes the session actor and reads every document into _all, then ApplyFilter rebuilds Items
 * from _all by status filter and search text, sorts it, restores the selection and recomputes the
 * attention banner and the visibility flags. Changing SearchText or StatusFilter re-runs
 * ApplyFilter through the generated change hooks. SaveAsync and RevokeAsync write through the
 * service, store the resulting Guid in _preferredGuid and reload, so that document ends up
 * selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Authorities;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class AttorneyViewModel : ObservableObject
{
    private readonly LocalAuthorityService _authorities = LocalAuthorityService.Current;
    /// <summary>
    /// Holds the full, unfiltered result of the last load; Items is always rebuilt from it.
    /// </summary>
    private readonly List<AuthorityDoc> _all = [];
    /// <summary>
    /// Replaced on every LoadAsync; the finally block compares tokens to tell whether its call is
    /// still the newest load.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<AuthorityDoc> Items { get; } = [];
    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility AttentionVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ListVisibility { get; private set; }
    /// <summary>
    /// Computed properties have no generated notifications, so LoadAsync and ApplyFilter raise them
    /// by name.
    /// </summary>
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public bool HasSelection => Selected != null;
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;
    public bool CanEdit => CanMutate && Selected != null;
    public bool CanRevoke => CanMutate && Selected is { IsRevoked: false };
    public string EmptyTitle =>
        string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(StatusFilter)
            ? "Доверенностей нет"
            : "Ничего не найдено";

    public string EmptyMessage
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SearchText) || !string.IsNullOrWhiteSpace(StatusFilter))
                return "Снимите фильтр или измените поиск.";
            return AppSession.Current.HasActor
                ? "Оформите доверенность или ордер — они подставятся в судебные документы."
                : "Сначала выберите в настройках карточку «Я в этой базе».";
        }
    }

    [ObservableProperty] private AuthorityDoc? _selected;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string? _statusFilter;
    [ObservableProperty] private string _statusText = "Загрузка…";
    [ObservableProperty] private string _attentionText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorText;
    /// <summary>
    /// Guid to select on the next ApplyFilter only; ApplyFilter clears it after use.
    /// </summary>
    private string? _preferredGuid;

    public async Task LoadAsync()
    {
        // Aborts any earlier load still running; its awaited calls may throw
        // OperationCanceledException, which that call swallows.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        IsBusy = true;
        ErrorText = null;
        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            var loaded = await _authorities.ListAsync(token);
            // Cancellation can arrive after ListAsync has already returned; without this check a
            // stale result would overwrite _all.
            if (token.IsCancellationRequested) return;
            _all.Clear();
            _all.AddRange(loaded);
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать доверенности";
            // Because ErrorText is already set, ApplyFilter keeps the empty-state panel collapsed
            // and only the error shows.
            _all.Clear();
            ApplyFilter();
        }
        finally
        {
            // A superseded load finishing late must not clear IsBusy while the newer load still
            // runs.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanMutate));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanRevoke));
        }
    }

    /// <summary>
    /// Does not replace the source, so the running load's finally still matches its token and
    /// clears IsBusy.
    /// </summary>
    public void Cancel() => _loadCancellation.Cancel();

    public void SelectByGuid(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid)) return;
        _preferredGuid = guid;
        var didFilter = false;
        // Clearing SearchText fires OnSearchTextChanged, and that ApplyFilter consumes and clears
        // _preferredGuid.
        if (SearchText.Length > 0)
        {
            SearchText = "";
            didFilter = true;
        }
        if (StatusFilter is not null)
        {
            // Set again because the ApplyFilter triggered by clearing the search has already reset
            // it; otherwise clearing the filter would lose the target.
            _preferredGuid = guid;
            StatusFilter = null;
            didFilter = true;
        }
        // With no filter change nothing else triggers ApplyFilter, so it is called here to move
        // the selection.
        if (!didFilter) ApplyFilter();
    }

    public void ShowAttention() => StatusFilter = "attention";

    public async Task SaveAsync(AuthorityDoc document, bool isNew)
    {
        // RequireActor throws before any write when no current person is set; service exceptions
        // propagate to the caller.
        var saved = await _authorities.SaveAsync(
            document, RequireActor(), LocalWorkspace.Current.FilePath, isNew);
        _preferredGuid = saved.Guid;
        await LoadAsync();
    }

    public async Task RevokeAsync(string guid)
    {
        var revoked = await _authorities.RevokeAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
        _preferredGuid = revoked.Guid;
        await LoadAsync();
    }

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        IEnumerable<AuthorityDoc> source = _all;
        if (!string.IsNullOrWhiteSpace(StatusFilter))
        {
            // An unrecognised filter value leaves the source unfiltered.
            source = StatusFilter switch
            {
                "attention" => source.Where(item => item.EvaluatedStatus is "expiring" or "expired"),
                "poa" => source.Where(item => item.IsPoa),
                "order" => source.Where(item => !item.IsPoa),
                "revoked" => source.Where(item => item.IsRevoked),
                _ => source
            };
        }
        if (query.Length > 0)
        {
            source = source.Where(item => item.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        }

        // Sorts by status rank, then expiry date, then number; an item with no ExpiryDate sorts
        // after every dated item of the same rank.
        var sorted = source
            .OrderBy(item => AuthorityRules.Rank(item.EvaluatedStatus))
            .ThenBy(item => item.ExpiryDate ?? DateOnly.MaxValue)
            .ThenBy(item => item.Number, StringComparer.CurrentCulture)
            .ToList();
        // A pending preferred Guid wins over the current selection; if it is not among the
        // filtered items, the first item is selected, or null when Items is empty.
        var keep = _preferredGuid ?? Selected?.Guid;
        Items.Clear();
        foreach (var item in sorted) Items.Add(item);
        Selected = (keep is not null
            ? Items.FirstOrDefault(item => string.Equals(item.Guid, keep, StringComparison.OrdinalIgnoreCase))
            : null) ?? Items.FirstOrDefault();
        _preferredGuid = null;

        // Counted over _all, not Items, so the banner and status text ignore search and filter;
        // for example, three expiring documents give "3 требуют внимания" even when only one is
        // listed.
        var attention = _all.Count(item => item.EvaluatedStatus is "expiring" or "expired");
        AttentionVisibility = attention > 0 ? Visibility.Visible : Visibility.Collapsed;
        AttentionText = attention == 0
            ? ""
            : string.Join(" · ", _all
                .Where(item => item.EvaluatedStatus is "expiring" or "expired")
                .Take(2)
                .Select(item => $"{item.KindLabel} № {item.Number} — {item.PrincipalName}"));
        StatusText = attention == 0 ? $"{Items.Count} документов" : $"{attention} требуют внимания";
        // The empty state is shown only when no items remain and no error is pending.
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(AttentionVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanRevoke));
    }

    /// <summary>
    /// Returns the current person's Guid or throws AuthorityWriteException, so writes always carry
    /// an actor.
    /// </summary>
    private static string RequireActor() =>
        AppSession.Current.CurrentPersonGuid
        ?? throw new AuthorityWriteException("Сначала выберите «Я в этой базе» в настройках.");

    /// <summary>
    /// The Can* flags depend on Selected but are computed, so they are raised here.
    /// </summary>
    partial void OnSelectedChanged(AuthorityDoc? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanRevoke));
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnStatusFilterChanged(string? value) => ApplyFilter();
}
