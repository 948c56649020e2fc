/*
 * Keeps the agreements screen's state in step with the local finance store. LoadAsync reads every
 * agreement into _all, and ApplyFilter copies the ones matching the status filter and search text
 * into Items, restores the selection and refreshes status and visibility properties. Each write
 * method (save, create or save a charge, delete) refuses to run while IsBusy is set. It writes
 * with the current person's guid and the workspace file path, notes which agreement to select and
 * then reloads. Changing the search text or status filter re-runs ApplyFilter through the
 * generated change hooks.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Finance;
using Microsoft.UI.Xaml;
using EvvaTro.App.Services;
using EvvaTro.Core.Workspace;

namespace EvvaTro.App.ViewModels;

public sealed partial class AgreementsViewModel : ObservableObject
{
    private readonly LocalFinanceService _finance = LocalFinanceService.Current;

    /// <summary>
    /// Full unfiltered result of the last load; Items is only the filtered view, so
    /// AgreementsWithPrice and AllForParentPicker ignore the search and status filters.
    /// </summary>
    private readonly List<Agreement> _all = [];
    /// <summary>
    /// Replaced at the start of every load, so an older load sees its own token cancelled.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<Agreement> Items { get; } = [];

    [ObservableProperty]
    public partial Agreement? Selected { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial string? StatusFilter { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Загрузка…";

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    /// <summary>
    /// This and ListVisibility are assigned only in ApplyFilter, which raises their change
    /// notifications by hand.
    /// </summary>
    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;

    public Visibility ListVisibility { get; private set; }

    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    public bool HasSelection => Selected is not null;

    /// <summary>
    /// A computed property with no automatic notification, so every place that changes IsBusy
    /// raises CanMutate itself.
    /// </summary>
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;

    public string EmptyTitle =>
        string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(StatusFilter)
            ? "Соглашений нет"
            : "Ничего не найдено";

    public string EmptyMessage
    {
        get
        {
            // The filter check comes first, so an empty filtered list shows the filter hint even
            // when no actor is chosen.
            if (!string.IsNullOrWhiteSpace(SearchText) || !string.IsNullOrWhiteSpace(StatusFilter))
                return "Снимите фильтр или измените поиск.";
            if (!AppSession.Current.HasActor)
                return "Сначала выберите в настройках карточку «Я в этой базе», затем создайте соглашение.";
            return "Создайте соглашение — стороны и финансовые поручения хранятся в этой базе.";
        }
    }

    public async Task LoadAsync()
    {
        // Cancels any earlier load and keeps this load's token locally; the finally block compares
        // it against the field to tell whether this load is still the newest.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;
        try
        {
            // Refreshing the actor first lets ApplyFilter's HasActor checks reflect the current
            // session.
            await AppSession.Current.RefreshActorAsync(token);
            var loaded = await _finance.ListAsync(token);
            // A load cancelled while ListAsync ran drops its results instead of overwriting a
            // newer load's list.
            if (token.IsCancellationRequested)
                return;
            _all.Clear();
            _all.AddRange(loaded);
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
            // The finally block still runs here and on the early return above; it resets IsBusy
            // unless a newer load has replaced this one.
            return;
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать соглашения";
            // Empties the list through ApplyFilter; because ErrorText is already set, the
            // empty-state panel stays collapsed and only the error shows.
            _all.Clear();
            ApplyFilter();
        }
        finally
        {
            // Only the newest load clears IsBusy; a superseded load leaves that to the one that
            // replaced it.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanMutate));
        }
    }

    /// <summary>
    /// Cancels the current token; LoadAsync then stops at its cancellation check or when an awaited
    /// call throws OperationCanceledException.
    /// </summary>
    public void Cancel() => _loadCancellation.Cancel();

    /// <summary>
    /// One-shot selection hint: the next ApplyFilter reads it and clears it.
    /// </summary>
    private string? _preferredGuid;

    public void SelectByGuid(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid))
            return;
        _preferredGuid = guid;
        // Clearing SearchText fires OnSearchTextChanged, which already runs ApplyFilter, so
        // returning avoids filtering twice. The status filter is kept, so an agreement hidden by
        // it falls back to the first item.
        if (SearchText.Length > 0)
        {
            SearchText = "";
            return;
        }
        ApplyFilter();
    }

    public async Task SaveAsync(Agreement agreement, bool isNew)
    {
        // A call made while a load or another write is running returns without doing anything.
        if (IsBusy)
            return;
        IsBusy = true;
        OnPropertyChanged(nameof(CanMutate));
        try
        {
            // RequireActor is evaluated before the service call; with no actor it throws, the
            // finally block resets IsBusy, and the exception propagates without a reload.
            var saved = await _finance.SaveAsync(
                agreement,
                RequireActor(),
                LocalWorkspace.Current.FilePath,
                isNew);
            // Lets the reload select the saved agreement, including a newly created one.
            _preferredGuid = saved.Guid;
        }
        finally
        {
            // Reset before LoadAsync, which sets IsBusy again for its own run.
            IsBusy = false;
            OnPropertyChanged(nameof(CanMutate));
        }

        await LoadAsync();
    }

    /// <summary>Соглашения, у которых есть хотя бы одна составляющая вознаграждения.</summary>
    public IReadOnlyList<Agreement> AgreementsWithPrice() =>
        _all.Where(static item => item.Engagements.SelectMany(static engagement => engagement.FeeComponents).Any()).ToList();

    public async Task CreateChargeAsync(ChargeCreateRequest request)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        OnPropertyChanged(nameof(CanMutate));
        try
        {
            var saved = await _finance.CreateChargeAsync(
                request,
                RequireActor(),
                LocalWorkspace.Current.FilePath);
            // After the reload, the agreement that owns the charge is selected.
            _preferredGuid = saved.AgreementGuid;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanMutate));
        }

        await LoadAsync();
    }

    public async Task SaveChargeAsync(Charge charge)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        OnPropertyChanged(nameof(CanMutate));
        try
        {
            var saved = await _finance.SaveChargeAsync(
                charge,
                RequireActor(),
                LocalWorkspace.Current.FilePath);
            _preferredGuid = saved.AgreementGuid;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanMutate));
        }

        await LoadAsync();
    }

    public async Task DeleteAsync(Agreement agreement)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        OnPropertyChanged(nameof(CanMutate));
        try
        {
            // No preferred guid is set, so after the reload the old selection's guid is not found
            // and the first item is selected.
            await _finance.DeleteAsync(agreement.Guid, RequireActor(), LocalWorkspace.Current.FilePath);
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanMutate));
        }

        await LoadAsync();
    }

    /// <summary>
    /// Unfiltered list minus the agreement matching exceptGuid, as decided by
    /// AgreementRules.SameGuid.
    /// </summary>
    public IReadOnlyList<Agreement> AllForParentPicker(string? exceptGuid) =>
        _all.Where(item => !AgreementRules.SameGuid(item.Guid, exceptGuid)).ToList();

    /// <summary>
    /// Shared guard for all write methods: it throws FinanceWriteException when no current person
    /// guid is set.
    /// </summary>
    private static string RequireActor() =>
        AppSession.Current.CurrentPersonGuid
        ?? throw new FinanceWriteException("Сначала выберите «Я в этой базе» в настройках.");

    private void ApplyFilter()
    {
        // Surrounding spaces are dropped, so "  12 " searches for "12".
        var query = SearchText.Trim();
        IEnumerable<Agreement> filtered = _all;
        // Status must match exactly, ignoring case, whereas search text is a culture-aware,
        // case-insensitive substring match.
        if (!string.IsNullOrWhiteSpace(StatusFilter))
            filtered = filtered.Where(item => string.Equals(item.Status, StatusFilter, StringComparison.OrdinalIgnoreCase));

        if (query.Length > 0)
            filtered = filtered.Where(item => Matches(item, query));

        // A pending preferred guid outranks the current selection. If neither is found in Items,
        // the first item is chosen; with Items empty, Selected becomes null.
        var selectedId = _preferredGuid ?? Selected?.Guid;
        _preferredGuid = null;
        Items.Clear();
        foreach (var item in filtered)
            Items.Add(item);

        Selected = selectedId is null
            ? Items.FirstOrDefault()
            : Items.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase))
              ?? Items.FirstOrDefault();

        // For example, 3 visible of 10 loaded gives "3 из 10"; a missing actor overrides this with
        // the settings hint.
        StatusText = _all.Count == 0
            ? "Соглашений пока нет"
            : $"{Items.Count} из {_all.Count}";
        if (!AppSession.Current.HasActor)
            StatusText = "Выберите «Я в этой базе» в настройках, чтобы создавать и править соглашения.";

        // The empty state is shown only when there is no error, so the two panels never overlap.
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(CanMutate));
    }

    private static bool Matches(Agreement item, string query)
    {
        // Any one field containing the query is enough; null or blank fields never match.
        return Contains(item.Number, query)
               || Contains(item.Title, query)
               || Contains(item.ClientName, query)
               || Contains(item.ProviderName, query)
               || Contains(item.Description, query)
               || Contains(item.MattersLine, query)
               || Contains(item.StatusLabel, query);
    }

    private static bool Contains(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// The generated setter calls this, keeping HasSelection in step with Selected.
    /// </summary>
    partial void OnSelectedChanged(Agreement? value) => OnPropertyChanged(nameof(HasSelection));

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnStatusFilterChanged(string? value) => ApplyFilter();
}
