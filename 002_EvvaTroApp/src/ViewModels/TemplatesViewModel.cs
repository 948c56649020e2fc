/*
 * Backs a templates list screen: it loads every template from the local document service after
 * refreshing the session's actor, keeps the full set in memory and projects a filtered, grouped
 * and sorted copy into Items. ApplyFilter rebuilds that projection on each load and on each change
 * to the search text or category filter, keeping the selection through a one-shot preferred GUID
 * or else the current selection. Save, delete and generate need the current person GUID, write to
 * the current workspace file and then reload. Derived visibility and capability properties have no
 * change notification of their own, so they are raised by hand after each state change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using EvvaTro.App.Services;
using EvvaTro.Core.Documents;
using EvvaTro.Core.Workspace;

namespace EvvaTro.App.ViewModels;

public sealed partial class TemplatesViewModel : ObservableObject
{
    private readonly LocalDocumentService _documents = LocalDocumentService.Current;
    /// <summary>
    /// Unfiltered result of the last successful load; Items only ever holds a filtered, ordered
    /// copy of it.
    /// </summary>
    private readonly List<DocumentTemplate> _all = [];
    /// <summary>
    /// Replaced on each load; the finally block compares tokens to tell whether its load is still
    /// the newest.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();
    public ObservableCollection<DocumentTemplate> Items { get; } = [];

    [ObservableProperty]
    public partial DocumentTemplate? Selected { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial string? CategoryFilter { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Загрузка…";

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    /// <summary>
    /// Like EmptyVisibility, this is assigned only in ApplyFilter and raised by hand there.
    /// </summary>
    public Visibility ListVisibility { get; private set; }
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;
    public bool HasSelection => Selected is not null;
    /// <summary>
    /// Built-in templates cannot be edited or deleted; with no selection the pattern fails and this
    /// is false.
    /// </summary>
    public bool CanEdit => CanMutate && Selected is { IsBuiltin: false };
    public bool CanDelete => CanEdit;
    public bool CanGenerate => CanMutate && Selected is not null;
    public string EmptyTitle => string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(CategoryFilter)
        ? "Шаблонов нет"
        : "Ничего не найдено";
    public string EmptyMessage => string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(CategoryFilter)
        ? (AppSession.Current.HasActor
            ? "Добавьте свой шаблон или соберите документ из типового, если он уже есть в базе. Файл на диск не пишется — как на Mac."
            : "Сначала выберите в настройках карточку «Я в этой базе».")
        : "Снимите фильтр или измените поиск.";

    public async Task LoadAsync()
    {
        // Cancelling the previous load first means only the newest call may replace _all.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        IsBusy = true;
        ErrorText = null;
        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            var templates = await _documents.ListTemplatesAsync(token);
            // The service may return normally after cancellation, so a superseded load is dropped
            // here instead of overwriting newer results.
            if (token.IsCancellationRequested) return;
            _all.Clear();
            _all.AddRange(templates);
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
            // A cancelled load is superseded, not failed: ErrorText and StatusText stay as they
            // are. The finally block leaves IsBusy to the newer load.
            return;
        }
        catch (Exception ex)
        {
            // ErrorText is set before ApplyFilter so the empty state stays hidden behind the
            // error.
            ErrorText = ex.Message;
            _all.Clear();
            ApplyFilter();
            // Assigned after ApplyFilter, which would otherwise leave the count text "0 шаблонов".
            StatusText = "Не удалось прочитать шаблоны";
        }
        finally
        {
            // This also runs on the cancelled path; a superseded load leaves IsBusy to the newer
            // one.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanMutate));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanGenerate));
        }
    }

    public void Cancel() => _loadCancellation.Cancel();

    public void SelectByGuid(string? guid)
    {
        if (string.IsNullOrWhiteSpace(guid)) return;
        // Clearing a filter fires ApplyFilter through its change hook, and that pass uses up
        // _preferredGuid.
        _preferredGuid = guid;
        var changed = false;
        if (SearchText.Length > 0)
        {
            SearchText = "";
            changed = true;
        }
        if (CategoryFilter is not null)
        {
            // Set again because clearing SearchText already ran one ApplyFilter that reset the
            // preference. Example: with search "акт" and a category set, the first pass may not
            // contain the GUID and picks the first item; this second pass runs with no filters and
            // finds it.
            _preferredGuid = guid;
            CategoryFilter = null;
            changed = true;
        }
        // With no filter to clear, no hook runs, so the filter is reapplied here to make the
        // selection happen.
        if (!changed) ApplyFilter();
    }

    public async Task SaveAsync(DocumentTemplate template)
    {
        // RequireActor is evaluated before the service call, so with no actor nothing is written;
        // exceptions reach the caller.
        var saved = await _documents.SaveTemplateAsync(
            template,
            RequireActor(),
            LocalWorkspace.Current.FilePath);
        // Makes the reload select the template just saved.
        _preferredGuid = saved.Guid;
        await LoadAsync();
    }

    public async Task DeleteAsync(string guid)
    {
        await _documents.DeleteTemplateAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
        // The deleted GUID no longer matches, so the reload falls back to the first item.
        _preferredGuid = null;
        await LoadAsync();
    }

    public async Task<DocumentItem> GenerateAsync(string templateGuid, string? caseGuid, string? caseTitle)
    {
        var created = await _documents.GenerateFromTemplateAsync(
            templateGuid, caseGuid, caseTitle,
            RequireActor(), LocalWorkspace.Current.FilePath);
        await LoadAsync();
        return created;
    }

    /// <summary>
    /// Sort order for groups, with "Другие" appended after the known categories.
    /// </summary>
    private static readonly string[] CategoryOrder =
        DocumentTemplateCategories.All.Concat(["Другие"]).ToArray();

    private string? _preferredGuid;

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        IEnumerable<DocumentTemplate> filtered = _all;
        if (!string.IsNullOrWhiteSpace(CategoryFilter))
            filtered = filtered.Where(item =>
                string.Equals(DocumentTemplateCategories.GroupOf(item.Category), CategoryFilter, StringComparison.Ordinal));
        if (query.Length > 0)
            filtered = filtered.Where(item => item.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase));

        var ordered = filtered
            .OrderBy(item =>
            {
                var group = DocumentTemplateCategories.GroupOf(item.Category);
                var index = Array.IndexOf(CategoryOrder, group);
                // A group missing from CategoryOrder gets the length, so it sorts after every
                // known group; ties sort by title.
                return index >= 0 ? index : CategoryOrder.Length;
            })
            .ThenBy(item => item.Title, StringComparer.CurrentCulture)
            .ToList();

        // A pending preference outranks the current selection; the GUID is taken before Items is
        // rebuilt.
        var keep = _preferredGuid ?? Selected?.Guid;
        Items.Clear();
        foreach (var item in ordered) Items.Add(item);
        // The GUID match ignores case; if it is not found the first item is chosen, and an empty
        // list gives null.
        Selected = keep is not null
            ? Items.FirstOrDefault(item => string.Equals(item.Guid, keep, StringComparison.OrdinalIgnoreCase)) ?? Items.FirstOrDefault()
            : Items.FirstOrDefault();
        // The preference serves one pass only, so later filter changes keep the user's own
        // selection.
        _preferredGuid = null;

        StatusText = $"{Items.Count} шаблонов";
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanGenerate));
    }

    /// <summary>
    /// Throws DocumentWriteException when no person is chosen as the actor.
    /// </summary>
    private static string RequireActor() =>
        AppSession.Current.CurrentPersonGuid
        ?? throw new DocumentWriteException("Сначала выберите «Я в этой базе» в настройках.");

    partial void OnSelectedChanged(DocumentTemplate? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(CanGenerate));
    }

    /// <summary>
    /// Filter changes only reapply to _all in memory and never reload.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnCategoryFilterChanged(string? value) => ApplyFilter();
}
