/*
 * Queues finance commands into SYNC_OUTBOX inside the caller's write transaction, and turns queued
 * commands not yet done into a status label for each record. EnqueueAsync does nothing unless a
 * sync workspace exists and is not off. PendingLabelsAsync reads the same table on its own
 * connection.
 */
using System.Text.Json;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Finance;

/// <summary>
/// Money commands (post, cancel, allocate, release, issue, sign) for the server, queued in
/// SYNC_OUTBOX beside the plain record edits; only a workspace bound to Soltedex queues them.
/// </summary>
public static class FinanceCommandStore
{
    /// <summary>
    /// Maps a command code to the noun used in labels; an unknown code is shown as it is.
    /// </summary>
    private static readonly Dictionary<string, string> Nouns = new()
    {
        ["post"] = "проведение", ["cancel"] = "отмена", ["allocate"] = "разнесение", ["release"] = "снятие разнесения",
        ["issue"] = "выставление", ["sign"] = "подписание",
    };

    /// <summary>
    /// Runs on the caller's connection and transaction, so the queued command commits or rolls back
    /// together with the record change.
    /// </summary>
    internal static async Task EnqueueAsync(SqliteConnection connection, SqliteTransaction transaction, string entityKind, string table, string guid,
        string command, IReadOnlyDictionary<string, object?> payload, CancellationToken cancellationToken)
    {
        var workspace = await SyncWorkspaceStore.LoadAsync(connection, cancellationToken, transaction).ConfigureAwait(false);
        if (workspace is null || workspace.State == SyncWorkspaceState.Off) return;
        // baseUsn is the record's current usn when that is a non-negative integer, otherwise null.
        // The table name goes into a quoted identifier, not a parameter.
        var usn = await LocalRows.ScalarAsync(connection, transaction, $"SELECT usn FROM \"{table}\" WHERE guid = $guid;", cancellationToken, ("$guid", guid))
            .ConfigureAwait(false) is long value && value >= 0 ? (object)value : null;
        var now = LocalRows.Now;
        // Each row starts pending, with no attempts and nextAttemptAt equal to its creation time.
        await LocalRows.ExecuteAsync(connection, transaction, """
            INSERT INTO SYNC_OUTBOX (operationId, entityKind, entityGuid, mutation, payload, baseUsn, command, state, attempts, created, nextAttemptAt)
            VALUES ($id, $kind, $guid, 'command', $payload, $base, $command, 'pending', 0, $now, $now);
            """, cancellationToken, ("$id", Guid.NewGuid().ToString()), ("$kind", entityKind), ("$guid", guid),
            ("$payload", JsonSerializer.Serialize(payload)), ("$base", usn), ("$command", command), ("$now", now)).ConfigureAwait(false);
    }

    /// <summary>Records of a kind with a command not yet confirmed by the server: guid → what waits.</summary>
    public static async Task<IReadOnlyDictionary<string, string>> PendingLabelsAsync(string databasePath, string entityKind, CancellationToken cancellationToken)
    {
        await using var connection = await LocalRows.OpenAsync(databasePath, cancellationToken).ConfigureAwait(false);
        // Ordered by id, so a later command for the same record overwrites an earlier one. A
        // pending "post" followed by a failed "cancel" yields "Сервер не принял: отмена". Done
        // rows and rows without a command are skipped.
        var rows = await LocalRows.QueryAsync(connection, null, """
            SELECT entityGuid, command, state FROM SYNC_OUTBOX
             WHERE entityKind = $kind AND COALESCE(command, '') <> '' AND state <> 'done' ORDER BY id;
            """, row => (Guid: row.Str("entityGuid"), Command: row.Str("command"), State: row.Str("state")), cancellationToken, ("$kind", entityKind)).ConfigureAwait(false);
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (guid, command, state) in rows)
        {
            var noun = Nouns.GetValueOrDefault(command, command);
            // The states failed and blocked read as rejected; every other state that is not done
            // reads as waiting.
            labels[guid] = state is "failed" or "blocked" ? "Сервер не принял: " + noun : "Ждёт отправки: " + noun;
        }
        return labels;
    }
}
