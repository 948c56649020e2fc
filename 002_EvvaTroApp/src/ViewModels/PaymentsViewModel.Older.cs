/*
 * Keeps the payments page's list in step with the payment service. Loading, creating and deleting
 * all follow one path: cancel whatever operation is still running, refresh the session's acting
 * person, read the whole list again into _all, then rebuild the visible Items through ApplyFilter.
 * Typing in the search box only filters the cached rows again and does not read. The visibility,
 * title and status values are plain properties, so ApplyFilter and the finally blocks raise their
 * change notices by hand. Errors from the service end up in ErrorText instead of leaving the
 * method.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Clients;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class PaymentsViewModel : ObservableObject {
    /// <summary>
    /// Defaults to the shared LocalPaymentService.Current when no service is passed in.
    /// </summary>
    private readonly LocalPaymentService _payments;
    /// <summary>
    /// Every row from the last successful read, before the search filter; Items is always rebuilt
    /// from this list.
    /// </summary>
    private readonly List<PaymentRow> _all = [];
    /// <summary>
    /// Belongs to the newest operation. Each operation swaps in a new source, so an older call sees
    /// cancellation and its finally block can tell that it is no longer the latest.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<PaymentRow> Items { get; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Загрузка…";

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    public Visibility ListVisibility { get; private set; }

    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;

    /// <summary>
    /// Computed from ErrorText, so every operation raises its change notice in finally.
    /// </summary>
    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Announced again after each operation, because each one calls RefreshActorAsync first.
    /// </summary>
    public bool CanAdd => AppSession.Current.HasActor;

    public string EmptyTitle => string.IsNullOrWhiteSpace(SearchText)
        ? "Платежей нет"
        : "Ничего не найдено";

    public string EmptyMessage => string.IsNullOrWhiteSpace(SearchText)
        ? "Добавьте первый платёж от имени записывающей карточки."
        : "Измените поиск или создайте платёж вручную.";

    public PaymentsViewModel(LocalPaymentService? payments = null) {
        _payments = payments ?? LocalPaymentService.Current;
    }

    public Task LoadAsync() => LoadCoreAsync();

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508", Justification = "Canceled load callers race cancellation state")]
    public async Task CreateAsync(
        string title,
        decimal amount,
        DateOnly? date,
        string? payerGuid,
        string? note) {
        // Cancels and disposes the previous operation's source. That call then stops through
        // OperationCanceledException or the token check and leaves the list alone.
        await _loadCancellation.CancelAsync();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;
        try {
            // The actor is refreshed before RequireActor reads CurrentPersonGuid.
            await AppSession.Current.RefreshActorAsync(token);
            await _payments.CreateAsync(
                new PaymentModel { Title = title, Amount = amount, PaymentDate = date, PayerGuid = payerGuid, Note = note },
                RequireActor(),
                LocalWorkspace.Current.FilePath,
                token);
            // The whole list is read again after the write, so the page shows what the service now
            // holds.
            var loaded = await _payments.ListAsync(token);
            // A newer operation started while this one was waiting. Its results win, and these are
            // dropped.
            if (token.IsCancellationRequested) {
                return;
            }

            _all.Clear();
            _all.AddRange(loaded.Select(ToRow));
            ApplyFilter();
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            ErrorText = ex.Message;
            StatusText = "Платёж не записан";
        } finally {
            // Only the latest operation clears IsBusy. Example: a load is still waiting when a
            // create starts; the load's token no longer matches, so IsBusy stays true until the
            // create finishes.
            if (token == _loadCancellation.Token) { IsBusy = false; }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanAdd));
        }
    }

    /// <summary>
    /// Cancels the current operation without replacing its source; the next operation replaces it.
    /// </summary>
    public void Cancel() => _loadCancellation.Cancel();

    public async Task DeleteAsync(string paymentGuid) {
        // Thrown before any state changes, so IsBusy and ErrorText are left untouched.
        if (string.IsNullOrWhiteSpace(paymentGuid)) {
            throw new InvalidOperationException("Не выбран платёж для удаления.");
        }

        await _loadCancellation.CancelAsync();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;
        try {
            await AppSession.Current.RefreshActorAsync(token);
            await _payments.DeleteAsync(paymentGuid, RequireActor(), LocalWorkspace.Current.FilePath, token);
            var loaded = await _payments.ListAsync(token);
            if (token.IsCancellationRequested) {
                return;
            }

            _all.Clear();
            _all.AddRange(loaded.Select(ToRow));
            ApplyFilter();
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            ErrorText = ex.Message;
            StatusText = "Платёж не удалён";
        } finally {
            if (token == _loadCancellation.Token) { IsBusy = false; }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanAdd));
        }
    }

    private async Task LoadCoreAsync() {
        await _loadCancellation.CancelAsync();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;
        try {
            await AppSession.Current.RefreshActorAsync(token);
            var loaded = await _payments.ListAsync(token);
            if (token.IsCancellationRequested) {
                return;
            }

            _all.Clear();
            _all.AddRange(loaded.Select(ToRow));
            ApplyFilter();
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать платежи";
            // A failed read empties the list, so old rows are not shown beside the error. Create
            // and delete keep the rows they had.
            _all.Clear();
            ApplyFilter();
        } finally {
            if (token == _loadCancellation.Token) { IsBusy = false; }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanAdd));
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508", Justification = "WinUI Visibility is a dependency-property struct")]
    private void ApplyFilter() {
        // Matches as a case-insensitive substring under the current culture against each row's
        // SearchText; a blank query keeps all rows.
        var query = SearchText.Trim();
        IEnumerable<PaymentRow> filtered = _all;
        if (query.Length > 0) {
            filtered = filtered.Where(row =>
                row.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        }

        var rows = filtered.ToList();
        Items.Clear();
        foreach (var row in rows) {
            Items.Add(row);
        }

        // Example: nothing loaded, no search and no error gives "Платежей пока нет". Three
        // payments loaded with a search that matches none gives "3 платежей", because the count is
        // _all, not the filtered rows. Any error gives the read-failure text.
        StatusText = Items.Count == 0 && string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(ErrorText)
            ? "Платежей пока нет"
            : string.IsNullOrWhiteSpace(ErrorText)
                ? $"{_all.Count} платежей"
                : "Не удалось прочитать платежи";
        // The empty state only shows without an error; the error panel covers that case.
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    /// <summary>
    /// The exception is caught by the calling operation and shown in ErrorText.
    /// </summary>
    private static string RequireActor()
        => AppSession.Current.CurrentPersonGuid
            ?? throw new InvalidOperationException("Сначала выберите «Я в этой базе» в настройках — карточку человека, от имени которой идут записи.");

    private PaymentRow ToRow(Payment payment) {
        // Falls back from the name to the guid and then to placeholder text; the same values go
        // into SearchText.
        var payer = payment.PayerName ?? payment.PayerGuid ?? "Плательщик не задан";
        var payee = payment.PayeeName ?? payment.PayeeGuid ?? "Нет повода";
        // SearchText carries the date as yyyy-MM-dd and the amount in invariant form, e.g.
        // 1500.50m becomes "1500.50", so a search matches those forms and not the displayed
        // labels.
        return new PaymentRow {
            Guid = payment.Guid,
            Title = payment.Title,
            PayerName = payer,
            PayerAvatarUrl = ClientAvatar.AbsoluteUri(payment.PayerAvatarUrl),
            PayeeName = payee,
            SumLabel = FormatMoney(payment.Amount),
            AllocatedLabel = payment.AllocatedAmount is null ? "распределение не задано" : FormatMoney(payment.AllocatedAmount.Value),
            Status = payment.Status,
            StatusLabel = StatusLabel(payment.Status),
            DateLabel = DateLabel(payment.PaymentDate),
            Payment = payment,
            SearchText = string.Join(' ', payment.Title, payer, payee, payment.Status, payment.PaymentDate?.ToString("yyyy-MM-dd"), payment.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
    }

    /// <summary>
    /// Russian grouping with two decimals, e.g. 1500.5 shows as "1 500,50 ₽".
    /// </summary>
    private static string FormatMoney(decimal value)
        => value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";

    /// <summary>
    /// Any status not listed, including an empty one, shows as not allocated.
    /// </summary>
    private static string StatusLabel(string value) => value switch {
        "allocated" => "Распределён",
        "returned" => "Возврат",
        "written_off" => "Списан",
        _ => "Не распределён",
    };

    private static string DateLabel(DateOnly? value) => value?.ToString("dd.MM.yyyy") ?? "дата не задана";

    /// <summary>
    /// Runs on every change of SearchText and filters the cached rows without reading from the
    /// service.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
}
