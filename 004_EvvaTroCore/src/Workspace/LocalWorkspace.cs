using System.Text.Json;
using EvvaTro.Core.Monitoring;

namespace EvvaTro.Core.Workspace;

/// <summary>
/// The open workspace: one SQLite file that every service reads and writes. A singleton that
/// outlives pages; its events may be raised from any thread.
/// </summary>
public sealed class LocalWorkspace
{
    public static LocalWorkspace Current { get; } = new();

    private long _generation;

    /// <summary>
    /// The current database path, set before the file is opened.
    /// </summary>
    public string FilePath { get; private set; } = DefaultPath;

    /// <summary>
    /// Changes with every open, even of the same path, so results of a previous open can be dropped.
    /// </summary>
    public long Generation => Interlocked.Read(ref _generation);

    public event EventHandler? PathChanged;
    public event EventHandler? DataChanged;

    private static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EvvaTro", "EvvaTro.dat");

    private static string PreferencesFile => AppDataFolder.File("workspace.json");

    /// <summary>
    /// Restores the last opened path, or the default one under the user's documents.
    /// </summary>
    public void LoadPreferences()
    {
        FilePath = DefaultPath;
        try
        {
            if (!File.Exists(PreferencesFile)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(PreferencesFile));
            if (document.RootElement.TryGetProperty("lastPath", out var last) && last.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(last.GetString()))
                FilePath = last.GetString()!;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Opens the file at FilePath and creates or completes its schema. Only the default file is
    /// created here: a last file that was moved away gives «Файл базы не найден».
    /// </summary>
    public async Task EnsureReadyAsync(CancellationToken cancellationToken)
    {
        await OpenAsync(FilePath, create: FilePath == DefaultPath, cancellationToken).ConfigureAwait(false);
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Opens an existing file (create false) or a new empty one (create true), waiting until
    /// monitoring leaves the current file; then reloads monitoring for the new file, raises
    /// PathChanged and runs afterSwitch.
    /// </summary>
    public async Task SwitchAsync(string path, bool create, LocalCourtMonitoringService monitoring,
        CancellationToken cancellationToken, Func<Task> afterSwitch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (WorkspaceOperationGate.IsOpen)
            throw new InvalidOperationException("Дождитесь окончания синхронизации, затем откройте другую базу.");
        path = Path.GetFullPath(path);
        await monitoring.WithExclusiveDatabaseAsync(FilePath, async () =>
        {
            if (create) DeleteDatabaseFiles(path);
            await OpenAsync(path, create, cancellationToken).ConfigureAwait(false);
            FilePath = path;
            Interlocked.Increment(ref _generation);
            SavePreferences();
            return true;
        }, cancellationToken).ConfigureAwait(false);
        await monitoring.InitializeAsync(cancellationToken).ConfigureAwait(false);
        PathChanged?.Invoke(this, EventArgs.Empty);
        await afterSwitch().ConfigureAwait(false);
    }

    /// <summary>
    /// Raises DataChanged only while the same open is current, so work on a previous file
    /// reloads nothing.
    /// </summary>
    public void NotifyDataChanged(long generation)
    {
        if (generation == Generation) DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The name of a cloud-synced folder that holds the path, or null for a plain folder.
    /// </summary>
    public static string? CloudFolderName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var parts = Path.GetFullPath(path).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts.Take(parts.Length - 1))
        {
            var name = part.Trim();
            if (name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
            if (name.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase)) return "Dropbox";
            if (name.Equals("Google Drive", StringComparison.OrdinalIgnoreCase) || name.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase)
                || name.Equals("My Drive", StringComparison.OrdinalIgnoreCase) || name.Equals("Мой диск", StringComparison.OrdinalIgnoreCase))
                return "Google Диск";
            if (name.Equals("YandexDisk", StringComparison.OrdinalIgnoreCase) || name.Equals("Яндекс.Диск", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Yandex.Disk", StringComparison.OrdinalIgnoreCase))
                return "Яндекс.Диск";
            if (name.StartsWith("iCloudDrive", StringComparison.OrdinalIgnoreCase) || name.Equals("iCloud Drive", StringComparison.OrdinalIgnoreCase))
                return "iCloud";
            if (name.Equals("Mail.Ru Cloud", StringComparison.OrdinalIgnoreCase) || name.Equals("Облако Mail.Ru", StringComparison.OrdinalIgnoreCase))
                return "Облако Mail.Ru";
        }
        return null;
    }

    private static async Task OpenAsync(string path, bool create, CancellationToken cancellationToken)
    {
        if (!create && !File.Exists(path))
            throw new FileNotFoundException("Файл базы не найден: " + path, path);
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            await WorkspaceSchema.EnsureAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Не удалось открыть базу «" + path + "»: " + ex.Message, ex);
        }
    }

    private static void DeleteDatabaseFiles(string path)
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
            if (File.Exists(file)) File.Delete(file);
    }

    private void SavePreferences()
    {
        try
        {
            Directory.CreateDirectory(AppDataFolder.Path);
            File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(new Dictionary<string, string> { ["lastPath"] = FilePath }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
