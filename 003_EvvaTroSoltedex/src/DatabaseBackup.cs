/*
 * Copies a SQLite database into a new file under the local application data folder using SQLite's
 * online backup, then runs an integrity check on the copy and returns its path. The source is
 * opened read-only, and the whole job runs on a thread-pool task.
 */
using Microsoft.Data.Sqlite;
namespace EvvaTro.Soltedex;
public static class DatabaseBackup {
    /// <summary>
    /// Task.Run keeps the synchronous BackupDatabase call off the caller's thread, and the token
    /// also stops the task if it is cancelled before it starts.
    /// </summary>
    public static Task<string> CreateAsync(string sourcePath, string reason, CancellationToken cancellationToken = default) =>
        Task.Run(() => CreateCoreAsync(sourcePath, reason, cancellationToken), cancellationToken);
    private static async Task<string> CreateCoreAsync(string sourcePath, string reason, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvaTro", "Backups");
        Directory.CreateDirectory(directory);
        // The name starts with the local time to the second, followed by the first 8 hex digits of
        // a new GUID, so two backups in the same second still get distinct names.
        var suffix = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        // A null reason becomes "backup", and characters not allowed in file names are dropped, so
        // "pre/sync" becomes "presync".
        var cleanReason = string.Concat((reason ?? "backup").Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)));
        var destination = Path.Combine(directory, suffix + "-" + cleanReason + ".dat");
        await using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourcePath, Mode = SqliteOpenMode.ReadOnly }.ToString());
        await source.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destination }.ToString());
        await target.OpenAsync(cancellationToken).ConfigureAwait(false);
        // BackupDatabase cannot be cancelled, so cancellation is only checked after the full copy
        // is done.
        source.BackupDatabase(target);
        cancellationToken.ThrowIfCancellationRequested();
        await using var check = target.CreateCommand();
        check.CommandText = "PRAGMA integrity_check;";
        var integrity = Convert.ToString(await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("Резервная копия не прошла проверку целостности: " + integrity);
        }
        return destination;
    }
}
