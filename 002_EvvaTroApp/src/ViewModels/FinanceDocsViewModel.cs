/*
 * Drives one page that lists either invoices or acts, chosen once by the kind given to the
 * constructor. LoadAsync reads unsent-command labels and documents from the local finance service
 * into _all, and ApplyFilter narrows _all by status filter and search text into Items, restores
 * the selection and refreshes status and visibility. Each command (save draft, issue, sign,
 * cancel) sets IsBusy, calls the service with the current actor and workspace file path, stores
 * the returned guid, then reloads so that document ends up selected. NotifyCommands raises change
 * notifications for all computed properties, since they have no backing fields of their own.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

/// <summary>
/// Локальный список счетов либо актов с поиском, черновиком и переходами
/// state-machine. Создание, выпуск, подписание и аннулирование проходят через
/// <c>LocalFinanceService</c> — UI не собирает положения документа сам.
/// </summary>
public sealed partial class FinanceDocsViewModel : ObservableObject
{
    private readonly LocalFinanceService _finance = LocalFinanceService.Current;
    /// <summary>
    /// Unfiltered rows from the last finished load; Items is always rebuilt from this list by
    /// ApplyFilter.
    /// </summary>
    private readonly List<FinanceDocRow> _all = [];
    /// <summary>
    /// Guid to select on the next ApplyFilter run; it is cleared there, so it applies only once.
    /// </summary>
    private string? _preferredGuid;
    /// <summary>
    /// Replaced on every LoadAsync; cancelling the previous source makes an older, still-running
    /// load discard its result.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();
    /// <summary>
    /// Maps document guid to a label for a command that has not been sent yet; such documents get
    /// that label as status and cannot be issued, signed or cancelled. Empty until the first load.
    /// </summary>
    private IReadOnlyDictionary<string, string> _pending =
        new Dictionary<string, string>();

    /// <summary>
    /// Every kind other than Invoice gets the act wording.
    /// </summary>
    public FinanceDocsViewModel(FinanceDocumentKind kind)
    {
        Kind = kind;
        Noun = kind == FinanceDocumentKind.Invoice ? "счетов" : "актов";
        EmptyNoun = kind == FinanceDocumentKind.Invoice ? "Счетов нет" : "Актов нет";
        CreateLabel = kind == FinanceDocumentKind.Invoice ? "Новый счёт" : "Новый акт";
        ExtraHeader = kind == FinanceDocumentKind.Invoice ? "Срок" : "Подписан";
    }

    /// <summary>Тип страницы, чтобы редактор создавал тот же документ без переключателя.</summary>
    public FinanceDocumentKind Kind { get; }

    public string Noun { get; }
    public string EmptyNoun { get; }
    public string CreateLabel { get; }
    public string ExtraHeader { get; }

    public ObservableCollection<FinanceDocRow> Items { get; } = [];

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty] private FinanceDocRow? _selected;
    [ObservableProperty] private string _statusFilter = "";
    [ObservableProperty] private string _statusText = "Загрузка…";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorText;

    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ListVisibility { get; private set; }
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public bool HasSelection => Selected is not null;
    /// <summary>
    /// Base condition for every Can* flag: a chosen actor and no operation in progress.
    /// </summary>
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;
    public bool CanEditDraft =>
        CanMutate && Selected is { } draft && FinanceDocStatusCodes.IsDraft(draft.Status);

    /// <summary>Выпустить можно черновик, по которому нет неотправленной команды.</summary>
    public bool CanIssue =>
        CanEditDraft && Selected is { } row && !_pending.ContainsKey(row.Guid);

    /// <summary>Подписание действует только для акта со статусом issued.</summary>
    public bool CanSign => Kind == FinanceDocumentKind.Act && CanMutate
        && Selected is { } act && !_pending.ContainsKey(act.Guid)
        && string.Equals(act.Status, "issued", StringComparison.OrdinalIgnoreCase);

    /// <summary>Аннулировать можно любой документ, кроме уже аннулированного.</summary>
    public bool CanCancel => CanMutate && Selected is { } row
        && !_pending.ContainsKey(row.Guid)
        && !string.Equals(row.Status, "cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tells an empty result caused by search or status filter apart from a list that is truly
    /// empty.
    /// </summary>
    public string EmptyTitle => !string.IsNullOrWhiteSpace(SearchText) || !string.IsNullOrWhiteSpace(StatusFilter)
        ? "Ничего не найдено" : EmptyNoun;

    public string EmptyMessage
    {
        get
        {
            // The filter check comes first, so while a filter is active the missing-actor hint is
            // not shown here.
            if (!string.IsNullOrWhiteSpace(SearchText) || !string.IsNullOrWhiteSpace(StatusFilter)) return "Снимите фильтр или измените поиск.";
            if (!AppSession.Current.HasActor) return "Сначала выберите в настройках карточку «Я в этой базе».";
            return Kind == FinanceDocumentKind.Invoice ? "Соберите счёт из действующих начислений одного плательщика." : "Соберите акт из действующих начислений одного плательщика.";
        }
    }

    public async Task LoadAsync()
    {
        // Cancels the previous load before starting, so only the newest call may update the list.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        // Generation is captured before any await; if the workspace changes meanwhile, the result
        // is dropped instead of mixing data from two files.
        var generation = LocalWorkspace.Current.Generation;
        var path = LocalWorkspace.Current.FilePath;
        IsBusy = true;
        ErrorText = null;
        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            // Pending labels are read for the kind string "invoice" or "act" from the file path
            // captured at the start.
            var pending = await DatabaseWork.RunAsync(t => FinanceCommandStore.PendingLabelsAsync(path, Kind == FinanceDocumentKind.Invoice ? "invoice" : "act", t), token);
            // Select is deferred: ToRow runs only at AddRange below, after _pending is replaced,
            // so the rows pick up the fresh pending labels.
            IEnumerable<FinanceDocRow> rows = Kind == FinanceDocumentKind.Invoice
                ? (await _finance.ListInvoicesAsync(token)).Select(ToRow)
                : (await _finance.ListActsAsync(token)).Select(ToRow);
            // Checked after every await and before any state is touched, so a superseded load
            // changes nothing.
            if (token.IsCancellationRequested || generation != LocalWorkspace.Current.Generation) return;
            _all.Clear();
            _pending = pending;
            _all.AddRange(rows);
            ApplyFilter();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On a read error the list is cleared so old rows do not sit next to the error;
            // ErrorText being set keeps the empty placeholder hidden.
            if (token.IsCancellationRequested || generation != LocalWorkspace.Current.Generation) return;
            ErrorText = ex.Message;
            StatusText = Kind == FinanceDocumentKind.Invoice ? "Не удалось прочитать счета" : "Не удалось прочитать акты";
            _all.Clear();
            ApplyFilter();
        }
        finally
        {
            // Only the current load resets IsBusy; a superseded load leaves it to the newer one
            // that is still running.
            if (!token.IsCancellationRequested && generation == LocalWorkspace.Current.Generation)
            {
                IsBusy = false;
                NotifyCommands();
            }
        }
    }

    /// <summary>
    /// A cancelled load skips its result and also the IsBusy reset in LoadAsync's finally block.
    /// </summary>
    public void Cancel() => _loadCancellation.Cancel();

    /// <summary>Выделить документ с указанным guid при следующем заполнении списка.</summary>
    public void SelectByGuid(string? guid)
    {
        // A blank guid is ignored and any earlier preferred guid stays.
        if (string.IsNullOrWhiteSpace(guid)) return;
        // Созданный черновик сразу встаёт в фильтр-список; сначала убираем поиск,
        // иначе выделять окажется нечего.
        _preferredGuid = guid;
        // Clearing SearchText fires OnSearchTextChanged, which runs ApplyFilter, so the filter
        // runs exactly once either way. The status filter is kept; if it hides the row,
        // ApplyFilter falls back to the first row.
        if (SearchText.Length > 0) SearchText = "";
        else ApplyFilter();
    }

    /// <summary>Начисления для выпадающего списка в редакторе.</summary>
    public async Task<IReadOnlyList<Charge>> ChargesAsync() =>
        await _finance.ListChargesAsync(null, default);

    /// <summary>
    /// Charges already linked to the given document, read with the method matching this page's
    /// kind.
    /// </summary>
    public async Task<IReadOnlyList<Charge>> DocumentChargesAsync(string guid) =>
        Kind == FinanceDocumentKind.Invoice
            ? await _finance.ListInvoiceChargesAsync(guid)
            : await _finance.ListActChargesAsync(guid);

    // ---------------------------------------------------------------- команды

    public async Task SaveDraftAsync(FinanceDocumentDraft draft, bool isNew)
    {
        // Returns quietly while a load or another command is running, so two writes never overlap.
        if (IsBusy) return;
        // Notifies at once so every Can* flag turns false during the call.
        IsBusy = true; NotifyCommands();
        try
        {
            if (Kind == FinanceDocumentKind.Invoice)
            {
                // RequireActor throws inside the try, so finally still clears IsBusy, the
                // exception reaches the caller, and the reload below is skipped.
                var saved = await _finance.SaveInvoiceDraftAsync(draft, RequireActor(), LocalWorkspace.Current.FilePath, isNew);
                _preferredGuid = saved.Guid;
            }
            else
            {
                var saved = await _finance.SaveActDraftAsync(draft, RequireActor(), LocalWorkspace.Current.FilePath, isNew);
                _preferredGuid = saved.Guid;
            }
        }
        finally { IsBusy = false; NotifyCommands(); }
        // Reload runs after IsBusy is cleared, because LoadAsync sets it again itself; the reload
        // then selects the saved document.
        await LoadAsync();
    }

    public async Task IssueAsync(string guid)
    {
        if (IsBusy) return;
        IsBusy = true; NotifyCommands();
        try
        {
            if (Kind == FinanceDocumentKind.Invoice)
            {
                var saved = await _finance.IssueInvoiceAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
                _preferredGuid = saved.Guid;
            }
            else
            {
                var saved = await _finance.IssueActAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
                _preferredGuid = saved.Guid;
            }
        }
        finally { IsBusy = false; NotifyCommands(); }
        await LoadAsync();
    }

    public async Task SignAsync(string guid)
    {
        // On an invoice page signing is a silent no-op.
        if (IsBusy || Kind != FinanceDocumentKind.Act) return;
        IsBusy = true; NotifyCommands();
        try
        {
            var saved = await _finance.SignActAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
            _preferredGuid = saved.Guid;
        }
        finally { IsBusy = false; NotifyCommands(); }
        await LoadAsync();
    }

    public async Task CancelDocumentAsync(string guid)
    {
        if (IsBusy) return;
        IsBusy = true; NotifyCommands();
        try
        {
            if (Kind == FinanceDocumentKind.Invoice)
            {
                var saved = await _finance.CancelInvoiceAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
                _preferredGuid = saved.Guid;
            }
            else
            {
                var saved = await _finance.CancelActAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath);
                _preferredGuid = saved.Guid;
            }
        }
        finally { IsBusy = false; NotifyCommands(); }
        await LoadAsync();
    }

    /// <summary>
    /// Guid of the current person, or a FinanceWriteException with a hint when none is chosen.
    /// </summary>
    private static string RequireActor() =>
        AppSession.Current.CurrentPersonGuid
        ?? throw new FinanceWriteException("Сначала выберите «Я в этой базе» в настройках.");

    private void ApplyFilter()
    {
        // Status is matched exactly ignoring case, search text as a culture-aware substring.
        // Example: 10 rows, status filter keeps 4, search keeps 2, so StatusText becomes "2 из
        // 10".
        var query = SearchText.Trim();
        IEnumerable<FinanceDocRow> filtered = _all;
        if (!string.IsNullOrWhiteSpace(StatusFilter))
            filtered = filtered.Where(item => string.Equals(item.Status, StatusFilter, StringComparison.OrdinalIgnoreCase));
        if (query.Length > 0)
            filtered = filtered.Where(item => item.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase));

        // Selection order: preferred guid, then the current selection, then the first row; a guid
        // that is filtered out also falls back to the first row, or null when Items is empty.
        var selectedId = _preferredGuid ?? Selected?.Guid;
        _preferredGuid = null;
        Items.Clear();
        foreach (var item in filtered) Items.Add(item);
        Selected = selectedId is null
            ? Items.FirstOrDefault()
            : Items.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase)) ?? Items.FirstOrDefault();

        StatusText = _all.Count == 0
            ? Kind == FinanceDocumentKind.Invoice ? "Счетов пока нет" : "Актов пока нет"
            : $"{Items.Count} из {_all.Count}";
        // Without an actor this hint replaces the count text.
        if (!AppSession.Current.HasActor) StatusText = "Выберите «Я в этой базе» в настройках, чтобы выставлять документы.";
        // Placeholder shows only for an empty list without an error; the list shows whenever it
        // has rows.
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NotifyCommands();
    }

    /// <summary>
    /// Computed properties depend on IsBusy, Selected, filters, the actor and _pending, so they
    /// must be re-announced after any of these change.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(CanMutate));
        OnPropertyChanged(nameof(CanEditDraft));
        OnPropertyChanged(nameof(CanIssue));
        OnPropertyChanged(nameof(CanSign));
        OnPropertyChanged(nameof(CanCancel));
    }

    /// <summary>
    /// A pending label overrides the status, including the overdue suffix. SearchText uses the
    /// stored status label, not the pending one.
    /// </summary>
    private FinanceDocRow ToRow(Invoice item)
    {
        return new FinanceDocRow
        {
            Guid = item.Guid,
            Title = item.Title,
            PayerName = item.PayerName,
            PayerAvatarUrl = item.Payer?.AvatarUrl,
            SumLabel = item.SumLabel,
            Status = item.Status,
            StatusLabel = _pending.TryGetValue(item.Guid, out var wire) ? wire : item.IsOverdue ? $"{item.StatusLabel} · просрочен" : item.StatusLabel,
            DateLabel = item.DateLabel,
            ExtraLabel = item.DueLabel,
            SearchText = $"{item.Title} {item.Number} {item.PayerName} {item.AgreementNumber} {item.StatusLabel}",
            Invoice = item,
        };
    }

    /// <summary>
    /// ExtraLabel holds the signing label, matching the act page's "Подписан" column header;
    /// invoices put the due label there instead.
    /// </summary>
    private FinanceDocRow ToRow(Act item)
    {
        return new FinanceDocRow
        {
            Guid = item.Guid,
            Title = item.Title,
            PayerName = item.PayerName,
            PayerAvatarUrl = item.Payer?.AvatarUrl,
            SumLabel = item.SumLabel,
            Status = item.Status,
            StatusLabel = _pending.TryGetValue(item.Guid, out var wire) ? wire : item.StatusLabel,
            DateLabel = item.DateLabel,
            ExtraLabel = item.SignedLabel,
            SearchText = $"{item.Title} {item.Number} {item.PayerName} {item.AgreementNumber} {item.StatusLabel}",
            Act = item,
        };
    }

    /// <summary>
    /// Selection drives HasSelection and all Can* flags, which are not observable on their own.
    /// </summary>
    partial void OnSelectedChanged(FinanceDocRow? value) => NotifyCommands();
    /// <summary>
    /// Any search or status filter change rebuilds Items from _all without rereading the database.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnStatusFilterChanged(string value) => ApplyFilter();
}
