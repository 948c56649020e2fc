/*
 * Manages the app's workspace database file from the UI: it readies the current workspace, starts
 * court monitoring, switches to another file and opens the file's folder in the shell. Both pick
 * methods run the same chain: a system file picker, then a warning if the path is in a cloud
 * folder, then SwitchAsync, with create set only by the save picker. The workspace work goes
 * through DatabaseWork.RunAsync. After it, the session gets the new workspace and then refreshes
 * its actor, in that order.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvvaTro.App.Services;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Workspace;
using Windows.Storage;
using Windows.System;

namespace EvvaTro.App.Services;

public static class WorkspaceController
{
	public static async Task InitializeAsync(CancellationToken cancellationToken = default)
	{
		await DatabaseWork.RunAsync(LocalWorkspace.Current.EnsureReadyAsync, cancellationToken);
		AppSession.Current.ApplyWorkspace(LocalWorkspace.Current);
		await AppSession.Current.RefreshActorAsync(cancellationToken);
	}

	/// <summary>
	/// Cancellation and every other exception from monitoring startup stop here, so callers never
	/// see them.
	/// </summary>
	public static async Task StartMonitoringAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			await LocalCourtMonitoringService.Current.InitializeAsync(cancellationToken);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception)
		{
		}
	}

	public static async Task SwitchAsync(string path, bool create, CancellationToken cancellationToken = default)
	{
		// Captured before the first await, so the callback below runs its session updates on the
		// calling thread's context. FromCurrentSynchronizationContext throws if the caller has no
		// synchronization context.
		var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

		// The callback returns the unwrapped inner task, so the switch can await it until
		// RefreshActorAsync finishes, not just until it starts.
		await DatabaseWork.RunAsync(token => LocalWorkspace.Current.SwitchAsync(
			path,
			create,
			LocalCourtMonitoringService.Current,
			token,
			() => Task.Factory
				.StartNew(async () =>
				{
					AppSession.Current.ApplyWorkspace(LocalWorkspace.Current);
					await AppSession.Current.RefreshActorAsync();
				}, CancellationToken.None, TaskCreationOptions.DenyChildAttach, uiScheduler)
				.Unwrap()), cancellationToken);
	}

	public static async Task<bool> PickAndOpenAsync(Window window)
	{
		var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(window.AppWindow.Id)
		{
			SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
		};
		picker.FileTypeFilter.Add(".dat");
		picker.FileTypeFilter.Add(".db");
		picker.FileTypeFilter.Add(".sqlite");
		// The "*" entry lets files with any other extension be chosen too.
		picker.FileTypeFilter.Add("*");

		var file = await picker.PickSingleFileAsync();
		// A cancelled picker gives null, which is reported as false without switching.
		if (file is null || string.IsNullOrWhiteSpace(file.Path))
		{
			return false;
		}

		if (!await ConfirmCloudFolderAsync(window, file.Path))
		{
			return false;
		}

		await SwitchAsync(file.Path, create: false);
		return true;
	}

	public static async Task<bool> PickAndCreateAsync(Window window)
	{
		var picker = new Microsoft.Windows.Storage.Pickers.FileSavePicker(window.AppWindow.Id)
		{
			SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
			SuggestedFileName = "FenvoVex B2",
			DefaultFileExtension = ".dat"
		};
		picker.FileTypeChoices.Add("База FenvoVex B2", new List<string> { ".dat" });
		picker.FileTypeChoices.Add("База SQLite", new List<string> { ".db" });

		var file = await picker.PickSaveFileAsync();
		if (file is null || string.IsNullOrWhiteSpace(file.Path))
		{
			return false;
		}

		if (!await ConfirmCloudFolderAsync(window, file.Path))
		{
			return false;
		}

		await SwitchAsync(file.Path, create: true);
		return true;
	}

	private static async Task<bool> ConfirmCloudFolderAsync(Window window, string path)
	{
		var cloudFolder = LocalWorkspace.CloudFolderName(path);
		// With no cloud folder, or no XamlRoot to host a dialog, the file opens without asking.
		if (cloudFolder is null || window.Content.XamlRoot is null)
		{
			return true;
		}

		var dialog = new ContentDialog
		{
			Title = "Файл в папке " + cloudFolder,
			Content = "База открывается на месте, и рядом с ней появятся служебные файлы -wal и -shm. "
				+ "Клиент облака выгружает их по отдельности — при работе с двух устройств или обрыве "
				+ "синхронизации база может испортиться.\n\n"
				+ "Надёжнее держать базу в обычной папке (например, «Документы» вне облака) "
				+ "и делать резервные копии.\n\n" + path,
			PrimaryButtonText = "Всё равно открыть",
			CloseButtonText = "Отмена",
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = window.Content.XamlRoot
		};

		// Only the primary button opens the file; Close is the default button.
		return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary;
	}

	public static async Task OpenFolderAsync()
	{
		var directory = Path.GetDirectoryName(LocalWorkspace.Current.FilePath);
		if (string.IsNullOrWhiteSpace(directory))
		{
			return;
		}

		// Recreates a deleted folder, since GetFolderFromPathAsync fails on a missing path.
		Directory.CreateDirectory(directory);
		var folder = await StorageFolder.GetFolderFromPathAsync(directory);
		await Launcher.LaunchFolderAsync(folder);
	}
}
