/*
 * Backs an assignments list screen. LoadAsync refreshes the session actor and reads every
 * assignment from the local service into a private master list. ApplyFilter then rebuilds the
 * bound Items collection from that list by scope, status and search text, sorts it with the rules'
 * comparer and restores a selection. Changes to search, scope or status re-run the filter through
 * the generated change handlers. Accept, reject, complete and revoke go through MutateAsync, which
 * writes, reloads and reselects the saved item.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Assignments;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class AssignmentsViewModel : ObservableObject
{
    private readonly LocalAssignmentService _assignments = LocalAssignmentService.Current;
    /// <summary>
    /// Unfiltered rows from the last load; Items is rebuilt from it on each filter pass, and it is
    /// emptied when a load fails.
    /// </summary>
    private readonly List<AssignmentItem> _all = new();
    /// <summary>
    /// Replaced on every load so a newer load cancels one that is still awaiting.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();
    /// <summary>
    /// Guid to select on the next filter pass; ApplyFilter reads it before the current selection
    /// and then clears it.
    /// </summary>
    private string? _preferredGuid;

    public ObservableCollection<AssignmentItem> Items { get; } = new();

    [ObservableProperty] private AssignmentItem? selected;
    [ObservableProperty] private string searchText = "";
    /// <summary>
    /// ApplyFilter treats "fromMe" and "all" specially; any other code means assigned to the
    /// current person.
    /// </summary>
    [ObservableProperty] private string scopeCode = "toMe";
    [ObservableProperty] private string? statusFilter;
    [ObservableProperty] private string statusText = "Загрузка…";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? errorText;

    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ListVisibility { get; private set; }
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public bool HasSelection => Selected is not null;
    public string EmptyTitle =>
        string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(StatusFilter)
            ? "Поручений нет"
            : "Ничего не найдено";
    public string EmptyMessage =>
        string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(StatusFilter)
            ? ScopeCode == "toMe" ? "Вам пока ничего не поручали." : "Поручите дело, задачу или стадию коллеге из её карточки."
            : "Снимите фильтр или измените поиск.";

    public async Task LoadAsync()
    {
        // A superseded load then ends in a swallowed OperationCanceledException or returns at the
        // token check below.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        // The finally block clears IsBusy only if this load's source is still current, so an older
        // load finishing late does not end a newer load's busy state.
        IsBusy = true; ErrorText = null;
        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            var rows = await _assignments.ListAsync(token);
            // Stops a load cancelled after ListAsync returned from overwriting the newer load's
            // rows.
            if (token.IsCancellationRequested) return;
            _all.Clear(); _all.AddRange(rows); ApplyFilter();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать поручения";
            _all.Clear();
            ApplyFilter();
        }
        finally { if (_loadCancellation.Token == token) IsBusy = false; OnPropertyChanged(nameof(ErrorVisibility)); }
    }

    /// <summary>
    /// Cancels without replacing the source; the next LoadAsync disposes and replaces it.
    /// </summary>
    public void Cancel() => _loadCancellation.Cancel();

    public void SelectByGuid(string guid)
    {
        // Clears search, widens scope to "all" and drops the status filter so the requested item
        // can appear in the list.
        if (string.IsNullOrWhiteSpace(guid)) return;
        _preferredGuid = guid;
        bool contextChanged = false;
        if (SearchText.Length > 0)
        {
            SearchText = "";
            contextChanged = true;
        }
        if (!string.Equals(ScopeCode, "all", StringComparison.OrdinalIgnoreCase))
        {
            ScopeCode = "all";
            contextChanged = true;
        }
        if (StatusFilter is not null)
        {
            StatusFilter = null;
            contextChanged = true;
        }
        // Each changed property above already runs ApplyFilter through its change handler, and the
        // first of those passes takes the preferred guid. The guid is set again and the filter runs
        // once more here, so the selection is made with the final search, scope and status.
        if (contextChanged)
            _preferredGuid = guid;
        ApplyFilter();
    }

    /// <summary>
    /// RequireActor runs inside MutateAsync's try, so a missing person throws to the caller after
    /// IsBusy is reset.
    /// </summary>
    public async Task AcceptAsync(AssignmentItem item) => await MutateAsync(() => _assignments.AcceptAsync(item.Guid, RequireActor(), item.Status, databasePath: LocalWorkspace.Current.FilePath));
    public async Task RejectAsync(AssignmentItem item, string? reason) => await MutateAsync(() => _assignments.RejectAsync(item.Guid, RequireActor(), item.Status, reason, databasePath: LocalWorkspace.Current.FilePath));
    public async Task CompleteAsync(AssignmentItem item, string? note) => await MutateAsync(() => _assignments.CompleteAsync(item.Guid, RequireActor(), item.Status, note, databasePath: LocalWorkspace.Current.FilePath));
    public async Task RevokeAsync(AssignmentItem item, string? reason) => await MutateAsync(() => _assignments.RevokeAsync(item.Guid, RequireActor(), item.Status, reason, databasePath: LocalWorkspace.Current.FilePath));

    private async Task MutateAsync(Func<Task<AssignmentItem>> action)
    {
        // A command issued while a load or another write is running is ignored rather than queued.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var saved = await action();
            await LoadAsync();
            // Overrides the selection ApplyFilter made during the reload; becomes null if the
            // saved item is filtered out of the current view.
            Selected = Items.FirstOrDefault(item => string.Equals(item.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
        }
        finally { IsBusy = false; }
    }

    private static string RequireActor() => AppSession.Current.CurrentPersonGuid
        ?? throw new AssignmentWriteException("Сначала выберите «Я в этой базе» в настройках.");

    private void ApplyFilter()
    {
        var me = AppSession.Current.CurrentPersonGuid;
        var query = SearchText.Trim();
        var today = DateOnly.FromDateTime(DateTime.Today);
        IEnumerable<AssignmentItem> rows = _all;
        // With no current person and a scope such as "toMe", the guarded arm fails and the list is
        // empty.
        rows = ScopeCode switch
        {
            "fromMe" => rows.Where(item => AssignmentRules.SamePerson(item.AssignedByGuid, me)),
            "all" => rows,
            _ when !string.IsNullOrWhiteSpace(me) => rows.Where(item => AssignmentRules.SamePerson(item.AssignedToGuid, me)),
            _ => Array.Empty<AssignmentItem>()
        };
        if (!string.IsNullOrWhiteSpace(StatusFilter)) rows = rows.Where(item => string.Equals(item.Status, StatusFilter, StringComparison.OrdinalIgnoreCase));
        if (query.Length > 0) rows = rows.Where(item => Matches(item, query));
        // Today is taken once per pass and passed to the comparer, so every comparison in a pass
        // uses the same date.
        var ordered = rows.OrderBy(item => item, Comparer<AssignmentItem>.Create((a, b) => AssignmentRules.CompareList(a, b, today))).ToList();
        // Preferred guid wins over the current selection; if that guid is not in the filtered
        // list, the first item is selected instead.
        var selectedId = _preferredGuid ?? Selected?.Guid;
        _preferredGuid = null;
        Items.Clear();
        foreach (var item in ordered) Items.Add(item);
        Selected = selectedId is null
            ? Items.FirstOrDefault()
            : Items.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase)) ?? Items.FirstOrDefault();
        // Pending counts the filtered Items, while the total is the whole list: 3 pending and 10
        // shown of 25 gives "3 ждут ответа · 10 из 25".
        var pending = Items.Count(item => item.Status == "pending");
        StatusText = _all.Count == 0
            ? "Поручений пока нет"
            : pending > 0 ? $"{pending} ждут ответа · {Items.Count} из {_all.Count}"
            : $"{Items.Count} из {_all.Count}";
        // Without an actor, every scope except "all" replaces the counts with a hint.
        if (!AppSession.Current.HasActor && ScopeCode != "all")
            StatusText = "Выберите «Я в этой базе» в настройках, чтобы видеть «Мне» и «От меня».";
        // The empty state stays hidden while an error is shown.
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // These are plain properties, so their changes are raised by hand.
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ErrorVisibility));
    }

    private static bool Matches(AssignmentItem item, string query)
        => Contains(item.TargetLine, query) || Contains(item.Message, query) || Contains(item.AssignedToName, query)
            || Contains(item.AssignedByName, query) || Contains(item.ExpectedResult, query);
    /// <summary>
    /// Null or whitespace fields never match; the test is a culture-aware, case-insensitive
    /// substring check.
    /// </summary>
    private static bool Contains(string? value, string query) => !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    partial void OnSelectedChanged(AssignmentItem? value) => OnPropertyChanged(nameof(HasSelection));
    /// <summary>
    /// Setting several filter properties in a row runs ApplyFilter once for each.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnScopeCodeChanged(string value) => ApplyFilter();
    partial void OnStatusFilterChanged(string? value) => ApplyFilter();
}
