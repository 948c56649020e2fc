/*
 * Loads inbox items from the local inbox service into a searchable, observable list and lets the
 * user record an outcome for an event, after which the list is reloaded. LoadAsync fills the
 * private _all cache, and ApplyFilter projects that cache into Items after each load and each
 * SearchText change. The computed visibility, title, message and CanMutate properties are raised
 * by hand, because nothing generated raises them. Each load replaces the previous load's
 * cancellation source, so only the most recent load may clear IsBusy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Inbox;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

public sealed partial class InboxViewModel : ObservableObject {
    private readonly LocalInboxService _inbox;
    /// <summary>
    /// Unfiltered result of the last successful load. It is cleared on failure so that earlier
    /// items are not shown beside an error.
    /// </summary>
    private readonly List<InboxItem> _all = [];
    /// <summary>
    /// Replaced on every LoadAsync call; its token identifies which load is the current one.
    /// </summary>
    private CancellationTokenSource _loadCancellation = new();

    public ObservableCollection<InboxItem> Items { get; } = [];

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

    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Depends on IsBusy and the session actor, neither of which raises this name, so LoadAsync and
    /// ApplyFilter notify it explicitly.
    /// </summary>
    public bool CanMutate => AppSession.Current.HasActor && !IsBusy;

    public string EmptyTitle => string.IsNullOrWhiteSpace(SearchText)
        ? "Инбокс пуст"
        : "Ничего не найдено";

    public string EmptyMessage {
        get {
            if (!string.IsNullOrWhiteSpace(SearchText)) {
                return "Измените поиск по делу, номеру или событию.";
            }

            return AppSession.Current.HasActor
                ? "Все прошедшие заседания разобраны — исходы зафиксированы."
                : "Сначала выберите в настройках карточку «Я в этой базе». Список при этом можно смотреть.";
        }
    }

    public InboxViewModel(LocalInboxService? inbox = null) {
        _inbox = inbox ?? LocalInboxService.Current;
    }

    public async Task LoadAsync() {
        // Cancelling the earlier source first makes an overlapping load stop, so its results
        // cannot overwrite the ones from this load.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;
        try {
            await AppSession.Current.RefreshActorAsync(token);
            var loaded = await _inbox.ListAsync(token);
            // A newer load or Cancel may have fired after the await finished; dropping the result
            // keeps the newer data.
            if (token.IsCancellationRequested) {
                return;
            }

            _all.Clear();
            _all.AddRange(loaded);
            ApplyFilter();
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            ErrorText = ex.Message;
            StatusText = "Не удалось прочитать инбокс";
            _all.Clear();
            ApplyFilter();
        } finally {
            // A superseded load leaves IsBusy set, because the load that replaced the source still
            // owns it.
            if (_loadCancellation.Token == token) { IsBusy = false; }
            OnPropertyChanged(nameof(ErrorVisibility));
            OnPropertyChanged(nameof(CanMutate));
        }
    }

    public void Cancel() => _loadCancellation.Cancel();

    public async Task ConfirmAsync(string eventGuid, string outcomeCode) {
        // RequireActor is evaluated before the service call. Without a chosen person it throws
        // before anything is written, and no reload happens.
        await _inbox.SetOutcomeAsync(eventGuid, outcomeCode, RequireActor(), LocalWorkspace.Current.FilePath);
        await LoadAsync();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508", Justification = "WinUI Visibility is a dependency-property struct")]
    private void ApplyFilter() {
        // A whitespace-only search trims to empty and shows every item.
        var query = SearchText.Trim();
        IEnumerable<InboxItem> filtered = _all;
        if (query.Length > 0) {
            filtered = filtered.Where(item =>
                item.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        }

        var items = filtered.ToList();
        Items.Clear();
        // Confirmation is offered only when an actor is chosen and there is no load error. The
        // flag is copied onto each item so that item templates can bind to it.
        var canConfirm = AppSession.Current.HasActor && string.IsNullOrWhiteSpace(ErrorText);
        foreach (var item in items) {
            item.CanConfirm = canConfirm;
            Items.Add(item);
        }

        // The count covers all loaded items, not just the filtered ones: 5 loaded with 2 matching
        // the search still reports 5 waiting. The all-done text appears only when there are no
        // items, no search and no error.
        StatusText = Items.Count == 0 && string.IsNullOrWhiteSpace(SearchText) && string.IsNullOrWhiteSpace(ErrorText)
            ? "Всё разобрано"
            : string.IsNullOrWhiteSpace(ErrorText)
                ? $"{_all.Count} ждут подтверждения"
                : "Не удалось прочитать инбокс";
        // The empty placeholder stays hidden on error so that the error panel shows alone.
        EmptyVisibility = Items.Count == 0 && string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Visible : Visibility.Collapsed;
        ListVisibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(CanMutate));
    }

    private static string RequireActor()
        => AppSession.Current.CurrentPersonGuid
            ?? throw new InvalidOperationException("Сначала выберите «Я в этой базе» в настройках — карточку человека, от имени которой идут записи.");

    /// <summary>
    /// Generated hook called on every SearchText change, so typing refilters the cached list
    /// without reloading it.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
}
