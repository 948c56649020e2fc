/*
 * Backs a task list screen. LoadAsync reads every task from the local task service into a private
 * master list. ApplyFilter then rebuilds the bound Items collection from that list by applying the
 * filter panel criteria, the bucket status, the overdue flag and the text search in turn. Changing
 * the search text, bucket, overdue flag or panel criteria re-runs ApplyFilter through the
 * generated change hooks. ApplyFilter restores the selection by Guid and raises change
 * notifications for the computed visibility and empty-state properties. Create, save, delete and
 * mark-done call the service and then reload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Queries;
using EvvaTro.Core.Tasks;
using System.Collections.ObjectModel;

namespace EvvaTro.App.ViewModels;

public sealed partial class TasksViewModel : ObservableObject {
  private readonly LocalTaskService _tasks = LocalTaskService.Current;
  private readonly List<TaskItem> _all = [];
  /// <summary>
  /// Each LoadAsync replaces this source, so an older load that is still awaiting sees its token
  /// cancelled.
  /// </summary>
  private CancellationTokenSource _loadCancellation = new();
  /// <summary>
  /// Guid to select on the next ApplyFilter. It takes priority over the current selection, and that
  /// call clears it.
  /// </summary>
  private string? _preferredGuid;

  [ObservableProperty] private string searchText = "";
  [ObservableProperty] private TaskItem? selected;
  [ObservableProperty] private string? bucketCode;
  [ObservableProperty] private bool overdueOnly;
  [ObservableProperty] private string statusText = "Загрузка…";
  [ObservableProperty] private bool isBusy;
  [ObservableProperty] private string? errorText;

  public ObservableCollection<TaskItem> Items { get; } = [];
  public FilterPanelViewModel Filter { get; } = new("tasks", TaskFilterCatalog.Fields);
  public Microsoft.UI.Xaml.Visibility EmptyVisibility { get; private set; } = Microsoft.UI.Xaml.Visibility.Collapsed;
  public Microsoft.UI.Xaml.Visibility ListVisibility { get; private set; }
  public Microsoft.UI.Xaml.Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
  public bool HasSelection => Selected is not null;
  /// <summary>
  /// Any search text, active panel criterion, bucket or overdue flag counts as filtering, so the
  /// title separates "no tasks at all" from "nothing matches".
  /// </summary>
  public string EmptyTitle => SearchText.Trim().Length <= 0 && Filter.ActiveCount <= 0 && string.IsNullOrWhiteSpace(BucketCode) && !OverdueOnly ? "Задач пока нет" : "Ничего не найдено";
  public string EmptyText => OverdueOnly ? "Просроченных задач нет." :
    SearchText.Trim().Length <= 0 && Filter.ActiveCount <= 0 ? "Создайте задачу и при необходимости привяжите дело и исполнителя. Запись сохранится в локальной базе." :
    "Снимите условия отбора или измените строку поиска.";
  public TasksViewModel() => Filter.CriteriaChanged += (_, _) => ApplyFilter();

  public async Task LoadAsync() {
    // The previous source is cancelled before it is disposed, so an earlier load returns at its
    // token check instead of overwriting _all with stale data.
    _loadCancellation.Cancel();
    _loadCancellation.Dispose();
    _loadCancellation = new CancellationTokenSource();
    CancellationToken token = _loadCancellation.Token;
    IsBusy = true;
    ErrorText = null;
    try {
      IReadOnlyList<TaskItem> loaded = await _tasks.ListAsync(token);
      if (token.IsCancellationRequested) return;
      _all.Clear();
      _all.AddRange(loaded);
      // If cancellation hits while presets load, the OperationCanceledException is swallowed and
      // the list is not rebuilt.
      await Filter.LoadPresetsAsync(token);
      ApplyFilter();
      StatusText = _all.Count == 0 ? "Задач пока нет" : $"{_all.Count} задач";
    } catch (OperationCanceledException) {
    } catch (Exception ex) {
      ErrorText = ex.Message;
      StatusText = "Не удалось прочитать задачи";
      _all.Clear();
      ApplyFilter();
    } finally {
      // Only the newest load clears IsBusy; a superseded load finds a different source here and
      // leaves the flag to the newer one.
      if (_loadCancellation.Token == token) { IsBusy = false; }
      // ErrorVisibility is computed from ErrorText and gets no notification of its own, so it is
      // raised here.
      OnPropertyChanged(nameof(ErrorVisibility));
    }
  }

  public void Cancel() => _loadCancellation.Cancel();
  public void SelectByGuid(string guid) {
    if (string.IsNullOrWhiteSpace(guid)) return;
    _preferredGuid = guid;
    bool filterChanged = false;
    if (SearchText.Length > 0) { SearchText = ""; filterChanged = true; }
    // Each reset fires ApplyFilter, which clears _preferredGuid, so the Guid is stored again
    // before every further reset. Panel criteria are not cleared, so the task can stay hidden, and
    // the selection then falls back to the first item.
    if (BucketCode is not null) { _preferredGuid = guid; BucketCode = null; filterChanged = true; }
    if (OverdueOnly) { _preferredGuid = guid; OverdueOnly = false; filterChanged = true; }
    // When nothing was reset, no hook fired, so the filter is applied directly to pick up the
    // Guid.
    if (!filterChanged) ApplyFilter();
  }
  public void ApplyOverdueFilter() {
    if (SearchText.Length > 0) SearchText = "";
    if (BucketCode is not null) BucketCode = null;
    // If OverdueOnly is already true, the generated setter raises no change and no extra
    // ApplyFilter runs.
    OverdueOnly = true;
  }

  public async Task<TaskItem> CreateAsync(TaskItem item) {
    TaskItem saved = await _tasks.CreateAsync(item, Services.AppSession.Current.AuditAuthor);
    await LoadAsync();
    // Overrides the selection that ApplyFilter chose during the reload; this is null if the
    // current filters hide the new task.
    Selected = Items.FirstOrDefault(entry => string.Equals(entry.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
    return saved;
  }

  public async Task SaveAsync(TaskItem item) {
    TaskItem saved = await _tasks.SaveAsync(item, Services.AppSession.Current.AuditAuthor);
    await LoadAsync();
    Selected = Items.FirstOrDefault(entry => string.Equals(entry.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
  }

  public async Task DeleteAsync(TaskItem item) {
    await _tasks.DeleteAsync(item.Guid, Services.AppSession.Current.AuditAuthor);
    await LoadAsync();
  }

  public async Task MarkDoneAsync(TaskItem item) {
    // Changes the caller's instance in place before saving it.
    item.GtdStatus = GtdStatus.Done;
    await SaveAsync(item);
  }

  private void ApplyFilter() {
    string query = SearchText.Trim();
    IEnumerable<TaskItem> filtered = Criterion.Apply(_all, Filter.Snapshot, TaskFilterCatalog.Atoms);
    if (!string.IsNullOrWhiteSpace(BucketCode)) {
      GtdStatus bucket = GtdStatusOption.FromDb(BucketCode);
      filtered = filtered.Where(item => item.GtdStatus == bucket);
    }
    if (OverdueOnly) filtered = filtered.Where(item => item.IsOverdue);
    if (query.Length > 0) filtered = filtered.Where(item => Matches(item, query));

    // For example, if the remembered Guid is absent from the filtered list, the first item is
    // selected, or null if the list is empty.
    string? selectedId = _preferredGuid ?? Selected?.Guid;
    _preferredGuid = null;
    Items.Clear();
    foreach (TaskItem item in filtered) Items.Add(item);
    Selected = selectedId is null
      ? Items.FirstOrDefault()
      : Items.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase))
        ?? Items.FirstOrDefault();
    EmptyVisibility = Items.Count == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    ListVisibility = Items.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    OnPropertyChanged(nameof(EmptyVisibility));
    OnPropertyChanged(nameof(ListVisibility));
    OnPropertyChanged(nameof(HasSelection));
    OnPropertyChanged(nameof(EmptyTitle));
    OnPropertyChanged(nameof(EmptyText));
  }

  private static bool Matches(TaskItem item, string query) =>
    Contains(item.Caption, query) || Contains(item.Message, query) || Contains(item.CaseTitle, query)
    || Contains(item.ExecutorName, query) || Contains(item.BucketLabel, query);

  /// <summary>
  /// Empty or whitespace fields never match, and the comparison ignores case under the current
  /// culture.
  /// </summary>
  private static bool Contains(string value, string query) => !string.IsNullOrWhiteSpace(value)
                                                              && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);
  partial void OnSelectedChanged(TaskItem? value) => OnPropertyChanged(nameof(HasSelection));
  partial void OnSearchTextChanged(string value) => ApplyFilter();
  partial void OnBucketCodeChanged(string? value) => ApplyFilter();
  partial void OnOverdueOnlyChanged(bool value) => ApplyFilter();
}
