/*
 * Loads the receivables snapshot, made of rows reported as counterparties plus aging buckets, and
 * exposes it with totals and visibility flags to a bound view. LoadAsync cancels any earlier load,
 * refreshes the session actor and fetches from LocalFinanceService. It then refills Items and
 * Aging, restores the selection and copies the summary labels from the snapshot. Every load owns a
 * new CancellationTokenSource in _loadCancellation, which Cancel shares, and only the load whose
 * token is still current resets IsBusy. The visibility and permission flags are plain properties,
 * so their notifications are raised by hand in the finally block.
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
/// «Дебиторка» со старением.
/// </summary>
public sealed partial class ReceivablesViewModel : ObservableObject
{
    private readonly LocalFinanceService _finance = LocalFinanceService.Current;
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<ReceivableRow> Items { get; } = new();

    /// <summary>
    /// Refilled from snapshot.Aging in the same pass as Items and cleared alongside it on error, so
    /// both are replaced together.
    /// </summary>
    public ObservableCollection<AgingBucketRow> Aging { get; } = new();

    [ObservableProperty]
    public partial ReceivableRow? Selected { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Загрузка…";

    public Visibility EmptyVisibility { get; private set; } = Visibility.Collapsed;

    public Visibility ListVisibility { get; private set; } = Visibility.Collapsed;

    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    [ObservableProperty]
    public partial string TotalLabel { get; set; } = "—";

    [ObservableProperty]
    public partial string OverdueLabel { get; set; } = "—";

    [ObservableProperty]
    public partial string CurrentLabel { get; set; } = "—";

    [ObservableProperty]
    public partial string ChargesLabel { get; set; } = "—";

    [ObservableProperty]
    public partial string OverdueShareLabel { get; set; } = "";

    [ObservableProperty]
    public partial string CurrentHint { get; set; } = "срок ещё не наступил";

    [ObservableProperty]
    public partial string ChargesHint { get; set; } = "не оплачено";

    /// <summary>
    /// Computed on each read and re-announced at the end of every load, since both the actor and
    /// IsBusy can change there.
    /// </summary>
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;

    public bool CanPaySelected => CanMutate && Selected is not null;

    public async Task LoadAsync()
    {
        // Cancelling the previous source before disposing it makes an older load still in flight
        // stop instead of overwriting this one.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;

        try
        {
            await AppSession.Current.RefreshActorAsync(token);
            var snapshot = await _finance.ListReceivablesAsync(token);

            // Guards against a newer load having started during the fetch, so superseded data
            // never reaches the collections.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var keep = Selected?.Id;
            Items.Clear();
            foreach (var row in snapshot.Rows)
            {
                Items.Add(row);
            }

            Aging.Clear();
            foreach (var bucket in snapshot.Aging)
            {
                Aging.Add(bucket);
            }

            // Restores the previous selection by Id when that row survived. With Id 7 selected and
            // rows 3, 7 returned, 7 stays selected. If only 3 returns, 3 is selected, and with no
            // rows Selected becomes null.
            Selected = keep is null
                ? Items.FirstOrDefault()
                : Items.FirstOrDefault(item => item.Id == keep) ?? Items.FirstOrDefault();

            TotalLabel = snapshot.TotalLabel;
            OverdueLabel = snapshot.OverdueLabel;
            CurrentLabel = snapshot.CurrentLabel;
            ChargesLabel = snapshot.UnpaidChargeCount.ToString();
            // The share text appears only when the portfolio total is positive. With Total 0 the
            // label stays empty instead of showing a percentage.
            OverdueShareLabel = snapshot.Total > 0L
                ? $"{snapshot.OverdueSharePercent} % портфеля"
                : "";
            // The hints are rewritten to the same values the properties start with, so every
            // successful load leaves them in a known state.
            CurrentHint = "срок ещё не наступил";
            ChargesHint = "не оплачено";

            StatusText = snapshot.Rows.Count == 0
                ? "Задолженности нет"
                : $"{snapshot.Rows.Count} контрагентов";
        }
        catch (OperationCanceledException)
        {
            // Загрузку сменила более новая.
        }
        catch (Exception error)
        {
            ErrorText = error.Message;
            StatusText = "Не удалось прочитать дебиторку";
            // Both collections are emptied, so no partial data from an earlier load remains beside
            // the error message.
            Items.Clear();
            Aging.Clear();
        }
        finally
        {
            // Equal tokens mean no newer LoadAsync has replaced the source, so this load still
            // owns IsBusy and may clear it.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            // The empty state shows only when there are no rows and no error. With an error, both
            // the list and the empty state collapse and the error panel takes over.
            EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText)
                ? Visibility.Visible
                : Visibility.Collapsed;
            ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OnPropertyChanged(nameof(EmptyVisibility));
            OnPropertyChanged(nameof(ListVisibility));
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanMutate));
            OnPropertyChanged(nameof(CanPaySelected));
        }
    }

    /// <summary>Отменяет текущую загрузку.</summary>
    public void Cancel() => _loadCancellation.Cancel();

    /// <summary>
    /// Besides CanMutate, the selection is the only input to CanPaySelected, so the property is
    /// re-announced whenever it changes.
    /// </summary>
    partial void OnSelectedChanged(ReceivableRow? value) => OnPropertyChanged(nameof(CanPaySelected));
}
