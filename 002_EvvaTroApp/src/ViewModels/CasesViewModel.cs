/*
 * Backs the cases list screen. It loads every case from the local case service into an in-memory
 * list, then builds a filtered and searched list of rows from it. Each load and each filter pass
 * gets its own cancellation source; a newer run cancels the older one, and only the run still
 * registered clears the field. Changes to the search text or the filter criteria start a debounced
 * filter pass, while a load runs one at once after presets are read. Filtering runs on a
 * background task over a copied array, and the results are published with explicit notifications
 * for the computed visibility and empty-state properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Queries;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class CasesViewModel : ObservableObject
{
    private readonly LocalCaseService _cases = LocalCaseService.Current;
    /// <summary>
    /// Full unfiltered result of the last load; it is emptied when a load fails, and filter passes
    /// copy it before leaving the UI thread.
    /// </summary>
    private readonly List<CaseItem> _all = [];
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _filterCancellation;

    /// <summary>
    /// Restored by Guid after every filter pass, so it survives row objects being rebuilt.
    /// </summary>
    [ObservableProperty]
    private CaseListRow? selected;

    [ObservableProperty]
    private string? errorText;

    public IReadOnlyList<CaseListRow> Items { get; private set; } = [];
    public FilterPanelViewModel Filter { get; } = new(
        "cases",
        EvvaTro.Core.Queries.CaseFilterCatalog.Fields);
    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public CasesViewModel()
    {
        // Fire-and-forget is acceptable because ApplyFilterAsync catches its own exceptions.
        Filter.CriteriaChanged += (_, _) => _ = ApplyFilterAsync(debounce: true);
    }

    [ObservableProperty]
    private string searchText = "";

    /// <summary>
    /// Each keystroke cancels the pending pass and restarts the 180 ms delay, so only the final
    /// text is filtered.
    /// </summary>
    partial void OnSearchTextChanged(string value) =>
        _ = ApplyFilterAsync(debounce: true);

    [ObservableProperty]
    private string statusText = "Загрузка…";

    [ObservableProperty]
    private bool isBusy;

    /// <summary>Список дел полезен только в устойчивом результирующем состоянии.</summary>
    public Visibility ListVisibility { get; private set; }

    /// <summary>Активные условия плюс строка поиска меняют смысл пустого результата.</summary>
    public bool HasActiveQuery =>
        SearchText.Trim().Length > 0 || Filter.ActiveCount > 0;


    /// <summary>
    /// These empty-state texts are computed, so ApplyFilterAsync raises their change notifications
    /// itself after each pass.
    /// </summary>
    public string EmptyTitle =>
        HasActiveQuery ? "Ничего не найдено" : "Дел пока нет";

    public string EmptyText => HasActiveQuery
        ? "Снимите условия отбора или измените строку поиска."
        : "Создайте дело и при необходимости привяжите контакт. Запись сохранится в локальной базе.";

    public async Task LoadAsync()
    {
        // Cancelling the previous load makes its finally block see a different source, so it
        // leaves IsBusy and the field to this run.
        _loadCancellation?.Cancel();
        using var loadRun = new CancellationTokenSource();
        _loadCancellation = loadRun;
        var token = loadRun.Token;
        IsBusy = true;
        ErrorText = null;
        try
        {
            var workspacePath = LocalWorkspace.Current.FilePath;
            var cases = await _cases.ListAsync(token);

            // Файл мог смениться во время чтения — устаревшие дела
            // нельзя влить в список уже открытого ящика.
            if (workspacePath != LocalWorkspace.Current.FilePath) return;
            // Monitoring is initialised before any rows exist because row construction reads its
            // registry index.
            await LocalCourtMonitoringService.Current.InitializeAsync(token);
            token.ThrowIfCancellationRequested();
            _all.Clear();
            _all.AddRange(cases);
            await Filter.LoadPresetsAsync(token);

            // Not debounced, so the list appears as soon as data is loaded.
            await ApplyFilterAsync();
            // Counts all loaded cases, not the filtered rows.
            StatusText = _all.Count == 0
                ? "Дел пока нет"
                : $"{_all.Count} дел";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // On failure the list is emptied and refiltered, so rows from an earlier load do not
            // remain on screen.
            ErrorText = exception.Message;
            StatusText = "Не удалось прочитать дела";
            _all.Clear();
            await ApplyFilterAsync();
        }
        finally
        {
            // Only the newest load clears busy state; a superseded run would otherwise hide the
            // spinner of the run that replaced it.
            if (ReferenceEquals(_loadCancellation, loadRun))
            {
                _loadCancellation = null;
                IsBusy = false;
            }

            // ErrorVisibility derives from ErrorText but is not raised by its setter, so it is
            // raised here.
            OnPropertyChanged(nameof(ErrorVisibility));
        }
    }

    public void Cancel()
    {
        // Stops both a running load and any pending filter pass; each then exits through its
        // cancellation handler.
        _loadCancellation?.Cancel();
        _filterCancellation?.Cancel();
    }

    /// <summary>
    /// Hint "cases:client:Ivanov" or "client:Ivanov" sets SearchText to "Ivanov", "inProgress"
    /// applies a status preset with option "1", and every other hint is ignored.
    /// </summary>
    public void ApplyDashboardHint(string? hint)
    {
        if (string.IsNullOrWhiteSpace(hint)) return;
        if (hint.StartsWith("cases:client:", StringComparison.Ordinal))
        {
            SearchText = hint["cases:client:".Length..];
            return;
        }
        if (hint.StartsWith("client:", StringComparison.Ordinal))
        {
            SearchText = hint["client:".Length..];
            return;
        }
        if (!string.Equals(hint, "inProgress", StringComparison.Ordinal)) return;
        Filter.ApplyPreset(new EvvaTro.Core.Queries.FilterPreset
        {
            Section = "cases",
            Name = "В работе",
            Rows = [new() { Field = "status", Op = "isOne", Option = "1" }]
        });
    }

    /// <summary>
    /// Reloads after saving, then overrides the selection chosen by the filter pass with the new
    /// case, matched by Guid ignoring case; if it is not in the filtered rows, Selected becomes
    /// null.
    /// </summary>
    public async Task<CaseItem> CreateAsync(CaseItem item, CasePerson? initialParticipant)
    {
        var saved = await _cases.CreateAsync(item, initialParticipant, AppSession.Current.AuditAuthor);
        await LoadAsync();
        Selected = Items.FirstOrDefault(entry => string.Equals(entry.Guid, saved.Guid, StringComparison.OrdinalIgnoreCase));
        return saved;
    }

    private async Task ApplyFilterAsync(bool debounce = false)
    {
        _filterCancellation?.Cancel();
        using var filterRun = new CancellationTokenSource();
        _filterCancellation = filterRun;
        var token = filterRun.Token;
        try
        {
            // A cancellation during the delay throws and is swallowed below, so superseded passes
            // never touch the list.
            if (debounce) await Task.Delay(180, token);
            var query = SearchText.Trim();
            var criteria = Filter.Snapshot;
            // A copy, so a load clearing or refilling _all cannot disturb enumeration on the
            // worker thread.
            var source = _all.ToArray();
            var filtered = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // The pass-through Where lets cancellation be noticed per item, because the whole
                // chain is evaluated lazily inside ToList.
                IEnumerable<CaseItem> seeds = source.Where(item =>
                {
                    token.ThrowIfCancellationRequested();
                    return true;
                });
                // Filter criteria run first, and the text search then narrows what remains.
                seeds = Criterion.Apply(seeds, criteria, CaseFilterCatalog.Atoms);
                if (query.Length > 0)
                    seeds = seeds.Where(item => Matches(item, query));

                var index = LocalCourtMonitoringService.Current.GetCaseRegistryIndex();
                return seeds.Select(item =>
                    {
                        var row = new CaseListRow(item);
                        row.UpdateMonitoring(index);
                        return row;
                    })
                    .ToList();
            }, token);
            // A pass cancelled while the task finished must not publish its results over a newer
            // one.
            token.ThrowIfCancellationRequested();

            // Сохраняем выбор по устойчивому ключу, а не по ссылке строки:
            // после повторной загрузки список состоит из новых объектов.
            var selectedId = Selected?.Guid;
            Items = filtered;
            OnPropertyChanged(nameof(Items));
            // For example, if the selected Guid is still present, that row stays selected; if it
            // was filtered out, the first row is chosen; if the list is empty, Selected becomes
            // null.
            Selected = selectedId is null
                ? Items.FirstOrDefault()
                : Items.FirstOrDefault(item => string.Equals(
                      item.Guid, selectedId, StringComparison.OrdinalIgnoreCase))
                  ?? Items.FirstOrDefault();
            // EmptyVisibility and ListVisibility are always opposite.
            EmptyVisibility = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ListVisibility = Items.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            OnPropertyChanged(nameof(EmptyVisibility));
            OnPropertyChanged(nameof(ListVisibility));
            OnPropertyChanged(nameof(HasActiveQuery));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyText));
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ErrorText = exception.Message;
            OnPropertyChanged(nameof(ErrorVisibility));
        }
        finally
        {
            // Mirrors LoadAsync: a superseded pass must not clear the source of its replacement.
            if (ReferenceEquals(_filterCancellation, filterRun))
                _filterCancellation = null;
        }
    }

    /// <summary>
    /// Updates the existing rows in place without refiltering; rows whose flags did not change
    /// raise nothing.
    /// </summary>
    public void RefreshMonitoring()
    {
        var index = LocalCourtMonitoringService.Current.GetCaseRegistryIndex();
        foreach (var row in Items) row.UpdateMonitoring(index);
    }

    /// <summary>
    /// A case matches when any of these eight fields contains the query as a culture-aware,
    /// case-insensitive substring.
    /// </summary>
    private static bool Matches(CaseItem item, string query)
    {
        return Contains(item.Title, query)
               || Contains(item.DisplayTitle, query)
               || Contains(item.NumberInCourt, query)
               || Contains(item.Uid, query)
               || Contains(item.ClientName, query)
               || Contains(item.Description, query)
               || Contains(item.TypeLabel, query)
               || Contains(item.StatusLabel, query);
    }

    /// <summary>
    /// Null or whitespace fields never match, even for a whitespace query.
    /// </summary>
    private static bool Contains(string? value, string query) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Contains(query, StringComparison.CurrentCultureIgnoreCase);
}

/// <summary>
/// Wraps one case for display, along with the participants to show and two monitoring flags that
/// UpdateMonitoring refreshes.
/// </summary>
public sealed class CaseListRow : ObservableObject
{
    private bool _watched;
    private bool _changed;

    public CaseListRow(CaseItem item)
    {
        Case = item;
        // Leaves out participants with no PersonGuid and those with the role "Суд" or "Судья".
        ShownParticipants = item.Participants
            .Where(p => !string.IsNullOrWhiteSpace(p.PersonGuid) &&
                        p.Role != "Суд" && p.Role != "Судья")
            .ToList();
    }

    public CaseItem Case { get; }
    public string Guid => Case.Guid;
    public IReadOnlyList<CasePerson> ShownParticipants { get; }
    /// <summary>
    /// Shows at most four avatars; for example, six shown participants give avatars for the first
    /// four and ExtraParticipants "+2".
    /// </summary>
    public IEnumerable<CasePerson> Avatars =>
        ShownParticipants.Take(4);
    public string ExtraParticipants => ShownParticipants.Count <= 4
        ? ""
        : $"+{ShownParticipants.Count - 4}";
    public Visibility NoParticipants =>
        ShownParticipants.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public string ParticipantsDescription =>
        string.Join("; ", ShownParticipants.Select(p => p.DisplayLine));

    public Visibility MonitoringVisibility =>
        _watched ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The normal and changed indicators are mutually exclusive, and both are hidden when the case
    /// is not watched.
    /// </summary>
    public Visibility NormalMonitoringVisibility =>
        _watched && !_changed ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ChangedMonitoringVisibility =>
        _watched && _changed ? Visibility.Visible : Visibility.Collapsed;

    public string MonitoringDescription =>
        _changed ? "На мониторинге, есть изменения" : "Отслеживается в мониторинге судов";

    public void UpdateMonitoring(CaseMonitoringIndex index)
    {
        var value = index.Get(Case);
        // The first tuple item is the watched flag and the second the changed flag; returning
        // early avoids four notifications per row on every refresh.
        if (_watched == value.Item1 && _changed == value.Item2) return;
        _watched = value.Item1;
        _changed = value.Item2;
        OnPropertyChanged(nameof(MonitoringVisibility));
        OnPropertyChanged(nameof(NormalMonitoringVisibility));
        OnPropertyChanged(nameof(ChangedMonitoringVisibility));
        OnPropertyChanged(nameof(MonitoringDescription));
    }
}
