/*
 * Loads every person from the local person service and shows a filtered, searched view of them to
 * a WinUI page. LoadAsync reads the records into _all. ApplyFilterAsync then applies the filter
 * panel criteria and the trimmed search text on a background thread, publishes Items and restores
 * a selection. Search edits and criteria changes start a debounced filter run. Each load or filter
 * run cancels the previous one through its own token source, and only the run still stored in the
 * field clears it. Every write method that completes reloads the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Queries;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class ContactsViewModel : ObservableObject
{
    private readonly LocalPersonService _people = LocalPersonService.Current;
    /// <summary>
    /// Full unfiltered list. ApplyFilterAsync copies it before leaving the UI thread, so a reload
    /// that clears it does not disturb a filter already running.
    /// </summary>
    private readonly List<Person> _all = [];
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _filterCancellation;
    /// <summary>
    /// Last non-null selection. It is not cleared when Selected becomes null, so the next filter
    /// run reselects that person if they are still in the results.
    /// </summary>
    private string? _keptGuid;
    /// <summary>
    /// Stays false until a filter run has published results, so the empty-detail placeholder is not
    /// shown while the first load is still in progress.
    /// </summary>
    private bool _resultsReady;
    /// <summary>
    /// GUID из «постоянной ссылки»: при ближайшем применении отбора выбирается именно эта карточка.
    /// </summary>
    private string? _preferredGuid;

    public IReadOnlyList<Person> Items { get; private set; } = Array.Empty<Person>();
    public FilterPanelViewModel Filter { get; } = new("contacts", ContactFilterCatalog.Fields);

    public ContactsViewModel()
    {
        // The returned task is discarded; ApplyFilterAsync catches its own failures and turns them
        // into ErrorText.
        Filter.CriteriaChanged += (_, _) => _ = ApplyFilterAsync(debounce: true);
    }

    [ObservableProperty]
    public partial Person? Selected { get; set; }

    partial void OnSelectedChanged(Person? value)
    {
        // Запоминаем последний выбранный GUID, чтобы он не слетал при перезагрузке списка
        if (value != null) _keptGuid = value.Guid;
        NotifyDetail();
    }

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    partial void OnSearchTextChanged(string value) => _ = ApplyFilterAsync(debounce: true);

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Загрузка…";

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ListVisibility { get; private set; }
    /// <summary>
    /// Changes to ErrorText do not raise this property by themselves, so LoadAsync and
    /// ApplyFilterAsync raise it explicitly after setting the error.
    /// </summary>
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility DetailVisibility => Selected is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility EmptyDetailVisibility =>
        _resultsReady && Selected is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Whitespace-only search text counts as no search, because the length is checked after Trim: "
    /// " gives "Контактов пока нет".
    /// </summary>
    public string EmptyTitle => SearchText.Trim().Length > 0 || Filter.ActiveCount > 0
        ? "Ничего не найдено"
        : "Контактов пока нет";

    public string EmptyText => SearchText.Trim().Length > 0 || Filter.ActiveCount > 0
        ? "Снимите условия отбора или измените строку поиска."
        : AppSession.Current.HasActor
            ? "Добавьте человека или организацию — запись сохранится в локальной базе."
            : "Создайте свою карточку человека — она станет автором записей в этой базе.";

    public async Task LoadAsync()
    {
        // Cancels any earlier load and registers this run. The source is disposed when the method
        // ends, which is why the field is only cleared when it still points to this run.
        _loadCancellation?.Cancel();
        using var loadRun = new CancellationTokenSource();
        _loadCancellation = loadRun;
        var token = loadRun.Token;
        IsBusy = true;
        ErrorText = null;
        try
        {
            var path = LocalWorkspace.Current.FilePath;
            var loaded = await _people.ListAsync(token);
            // If the workspace file was switched during the await, the results belong to another
            // database and are dropped. The finally block still runs.
            if (path != LocalWorkspace.Current.FilePath) return;
            if (token.IsCancellationRequested) return;
            _all.Clear();
            _all.AddRange(loaded);
            await Filter.LoadPresetsAsync(token);
            // Not debounced, so the list is republished immediately after a load.
            await ApplyFilterAsync();
            StatusText = _all.Count == 0
                ? "Контактов пока нет"
                : $"{_all.Count} контактов";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать контакты";
            // The list is emptied and refiltered so that the empty state replaces stale rows from
            // the previous load.
            _all.Clear();
            await ApplyFilterAsync();
        }
        finally
        {
            // A newer LoadAsync has replaced the field; only the latest run may clear IsBusy,
            // otherwise the busy indicator would drop while that run is still working.
            if (ReferenceEquals(_loadCancellation, loadRun))
            {
                _loadCancellation = null;
                IsBusy = false;
            }
            OnPropertyChanged(nameof(ErrorVisibility));
        }
    }

    /// <summary>
    /// Signals both current runs without clearing the fields; each run clears its own field in its
    /// finally block.
    /// </summary>
    public void Cancel()
    {
        _loadCancellation?.Cancel();
        _filterCancellation?.Cancel();
    }

    /// <summary>
    /// Постоянная ссылка на карточку: строка поиска сбрасывается, чтобы карточку не отсеял
    /// текст поиска.
    /// </summary>
    public void SelectByGuid(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid)) return;
        _preferredGuid = guid;
        // Clearing SearchText fires OnSearchTextChanged, which starts a debounced filter run that
        // consumes _preferredGuid, so returning here avoids a second run.
        if (SearchText.Length > 0)
        {
            SearchText = "";
            return;
        }

        _ = ApplyFilterAsync();
    }

    public async Task CreateAsync(Person person)
    {
        if (!AppSession.Current.HasActor)
            throw new InvalidOperationException("Сначала создайте свою карточку или выберите её в настройках.");

        var saved = await _people.CreateAsync(person, AppSession.Current.AuditAuthor);
        await LoadAsync();
        // LoadAsync has already selected something; this overrides it with the saved record, or
        // with null if the current filter hides it.
        Selected = Items.FirstOrDefault(item => string.Equals(item.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
    }

    public async Task CreateOwnAsync(Person person)
    {
        if (person.Type != PersonType.Natural)
            throw new InvalidOperationException("Своей карточкой может быть только физическое лицо.");
        var dbPath = LocalWorkspace.Current.FilePath;
        // A sync store that exists and is not Off means the author comes from the sync account, so
        // creating an own card is refused.
        var sync = await DatabaseWork.RunAsync(token => SyncWorkspaceStore.LoadAsync(dbPath, token));
        if (sync is not null && sync.State != SyncWorkspaceState.Off)
            throw new InvalidOperationException("Автор этой базы задан учётной записью Soltedex.");
        // The database path is compared again after each await, because the workspace can change
        // while a call is pending.
        if (dbPath != LocalWorkspace.Current.FilePath)
            throw new InvalidOperationException("База изменилась. Повторите создание карточки.");
        // No actor exists yet, so the new person's own display name is recorded as the audit
        // author.
        var saved = await _people.CreateAsync(person, person.DisplayName);
        if (dbPath != LocalWorkspace.Current.FilePath)
            throw new InvalidOperationException("Карточка сохранена в предыдущей базе. Откройте её, чтобы выбрать автором.");
        await AppSession.Current.SelectActorAsync(saved.Guid);
        await LoadAsync();
        Selected = Items.FirstOrDefault(item => string.Equals(item.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
    }

    public async Task SaveAsync(Person person)
    {
        if (!AppSession.Current.HasActor) throw new InvalidOperationException("Сначала выберите свою карточку в настройках.");
        var saved = await _people.SaveAsync(person, AppSession.Current.AuditAuthor);
        await LoadAsync();
        Selected = Items.FirstOrDefault(item => string.Equals(item.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
    }

    public async Task DeleteAsync(Person person)
    {
        if (!AppSession.Current.HasActor) throw new InvalidOperationException("Сначала выберите свою карточку в настройках.");
        await _people.DeleteAsync(person.Guid, AppSession.Current.AuditAuthor);
        await LoadAsync();
    }

    private async Task ApplyFilterAsync(bool debounce = false)
    {
        _filterCancellation?.Cancel();
        using var filterRun = new CancellationTokenSource();
        _filterCancellation = filterRun;
        var token = filterRun.Token;
        try
        {
            // A second call within 180 ms cancels this delay. The OperationCanceledException then
            // falls into the filtered catch, so only the last keystroke's run completes.
            if (debounce) await Task.Delay(180, token);
            var query = SearchText.Trim();
            var criteria = Filter.Snapshot;
            // The snapshot keeps the background query independent of later changes to _all.
            var source = _all.ToArray();
            var filtered = await Task.Run(() =>
            {
                // This pass-through Where checks the token for each item as Criterion.Apply
                // enumerates, so a cancelled run stops mid-list instead of finishing.
                return Criterion.Apply(source.Where(item =>
                    {
                        token.ThrowIfCancellationRequested();
                        return true;
                    }), criteria, ContactFilterCatalog.Atoms)
                    .Where(item => query.Length == 0 || Matches(item, query))
                    .ToList();
            }, token);
            token.ThrowIfCancellationRequested();

            // A permalink GUID takes priority over the kept selection and is used only once. If
            // the remembered GUID is not among the results, the first result is selected; with
            // zero results, nothing is.
            var remembered = _preferredGuid ?? _keptGuid;
            _preferredGuid = null;
            Person? keep = null;
            if (filtered.Count > 0)
            {
                keep = remembered is not null
                           ? filtered.FirstOrDefault(item => string.Equals(item.Guid, remembered, StringComparison.OrdinalIgnoreCase)) ?? filtered[0]
                           : filtered[0];
            }
            // When nothing is kept, the selection is cleared before the list changes. Otherwise it
            // is set only after Items is published, so it refers to an item that is already in the
            // bound list.
            if (keep is null) Selected = null;
            Items = filtered;
            OnPropertyChanged(nameof(Items));
            if (keep is not null) Selected = keep;
            _resultsReady = true;
            NotifyDetail();
            EmptyVisibility = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OnPropertyChanged(nameof(EmptyVisibility));
            OnPropertyChanged(nameof(ListVisibility));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyText));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            OnPropertyChanged(nameof(ErrorVisibility));
        }
        finally
        {
            // A newer run may already own the field, and it must not be overwritten with null.
            if (ReferenceEquals(_filterCancellation, filterRun)) _filterCancellation = null;
        }
    }

    /// <summary>
    /// A person matches if any of seven text fields contains the query as a substring, compared
    /// case-insensitively in the current culture; "иван" matches a display name of "Иванов".
    /// </summary>
    private static bool Matches(Person person, string query) =>
        Contains(person.DisplayName, query) ||
        Contains(person.FullName, query) ||
        Contains(person.Inn, query) ||
        Contains(person.Ogrn, query) ||
        Contains(person.PrimaryPhone, query) ||
        Contains(person.PrimaryEmail, query) ||
        Contains(person.Notes, query);

    /// <summary>
    /// Null, empty or whitespace-only fields never match, even though the query is never empty when
    /// this is called.
    /// </summary>
    private static bool Contains(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Уведомление только о свойствах панели подробностей.
    /// </summary>
    private void NotifyDetail()
    {
        OnPropertyChanged(nameof(DetailVisibility));
        OnPropertyChanged(nameof(EmptyDetailVisibility));
    }
}
