/*
 * Loads the charges grouped into future invoices and exposes them, with their totals and
 * visibility flags, to a bound view. LoadAsync is the single entry point. It cancels any earlier
 * load, refreshes the session actor and fetches the queue from LocalFinanceService. It then
 * refills Items, restores the selection and writes the summary labels from BillingQueueTotals.
 * Each load owns a fresh CancellationTokenSource held in _loadCancellation, which Cancel also
 * signals, and only the load whose token is still current clears IsBusy.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using EvvaTro.App.Services;
using EvvaTro.Core.Finance;

using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

/// <summary>
/// «Готово к выставлению»: начисления, сгруппированные в будущие счета.
/// </summary>
public sealed partial class BillingQueueViewModel : ObservableObject
{
    private readonly LocalFinanceService _finance = LocalFinanceService.Current;
    /// <summary>
    /// Replaced on every LoadAsync, so the current instance always identifies the newest load.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<BillingQueueRow> Items { get; } = new();

    [ObservableProperty]
    public partial BillingQueueRow? Selected { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Загрузка…";

    /// <summary>
    /// Set only in the finally block of LoadAsync and announced there by OnPropertyChanged, because
    /// this setter raises nothing itself.
    /// </summary>
    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;

    public Visibility ListVisibility { get; private set; } = Visibility.Collapsed;

    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    [ObservableProperty]
    public partial string ReadyLabel { get; set; } = "—";

    [ObservableProperty]
    public partial string GroupsLabel { get; set; } = "—";

    [ObservableProperty]
    public partial string ChargesLabel { get; set; } = "—";

    /// <summary>
    /// Computed on each read. Its change notification is raised in the finally block of LoadAsync,
    /// after IsBusy and the actor may have changed.
    /// </summary>
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;

    public bool CanCollect => CanMutate && Selected is not null;

    public async Task LoadAsync()
    {
        // Cancelling before disposing lets a load still awaiting the old token stop, either at the
        // IsCancellationRequested check or through an OperationCanceledException.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;

        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            var rows = await _finance.ListBillingQueueAsync(token);

            // A newer load may have started while this fetch was in flight. Returning here keeps
            // its stale rows out of Items.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var keep = Selected?.Id;
            Items.Clear();
            foreach (var row in rows)
            {
                Items.Add(row);
            }

            // Keeps the previous row by Id while it is still queued, and otherwise falls back to
            // the first row. With Id 7 selected and rows 3, 7, 9 returned, 7 stays selected. If
            // only 3 and 9 come back, 3 is selected, and an empty queue gives null.
            Selected = keep is null
                ? Items.FirstOrDefault()
                : Items.FirstOrDefault(item => item.Id == keep) ?? Items.FirstOrDefault();

            var totals = BillingQueueTotals.Of(rows);
            ReadyLabel = totals.SumLabel;
            GroupsLabel = totals.Groups.ToString();
            ChargesLabel = totals.Charges.ToString();
            StatusText = rows.Count == 0 ? "Выставлять нечего" : $"{totals.Groups} будущих счетов";
        }
        catch (OperationCanceledException)
        {
            // Загрузку сменила более новая.
        }
        catch (Exception error)
        {
            ErrorText = error.Message;
            StatusText = "Не удалось прочитать очередь";
            // With the list cleared and ErrorText non-blank, the finally block collapses both the
            // list and the empty state, so only the error shows.
            Items.Clear();
        }
        finally
        {
            // CancellationToken equality compares their sources. Once a newer LoadAsync has
            // swapped _loadCancellation, this load leaves IsBusy to the newer one.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText)
                ? Visibility.Visible
                : Visibility.Collapsed;
            ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OnPropertyChanged(nameof(EmptyVisibility));
            OnPropertyChanged(nameof(ListVisibility));
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanMutate));
            OnPropertyChanged(nameof(CanCollect));
        }
    }

    /// <summary>Отменяет текущую загрузку.</summary>
    public void Cancel() => _loadCancellation.Cancel();

    partial void OnSelectedChanged(BillingQueueRow? value) => OnPropertyChanged(nameof(CanCollect));
}
