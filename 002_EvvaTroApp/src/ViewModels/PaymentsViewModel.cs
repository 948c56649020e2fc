/*
 * Lists payments from the local finance service with search and status filters and tracks a
 * selected row. Save, post, cancel, allocate and release actions all pass through the same busy
 * guard, and each is followed by a reload. LoadAsync snapshots the workspace generation and file
 * path, then reads pending labels and payment rows. It discards everything if a newer load started
 * or the workspace changed in the meantime. ApplyFilter projects the cached rows into Items and
 * restores the selection, preferring a guid set by SelectByGuid or by the last mutation.
 * NotifyCommands raises every computed property again, since the Can* flags depend on IsBusy,
 * Selected and _pending without being generated properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class PaymentsViewModel : ObservableObject
{
    private readonly LocalFinanceService _finance = LocalFinanceService.Current;
    private readonly List<PaymentRow> _all = [];
    private CancellationTokenSource _loadCancellation = new();
    /// <summary>
    /// Maps payment guid to label for payments that have an entry here. Such a payment cannot be
    /// posted, allocated or cancelled, and its row shows this label in place of its status.
    /// </summary>
    private IReadOnlyDictionary<string, string> _pending = new Dictionary<string, string>();
    [ObservableProperty] private PaymentRow? selected;
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private string statusFilter = "";
    [ObservableProperty] private string statusText = "Загрузка…";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? errorText;
    public ObservableCollection<PaymentRow> Items { get; } = [];
    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ListVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;
    public bool CanEdit => CanMutate && Selected?.Payment.IsEditable == true;
    /// <summary>
    /// Post requires a draft, allocate requires a posted payment with a positive unallocated sum,
    /// and cancel accepts any payment that is not already cancelled; status matching ignores case.
    /// </summary>
    public bool CanPost => CanMutate && Selected is { } payment && !_pending.ContainsKey(payment.Guid) && string.Equals(payment.Status, "draft", StringComparison.OrdinalIgnoreCase);
    public bool CanAllocate => CanMutate && Selected is { } payment && !_pending.ContainsKey(payment.Guid) && string.Equals(payment.Status, "posted", StringComparison.OrdinalIgnoreCase) && payment.Payment.Unallocated > 0;
    public bool CanCancel => CanMutate && Selected is { } payment && !_pending.ContainsKey(payment.Guid) && !string.Equals(payment.Status, "cancelled", StringComparison.OrdinalIgnoreCase);
    public string EmptyTitle => string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(StatusFilter) ? "Платежей нет" : "Ничего не найдено";

    public string EmptyMessage
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SearchText) || !string.IsNullOrWhiteSpace(StatusFilter))
            {
                return "Снимите фильтр или измените поиск.";
            }

            return AppSession.Current.HasActor
                ? "Внесите приход или расход. Разнести деньги по начислениям — отдельное действие."
                : "Сначала выберите в настройках карточку «Я в этой базе».";
        }
    }

    public async Task LoadAsync()
    {
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        // Generation and path are captured before any await. This lets results from a workspace
        // that was switched during the load be recognised and dropped.
        var generation = LocalWorkspace.Current.Generation;
        var path = LocalWorkspace.Current.FilePath;
        IsBusy = true;
        ErrorText = null;
        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            var pending = await DatabaseWork.RunAsync(t => FinanceCommandStore.PendingLabelsAsync(path, "payment", t), token);
            // Select is lazy: ToRow runs only when AddRange enumerates below, which happens after
            // _pending has been replaced, so the rows get the fresh pending labels. Moving
            // AddRange above that assignment would label rows with the previous map.
            var rows = (await _finance.ListPaymentsAsync(token)).Select(ToRow);
            // Stale results are dropped without touching the list, IsBusy or ErrorText, leaving
            // those to the load that superseded this one.
            if (token.IsCancellationRequested || generation != LocalWorkspace.Current.Generation) return;
            _all.Clear();
            _pending = pending;
            _all.AddRange(rows);
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // An error from a superseded load, or from a workspace that is no longer open, is not
            // shown.
            if (token.IsCancellationRequested || generation != LocalWorkspace.Current.Generation) return;
            ErrorText = error.Message;
            StatusText = "Не удалось прочитать платежи";
            _all.Clear();
            ApplyFilter();
        }
        finally
        {
            // Only the current load clears IsBusy and refreshes the command flags; a superseded
            // load leaves them to its successor.
            if (!token.IsCancellationRequested && generation == LocalWorkspace.Current.Generation)
            {
                IsBusy = false;
                NotifyCommands();
            }
        }
    }

    public void Cancel() => _loadCancellation.Cancel();

    private string? _preferredGuid;

    public void SelectByGuid(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid)) return;
        _preferredGuid = guid;
        // Clearing the search triggers ApplyFilter through OnSearchTextChanged, so it is called
        // directly only when the search is already empty. The status filter is kept, so if it
        // excludes the payment, the first row gets selected instead.
        if (SearchText.Length > 0) SearchText = "";
        else ApplyFilter();
    }
    public Task<IReadOnlyList<Person>> PeopleAsync() => LocalPersonService.Current.ListAsync();
    public Task<IReadOnlyList<Charge>> ChargesAsync() => _finance.ListChargesAsync();
    public Task<IReadOnlyList<Allocation>> AllocationsAsync(string paymentGuid) => _finance.ListAllocationsAsync(paymentGuid);
    public Task<IReadOnlyList<string>> OurFirmGuidsAsync() => _finance.ListOurFirmGuidsAsync();

    public async Task SaveAsync(PaymentDraft draft, bool isNew)
    {
        // A second save while busy returns silently rather than queueing.
        if (IsBusy) return;
        IsBusy = true;
        NotifyCommands();
        try
        {
            // RequireActor runs inside the try, so a missing actor still resets IsBusy before the
            // exception reaches the caller.
            var payment = await _finance.SavePaymentAsync(draft, RequireActor(), LocalWorkspace.Current.FilePath, isNew);
            _preferredGuid = payment.Guid;
        }
        finally
        {
            // IsBusy is cleared before reloading because LoadAsync sets and clears it on its own.
            // If the save throws, the reload is skipped.
            IsBusy = false;
            NotifyCommands();
        }
        await LoadAsync();
    }

    public Task PostAsync(string guid) => RunMutationAsync(() => _finance.PostPaymentAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath));
    public Task CancelPaymentAsync(string guid) => RunMutationAsync(() => _finance.CancelPaymentAsync(guid, RequireActor(), LocalWorkspace.Current.FilePath));
    public Task AllocateAsync(string paymentGuid, string chargeGuid, long sum) => RunMutationAsync(() => _finance.AllocateAsync(paymentGuid, chargeGuid, sum, null, RequireActor(), LocalWorkspace.Current.FilePath));
    public Task ReleaseAsync(string paymentGuid, string chargeGuid) => RunMutationAsync(() => _finance.ReleaseAsync(paymentGuid, chargeGuid, RequireActor(), LocalWorkspace.Current.FilePath));

    private async Task RunMutationAsync(Func<Task<Payment>> action)
    {
        if (IsBusy) return;
        IsBusy = true;
        NotifyCommands();
        // The payment returned by the action becomes the preferred selection, so the changed row
        // stays selected after the reload.
        try { _preferredGuid = (await action()).Guid; }
        finally
        {
            IsBusy = false;
            NotifyCommands();
        }
        await LoadAsync();
    }

    private static string RequireActor() => AppSession.Current.CurrentPersonGuid ?? throw new FinanceWriteException("Сначала выберите «Я в этой базе» в настройках.");

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        IEnumerable<PaymentRow> rows = _all;
        // The status filter is an exact case-insensitive match; the text query is a culture-aware
        // substring match on the row's combined search text.
        if (!string.IsNullOrWhiteSpace(StatusFilter)) rows = rows.Where(item => string.Equals(item.Status, StatusFilter, StringComparison.OrdinalIgnoreCase));
        if (query.Length > 0) rows = rows.Where(item => item.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        // The preferred guid is used once, and later refilters keep the current selection. If the
        // guid is not among the filtered rows, the first row is selected, or null when the list is
        // empty.
        var selectedId = _preferredGuid ?? Selected?.Guid;
        _preferredGuid = null;
        Items.Clear();
        foreach (var item in rows) Items.Add(item);
        Selected = selectedId is null ? Items.FirstOrDefault() : Items.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase)) ?? Items.FirstOrDefault();
        // With 3 matching rows out of 10 loaded, the status reads 3 of 10. Without a chosen actor,
        // this text is replaced by a prompt to pick one.
        StatusText = _all.Count == 0 ? "Платежей пока нет" : $"{Items.Count} из {_all.Count}";
        if (!AppSession.Current.HasActor) StatusText = "Выберите «Я в этой базе» в настройках, чтобы вносить платежи.";
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(CanMutate));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanPost));
        OnPropertyChanged(nameof(CanAllocate));
        OnPropertyChanged(nameof(CanCancel));
    }

    private PaymentRow ToRow(Payment item)
    {
        // A missing payee shows as a dash in PayeeName and leaves an empty segment in SearchText.
        var payee = item.Payee();
        var row = new PaymentRow
        {
            Guid = item.Guid,
            Title = item.Title,
            PayerName = item.PayerName,
            PayerAvatarUrl = item.Payer?.AvatarUrl,
            PayeeName = payee?.DisplayName ?? "—",
            SumLabel = item.SumLabel,
            AllocatedLabel = item.AllocatedLabel,
            Status = item.Status,
            StatusLabel = _pending.TryGetValue(item.Guid, out var label) ? label : $"{item.StatusLabel} · {item.AllocationState}",
            DateLabel = item.DateLabel,
            SearchText = $"{item.Title} {item.Number} {item.PayerName} {payee?.DisplayName} {item.Details} {item.StatusLabel}",
            Payment = item
        };
        return row;
    }

    /// <summary>
    /// A change of selection alters every Can* flag, so all of them are raised again.
    /// </summary>
    partial void OnSelectedChanged(PaymentRow? value) => NotifyCommands();
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnStatusFilterChanged(string value) => ApplyFilter();
}
