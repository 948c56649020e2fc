/*
 * Keeps the local bookkeeping of synchronization in four SQLite tables, each method running one
 * parameterized command on the caller's connection and, where offered, transaction. SyncStateStore
 * keeps each resource feed's cursor and a sticky flag for a finished first download. SyncBase
 * holds each row's last server version as JSON for three-way merges, captured before the first
 * local edit and replaced or removed as the server sends new versions. FieldAuthority records
 * which (table, guid, column) triples the server has supplied a value for.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Sync;

/// <summary>
/// Per-resource feed state in SYNC_STATE: the cursor and whether the first download finished.
/// </summary>
public static class SyncStateStore
{
    /// <summary>
    /// Pass the transaction when the caller has one open on this connection; Microsoft.Data.Sqlite
    /// rejects a command that lacks it.
    /// </summary>
    public static async Task<SyncState> LoadAsync(SqliteConnection connection, SyncResource resource, CancellationToken cancellationToken, SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT cursor, snapshotDone FROM SYNC_STATE WHERE resource = $resource;";
        command.Parameters.AddWithValue("$resource", SyncResourcesCatalog.PathKey(resource));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // A resource with no row gets a default state: no cursor and the snapshot not done, so its
        // feed starts from the beginning.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return new SyncState();
        return new SyncState { Cursor = reader.IsDBNull(0) ? null : reader.GetString(0), SnapshotDone = reader.GetInt64(1) != 0 };
    }

    /// <summary>Saves the cursor after a page; snapshotDone once set stays set.</summary>
    public static async Task SaveAsync(SqliteConnection connection, SyncResource resource, string? cursor, bool snapshotDone,
        CancellationToken cancellationToken, SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The cursor and lastPulledAt are overwritten on every save, but MAX keeps snapshotDone at
        // 1 once it has been 1. A later save with snapshotDone false cannot undo a finished
        // download.
        command.CommandText = """
            INSERT INTO SYNC_STATE (resource, cursor, snapshotDone, lastPulledAt) VALUES ($resource, $cursor, $done, $now)
            ON CONFLICT(resource) DO UPDATE SET cursor = excluded.cursor, lastPulledAt = excluded.lastPulledAt,
                snapshotDone = MAX(SYNC_STATE.snapshotDone, excluded.snapshotDone);
            """;
        command.Parameters.AddWithValue("$resource", SyncResourcesCatalog.PathKey(resource));
        // A null cursor is stored as SQL NULL, which LoadAsync reads back as null.
        command.Parameters.AddWithValue("$cursor", (object?)cursor ?? DBNull.Value);
        command.Parameters.AddWithValue("$done", snapshotDone ? 1 : 0);
        // lastPulledAt is Unix seconds in UTC.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares only the count of finished rows with PullOrder's length, not which resources they
    /// are. Runs outside any transaction.
    /// </summary>
    public static async Task<bool> AllSnapshotsDoneAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM SYNC_STATE WHERE snapshotDone = 1;";
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture)
            >= SyncResourcesCatalog.PullOrder.Count;
    }

    /// <summary>Clears the cursor and the finished flag, so the resource downloads again.</summary>
    public static async Task ResetFeedAsync(SqliteConnection connection, SyncResource resource, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Deleting the row rather than clearing its columns also drops the sticky snapshotDone
        // flag, which an upsert through SaveAsync could not clear.
        command.CommandText = "DELETE FROM SYNC_STATE WHERE resource = $resource;";
        command.Parameters.AddWithValue("$resource", SyncResourcesCatalog.PathKey(resource));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The three-way-merge baseline per (table, guid): the row as the server last gave it, keyed by
/// local column. A value that cannot be kept as JSON is stored as "sync_base:blob".
/// </summary>
public static class SyncBase
{
    /// <summary>
    /// Returns null when no baseline row exists. The values come back boxed by JsonBox as string,
    /// long, double, bool or null.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, object>?> TryLoadAsync(SqliteConnection connection, SqliteTransaction? transaction,
        string table, string guid, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT row FROM SYNC_BASE WHERE tableName = $table AND guid = $guid;";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$guid", guid);
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string json) return null;
        using var document = JsonDocument.Parse(json);
        // The dictionary uses ordinal, case-sensitive keys, so column names must be looked up
        // exactly as they were stored.
        return JsonBox.ToDictionary(document.RootElement)!;
    }

    /// <summary>
    /// Replaces any existing baseline outright with the caller's JSON. This differs from
    /// CaptureAsync, which keeps the first one.
    /// </summary>
    public static async Task RebaseAsync(SqliteConnection connection, SqliteTransaction? transaction, string table, string guid,
        string rowJson, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT OR REPLACE INTO SYNC_BASE (tableName, guid, row) VALUES ($table, $guid, $row);";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$row", rowJson);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting a baseline that does not exist is not an error.
    /// </summary>
    public static async Task DeleteAsync(SqliteConnection connection, SqliteTransaction? transaction, string table, string guid, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM SYNC_BASE WHERE tableName = $table AND guid = $guid;";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$guid", guid);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Before the first local edit of a clean synchronized row, keeps the row as it is (the
    /// server's version) as the baseline; does nothing for a dirty or never-synchronized row. A
    /// child row (no usn of its own) counts as synchronized while it is clean.
    /// </summary>
    public static async Task CaptureAsync(SqliteConnection connection, SqliteTransaction? transaction, string table, string guid,
        CancellationToken cancellationToken, bool child = false)
    {
        // Captures nothing unless the row is clean, with isChanged null or 0. For a top-level row,
        // usn must also be at least 0; a null usn counts as never synchronized.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table name is placed into the SQL text as a quoted identifier, because SQLite
        // parameters cannot stand for identifiers.
        command.CommandText = $"SELECT * FROM \"{table}\" WHERE guid = $guid AND COALESCE(isChanged, 0) = 0"
            + (child ? ";" : " AND COALESCE(usn, -1) >= 0;");
        command.Parameters.AddWithValue("$guid", guid);
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // No matching row means the row is dirty, unsynchronized or missing, and no baseline
            // is written.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return;
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i) is byte[] ? "sync_base:blob" : reader.GetValue(i);
        }
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // INSERT OR IGNORE keeps an existing baseline, so later edits before the next rebase do
        // not overwrite the server's version.
        insert.CommandText = "INSERT OR IGNORE INTO SYNC_BASE (tableName, guid, row) VALUES ($table, $guid, $row);";
        insert.Parameters.AddWithValue("$table", table);
        insert.Parameters.AddWithValue("$guid", guid);
        insert.Parameters.AddWithValue("$row", JsonSerializer.Serialize(row));
        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Fields sent only once the server has supplied a value for them (availability and access
/// fields), per row.
/// </summary>
public static class FieldAuthority
{
    /// <summary>
    /// Marking the same column twice is harmless; the duplicate insert is ignored.
    /// </summary>
    public static async Task MarkAsync(SqliteConnection connection, SqliteTransaction? transaction, string table, string guid, string column, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT OR IGNORE INTO SYNC_FIELD_AUTHORITY (tableName, guid, columnName) VALUES ($table, $guid, $column);";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$column", column);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// SQLite returns EXISTS as an integer 0 or 1, converted here to bool.
    /// </summary>
    public static async Task<bool> IsMarkedAsync(SqliteConnection connection, SqliteTransaction? transaction, string table, string guid, string column, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM SYNC_FIELD_AUTHORITY WHERE tableName = $table AND guid = $guid AND columnName = $column);";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$column", column);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 0;
    }
}
