/*
 * Document list view model: LoadAsync copies every item from LocalDocumentService into _all, and
 * ApplyFilter rebuilds the bound Items collection from _all using the direction, status and search
 * filters, picks a selection and raises notifications for the computed visibility and permission
 * properties. Changing any filter property re-runs ApplyFilter through the generated partial
 * hooks. Each write method passes the current person guid to the service, stores the touched
 * document's guid in _preferredGuid and reloads, so the next ApplyFilter selects that document.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Documents;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;
using System.Collections.ObjectModel;
using System.Linq;

namespace EvvaTro.App.ViewModels;

public sealed partial class DocumentsViewModel : ObservableObject
{
    private readonly LocalDocumentService _documents = LocalDocumentService.Current;
    private readonly List<DocumentItem> _all = new();
    /// <summary>
    /// Guid that the next ApplyFilter pass selects ahead of the current selection; that pass always
    /// clears it.
    /// </summary>
    private string? _preferredGuid;
    /// <summary>
    /// Replaced on every LoadAsync, so an older load still holding its token sees it cancelled.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<DocumentItem> Items { get; } = new();

    [ObservableProperty]
    private DocumentItem? selected;

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private string? directionFilter;

    [ObservableProperty]
    private string? statusFilter;

    [ObservableProperty]
    private string statusText = "Загрузка…";

    [ObservableProperty]
    private string brokenText = "";

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorText;

    /// <summary>
    /// These visibilities have plain setters and do not notify on their own; ApplyFilter raises
    /// their change events by hand.
    /// </summary>
    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ListVisibility { get; private set; }
    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility BrokenVisibility { get; private set; } = Visibility.Collapsed;
    /// <summary>
    /// Depends on session state and IsBusy, so LoadAsync raises its change event explicitly in the
    /// finally block.
    /// </summary>
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;
    public bool CanEdit => CanMutate && Selected is { CanEdit: true };
    public bool CanDelete => CanMutate && Selected is not null;
    public string EmptyTitle =>
        string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(DirectionFilter) && string.IsNullOrWhiteSpace(StatusFilter)
            ? "Документов нет"
            : "Ничего не найдено";
    public string EmptyMessage =>
        string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(DirectionFilter) && string.IsNullOrWhiteSpace(StatusFilter)
            ? AppSession.Current.HasActor
                ? "Создайте карточку. Сам файл в базу не пишется — на Mac версия тоже только метаданные."
                : "Сначала выберите в настройках карточку «Я в этой базе»."
            : "Снимите фильтр или измените поиск.";

    /// <summary>
    /// CanEdit and CanDelete both read Selected, so bindings must be told they changed with it.
    /// </summary>
    partial void OnSelectedChanged(DocumentItem? value)
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanDelete));
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnDirectionFilterChanged(string? value) => ApplyFilter();

    partial void OnStatusFilterChanged(string? value) => ApplyFilter();

    /// <summary>
    /// Cancels any running load before starting, so the newest call wins and earlier ones stop at
    /// their next token check.
    /// </summary>
    public async Task LoadAsync()
    {
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;
        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            var list = await _documents.ListAsync(token);
            // A load superseded while the list was being read returns here without touching _all
            // or the view.
            if (token.IsCancellationRequested)
                return;
            _all.Clear();
            _all.AddRange(list.Items);
            BrokenText = list.BrokenCount == 0
                ? ""
                : $"{list.BrokenCount} карточек не прочитались — остальные на месте.";
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
        }
        catch (System.Exception ex)
        {
            // ErrorText is set before ApplyFilter, so the empty state stays hidden and only the
            // error shows over an empty list.
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать документы";
            _all.Clear();
            BrokenText = "";
            ApplyFilter();
        }
        finally
        {
            // Only the load still owning the current token clears IsBusy; otherwise a superseded
            // load would clear it while a newer load is still running.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanMutate));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanDelete));
        }
    }

    /// <summary>
    /// A cancelled load ends in the swallowed OperationCanceledException, leaving the previous
    /// items in place.
    /// </summary>
    public void Cancel() => _loadCancellation.Cancel();

    /// <summary>
    /// Clears every filter so the target cannot be hidden by one. Each cleared filter fires
    /// ApplyFilter through its hook, and that pass consumes _preferredGuid.
    /// </summary>
    public void SelectByGuid(string? guid)
    {
        if (string.IsNullOrWhiteSpace(guid))
            return;
        _preferredGuid = guid;
        var hadFilter = false;
        if (SearchText.Length > 0)
        {
            SearchText = "";
            hadFilter = true;
        }
        if (DirectionFilter is not null)
        {
            // Set again because an earlier cleared filter may already have used it in a pass where
            // the target was still filtered out.
            _preferredGuid = guid;
            DirectionFilter = null;
            hadFilter = true;
        }
        if (StatusFilter is not null)
        {
            _preferredGuid = guid;
            StatusFilter = null;
            hadFilter = true;
        }
        // No setter fired a hook, so one pass is run here to apply the preference.
        if (!hadFilter)
            ApplyFilter();
    }

    /// <summary>
    /// Errors from RequireActor or the service reach the caller, and no reload happens in that
    /// case.
    /// </summary>
    public async Task SaveAsync(DocumentItem document, bool isNew)
    {
        var saved = await _documents.SaveAsync(
            document,
            RequireActor(),
            LocalWorkspace.Current.FilePath,
            isNew);
        _preferredGuid = saved.Guid;
        await LoadAsync();
    }

    public async Task AddVersionAsync(string guid, DocumentVersion version)
    {
        var saved = await _documents.AddVersionAsync(
            guid,
            version,
            RequireActor(),
            LocalWorkspace.Current.FilePath);
        _preferredGuid = saved.Guid;
        await LoadAsync();
    }

    public async Task DeleteAsync(string guid)
    {
        await _documents.DeleteAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
        // No preference, so ApplyFilter looks for the old selection and falls back to the first
        // item once the deleted one is gone.
        _preferredGuid = null;
        await LoadAsync();
    }

    public Task<IReadOnlyList<DocumentTemplate>> ListTemplatesAsync()
        => _documents.ListTemplatesAsync();

    public async Task<DocumentItem> GenerateFromTemplateAsync(
        string templateGuid,
        string caseGuid,
        string caseTitle)
    {
        var created = await _documents.GenerateFromTemplateAsync(
            templateGuid,
            caseGuid,
            caseTitle,
            RequireActor(),
            LocalWorkspace.Current.FilePath);
        _preferredGuid = created.Guid;
        await LoadAsync();
        return created;
    }

    /// <summary>
    /// A null or non-numeric filter makes TryParse fail, and that filter is skipped; e.g.
    /// DirectionFilter "2" keeps only items whose Direction is 2.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        IEnumerable<DocumentItem> filtered = _all;
        if (int.TryParse(DirectionFilter, out var direction))
            filtered = filtered.Where(item => item.Direction == direction);
        if (int.TryParse(StatusFilter, out var status))
            filtered = filtered.Where(item => item.PrepStatus == status);
        if (query.Length > 0)
            filtered = filtered.Where(item =>
                item.SearchText.Contains(query, System.StringComparison.CurrentCultureIgnoreCase));
        // Newest first; items with the same CreatedAt are ordered by title.
        var ordered = filtered
            .OrderByDescending(item => item.CreatedAt)
            .ThenBy(item => item.Title, System.StringComparer.CurrentCulture)
            .ToList();
        // A pending preference beats the current selection, which matters after a reload replaces
        // the items.
        var keep = _preferredGuid ?? Selected?.Guid;

        Items.Clear();
        foreach (var item in ordered)
            Items.Add(item);
        // If the kept guid is not in the filtered list, the first item is selected; with an empty
        // list, Selected becomes null.
        Selected = keep is null
            ? Items.FirstOrDefault()
            : Items.FirstOrDefault(item => string.Equals(item.Guid, keep, System.StringComparison.OrdinalIgnoreCase))
              ?? Items.FirstOrDefault();
        _preferredGuid = null;
        // Counts only the items left after filtering, not everything in _all.
        StatusText = $"{Items.Count} документов";
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BrokenVisibility = string.IsNullOrWhiteSpace(BrokenText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(BrokenVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanDelete));
    }

    /// <summary>
    /// Every write goes through this and throws DocumentWriteException when no person is chosen in
    /// the session.
    /// </summary>
    private static string RequireActor()
        => AppSession.Current.CurrentPersonGuid
           ?? throw new DocumentWriteException("Сначала выберите «Я в этой базе» в настройках.");
}
