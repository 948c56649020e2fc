/*
 * Loads a dashboard snapshot from a local service and mirrors it into observable collections and
 * label properties for a WinUI view. LoadAsync cancels any earlier load, then either copies the
 * result in through ApplySnapshot or, on failure, sets an error and empties everything through
 * ClearLists. The Visibility properties are computed from collection counts, so NotifyLists must
 * run after every list change for bindings to update. Changing WorkloadDays raises the IsWorkload
 * flags and starts a new load.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Dashboard;
using EvvaTro.Core.Finance;
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly LocalDashboardService _dashboard;
    /// <summary>
    /// Replaced on every load; the token each load captures tells whether that load is still the
    /// latest.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public DashboardViewModel(LocalDashboardService? dashboard = null)
    {
        // With no service passed in, the shared LocalDashboardService.Current instance is used.
        _dashboard = dashboard ?? LocalDashboardService.Current;
    }

    public ObservableCollection<DashboardKpi> Kpis { get; } = new();
    public ObservableCollection<DashboardClientChip> Clients { get; } = new();
    public ObservableCollection<DashboardAttentionItem> Attention { get; } = new();
    public ObservableCollection<DashboardUpcomingItem> Upcoming { get; } = new();
    public ObservableCollection<DashboardWorkloadItem> Workload { get; } = new();
    public ObservableCollection<ReceivableRow> Receivables { get; } = new();

    [ObservableProperty]
    private string statusText = "Отчёт по делам в работе";

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorText;

    [ObservableProperty]
    private int workloadDays = 7;

    [ObservableProperty]
    private string receivablesTotalLabel = "0 ₽";

    [ObservableProperty]
    private string receivablesOverdueLabel = "0 ₽";

    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ClientsVisibility =>
        Clients.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

    public Visibility AttentionEmptyVisibility =>
        Attention.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility UpcomingEmptyVisibility =>
        Upcoming.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility WorkloadEmptyVisibility =>
        Workload.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ReceivablesEmptyVisibility =>
        Receivables.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool IsWorkload7 => WorkloadDays == 7;
    public bool IsWorkload14 => WorkloadDays == 14;
    public bool IsWorkload30 => WorkloadDays == 30;

    public async Task LoadAsync()
    {
        // Cancelling the previous source first means an older call that finishes later sees its
        // token cancelled and returns without overwriting newer data.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;

        try
        {
            var snapshot = await _dashboard.LoadAsync(WorkloadDays, token);
            // Catches a cancellation that lands after the service returned without throwing.
            if (token.IsCancellationRequested)
                return;

            ApplySnapshot(snapshot);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать дашборд";
            // Emptying the lists keeps stale data from sitting next to the error message.
            ClearLists();
        }
        finally
        {
            // Only the latest load clears IsBusy, so a superseded call does not hide the busy
            // state of the newer one.
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            // ErrorVisibility is derived from ErrorText, so it is raised here for both the success
            // and the failure path.
            OnPropertyChanged(nameof(ErrorVisibility));
        }
    }

    public void Cancel()
    {
        _loadCancellation.Cancel();
    }

    public void SetWorkloadDays(int days)
    {
        // Other values are ignored. For example, SetWorkloadDays(10) leaves WorkloadDays at 7 and
        // starts no load.
        if (days is 7 or 14 or 30)
            WorkloadDays = days;
    }

    private void ApplySnapshot(DashboardSnapshot snapshot)
    {
        Replace(Kpis, snapshot.Kpis);
        Replace(Clients, snapshot.Clients);
        Replace(Attention, snapshot.Attention);
        Replace(Upcoming, snapshot.Upcoming);
        Replace(Workload, snapshot.Workload);

        Receivables.Clear();
        // Only the first five receivable rows are shown, while the two labels are taken from the
        // snapshot unchanged.
        foreach (var row in snapshot.Receivables.Rows.Take(5))
            Receivables.Add(row);

        ReceivablesTotalLabel = snapshot.Receivables.TotalLabel;
        ReceivablesOverdueLabel = snapshot.Receivables.OverdueLabel;
        StatusText = "Отчёт по делам в работе";

        // The Visibility getters read collection counts and raise nothing themselves, so they are
        // announced here.
        NotifyLists();
    }

    private void ClearLists()
    {
        Kpis.Clear();
        Clients.Clear();
        Attention.Clear();
        Upcoming.Clear();
        Workload.Clear();
        Receivables.Clear();
        ReceivablesTotalLabel = "0 ₽";
        ReceivablesOverdueLabel = "0 ₽";
        NotifyLists();
    }

    private void NotifyLists()
    {
        OnPropertyChanged(nameof(ClientsVisibility));
        OnPropertyChanged(nameof(AttentionEmptyVisibility));
        OnPropertyChanged(nameof(UpcomingEmptyVisibility));
        OnPropertyChanged(nameof(WorkloadEmptyVisibility));
        OnPropertyChanged(nameof(ReceivablesEmptyVisibility));
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        // Clears and then adds items one at a time, so bound views get a reset followed by one add
        // per item.
        target.Clear();
        foreach (var item in source)
            target.Add(item);
    }

    /// <summary>
    /// Generated hook that runs only when the value actually changes, so setting the same days
    /// again does not reload. The load is fire-and-forget, and its errors end up in ErrorText.
    /// </summary>
    partial void OnWorkloadDaysChanged(int value)
    {
        OnPropertyChanged(nameof(IsWorkload7));
        OnPropertyChanged(nameof(IsWorkload14));
        OnPropertyChanged(nameof(IsWorkload30));
        _ = LoadAsync();
    }
}
