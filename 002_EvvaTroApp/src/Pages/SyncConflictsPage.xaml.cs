/*
 * Shows the open sync conflicts and rejected edits for the current workspace file, and lets the
 * user resolve a conflict either way or discard a rejected edit. ReloadAsync reads both lists and
 * records in _loadedPath which file they came from. The action handlers check that record against
 * the current file before acting, then reload. Every failure is shown as a dialog rather than
 * thrown.
 */
using System;
using System.Threading.Tasks;
using EvvaTro.App.Services;
using EvvaTro.Core.Workspace;
using EvvaTro.Soltedex;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

public sealed partial class SyncConflictsPage : Page
{
    /// <summary>
    /// Path of the file the displayed lists were read from. It stays null until the first reload
    /// completes and is set only when the workspace did not change while the lists were being read.
    /// </summary>
    string? _loadedPath;

    public SyncConflictsPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The reload is not awaited. ReloadAsync catches its own exceptions, so navigation is
        // never blocked or faulted by it.
        _ = ReloadAsync();
    }

    async Task ReloadAsync()
    {
        try
        {
            var path = LocalWorkspace.Current.FilePath;
            // Each query opens and disposes its own connection inside a separate DatabaseWork run,
            // with both runs using the same captured path.
            var conflicts = await DatabaseWork.RunAsync(async token =>
            {
                await using var connection = SoltedexSyncKit.OpenWorkspace(path);
                return await SyncConflictResolver.ListOpenAsync(connection, token);
            });
            var rejected = await DatabaseWork.RunAsync(async token =>
            {
                await using var connection = SoltedexSyncKit.OpenWorkspace(path);
                return await DiscardEdit.ListAsync(connection, token);
            });
            // If the user switched workspace while the queries ran, the results are dropped and
            // the lists keep their previous contents.
            if (path != LocalWorkspace.Current.FilePath) return;
            _loadedPath = path;
            ConflictList.ItemsSource = conflicts;
            RejectedList.ItemsSource = rejected;
        }
        catch (Exception exception)
        {
            await AppDialogs.TipAsync(XamlRoot, "Не удалось прочитать расхождения", exception.Message);
        }
    }

    async void KeepMine_Click(object sender, RoutedEventArgs e) => await ResolveAsync(true);

    async void KeepServer_Click(object sender, RoutedEventArgs e) => await ResolveAsync(false);

    async Task ResolveAsync(bool keepMine)
    {
        if (ConflictList.SelectedItem is not SyncConflictRow row) return;
        try
        {
            // The path is captured before the coordinator runs, so the callback compares the file
            // it receives with the file the user was actually looking at.
            var loadedPath = _loadedPath;
            await SyncCoordinator.Current.RunOperationAsync(async (path, progress, token) =>
            {
                if (path != loadedPath)
                    throw new InvalidOperationException("База изменилась. Обновите список расхождений.");
                await using var connection = SoltedexSyncKit.OpenWorkspace(path);
                await SyncConflictResolver.ResolveAsync(connection, row.Id, keepMine, token);
                return true;
            });
            // The resolved row should leave the open list only after this refresh.
            await ReloadAsync();
        }
        catch (Exception exception)
        {
            await AppDialogs.TipAsync(XamlRoot, "Не удалось разрешить расхождение", exception.Message);
        }
    }

    async void Discard_Click(object sender, RoutedEventArgs e)
    {
        if (RejectedList.SelectedItem is not RejectedEditRow row) return;
        try
        {
            // Operation ids are only meaningful in the file the lists were read from.
            if (_loadedPath != LocalWorkspace.Current.FilePath)
                throw new InvalidOperationException("База изменилась. Обновите список отклонённых правок.");
            await SyncCoordinator.Current.DiscardRejectedAsync(row.OperationId);
            await ReloadAsync();
        }
        catch (Exception exception)
        {
            await AppDialogs.TipAsync(XamlRoot, "Не удалось отменить правку", exception.Message);
        }
    }
}
