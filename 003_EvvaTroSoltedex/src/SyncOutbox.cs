/*
 * Keeps a SQLite-backed queue of outgoing sync operations in SYNC_OUTBOX, one row per queued
 * change to an entity identified by kind and guid. EnqueueAsync adds rows as 'pending' with zero
 * attempts and PendingAsync selects the rows a sender may try now. The Mark, Defer, Block and
 * Withdraw methods then move rows to 'done', 'conflict', 'failed', 'pending' or 'blocked'. Timing
 * lives in two Unix-second columns: nextAttemptAt per row, and retryNotBefore, which
 * RespectRetryAfterAsync raises on every pending or failed row and which PendingAsync treats as a
 * hold on the whole table. Rows with a non-empty command wait behind other open rows for the same
 * entity.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text;
using EvvaTro.Core;
using EvvaTro.Data;
using Microsoft.Data.Sqlite;
using System.Data;
using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using SqliteTransaction = Microsoft.Data.Sqlite.SqliteTransaction;

namespace EvvaTro.Soltedex;

public static class SyncOutbox
{
    /// <summary>
    /// Resets nextAttemptAt to retryNotBefore for this kind's pending and failed rows, which
    /// cancels delays set by DeferAsync or MarkFailedAsync but still honours a retry-after hold.
    /// For example, a failed row due in a day whose retryNotBefore has already passed becomes
    /// eligible in PendingAsync at once.
    /// </summary>
    public static async Task RetryDeferredAsync(SqliteConnection connection, SyncResource resource, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE SYNC_OUTBOX SET nextAttemptAt = retryNotBefore WHERE entityKind = $kind AND state IN ('pending', 'failed');
""";
        command.Parameters.AddWithValue("$kind", SyncResourcesCatalog.EntityKind(resource));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The optional transaction lets the queued row commit or roll back together with the entity
    /// change it records.
    /// </summary>
    public static async Task EnqueueAsync(
        SqliteConnection connection,
        SyncResource resource,
        string guid,
        string mutation,
        IReadOnlyDictionary<string, object> payload,
        int? baseUsn,
        string? command = null,
        CancellationToken cancellationToken = default,
        SqliteTransaction? transaction = null)
    {
        await using var commandSql = connection.CreateCommand();
        commandSql.Transaction = transaction;
        commandSql.CommandText = """
INSERT INTO SYNC_OUTBOX
    (operationId, entityKind, entityGuid, mutation, payload, baseUsn, command, state, attempts, created, nextAttemptAt)
VALUES
    ($id, $kind, $guid, $mutation, $payload, $base, $command, 'pending', 0, $now, $now);
""";
        // operationId is a fresh GUID string that the Mark methods use to find the row; ordering
        // in PendingAsync uses the separate id column instead.
        commandSql.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        commandSql.Parameters.AddWithValue("$kind", SyncResourcesCatalog.EntityKind(resource));
        commandSql.Parameters.AddWithValue("$guid", guid);
        commandSql.Parameters.AddWithValue("$mutation", mutation);
        commandSql.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(payload, SyncJson.Options));
        // DBNull.Value stores SQL NULL when there is no base usn or command; PendingAsync treats
        // NULL and an empty command the same.
        commandSql.Parameters.AddWithValue("$base", baseUsn ?? (object)DBNull.Value);
        commandSql.Parameters.AddWithValue("$command", command ?? (object)DBNull.Value);
        // created and nextAttemptAt get the same time, so a new row is eligible on the next
        // PendingAsync call.
        commandSql.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await commandSql.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches on guid alone, across all kinds, and counts only rows without a command that are not
    /// done, so failed, conflict and blocked rows still count as open.
    /// </summary>
    public static async Task<bool> HasOpenOperationAsync(SqliteConnection connection, string guid, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM SYNC_OUTBOX
 WHERE entityGuid = $guid AND state <> 'done'
   AND COALESCE(command, '') = '');
""";
        command.Parameters.AddWithValue("$guid", guid);
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) > 0;
    }

    /// <summary>
    /// eligibleAt, when given, replaces the current time in every time test, so callers can
    /// evaluate the queue at a fixed moment.
    /// </summary>
    public static async Task<IReadOnlyList<SyncOutboxOperation>> PendingAsync(SqliteConnection connection, SyncResource resource, int limit = 200, CancellationToken cancellationToken = default, long? eligibleAt = null)
    {
        eligibleAt ??= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        List<SyncOutboxOperation> operations = new();
        await using var command = connection.CreateCommand();
        // A row qualifies only if its kind matches, it is pending or failed, both of its
        // timestamps have passed, and no outbox row of any kind has retryNotBefore still in the
        // future. It also needs no unresolved conflict for its entity and an entity row in the
        // mapped table with denySync unset. A command row additionally needs isChanged 0 and usn
        // of at least 0, and must not share its entity with any other open plain row or an earlier
        // open command row. Example: with a plain row id 5 and a command row id 7 both open, only
        // 5 is returned until 5 is done.
        command.CommandText = """
SELECT q.operationId, q.entityKind, q.entityGuid, q.mutation, q.payload, q.baseUsn, q.command, q.state, q.attempts, q.firstAttemptAt
  FROM SYNC_OUTBOX q
 WHERE q.entityKind = $kind
   AND q.state IN ('pending', 'failed')
   AND q.nextAttemptAt <= $now
   AND q.retryNotBefore <= $now
   AND NOT EXISTS (SELECT 1 FROM SYNC_OUTBOX throttle WHERE throttle.retryNotBefore > $now)
   AND NOT EXISTS (SELECT 1 FROM SYNC_CONFLICT c WHERE c.entityKind=q.entityKind AND c.entityGuid=q.entityGuid AND c.resolution='unresolved')
   AND EXISTS (SELECT 1 FROM
""" + " " + SqliteSync.Quote(SyncEntityMapping.For(resource).Table) + """
 e WHERE e.guid=q.entityGuid AND COALESCE(e.denySync,0)=0
       AND (COALESCE(q.command,'')='' OR (COALESCE(e.isChanged,0)=0 AND COALESCE(e.usn,-1)>=0)))
   AND (COALESCE(q.command,'')='' OR NOT EXISTS (
       SELECT 1 FROM SYNC_OUTBOX previous WHERE previous.entityKind=q.entityKind AND previous.entityGuid=q.entityGuid
         AND previous.state<>'done' AND previous.id<>q.id
         AND (COALESCE(previous.command,'')='' OR previous.id<q.id)))
 ORDER BY q.id
 LIMIT $limit;
""";
        // The table name is spliced into the SQL through SqliteSync.Quote because SQLite cannot
        // bind an identifier as a parameter; only kind, time and limit are parameters.
        command.Parameters.AddWithValue("$kind", SyncResourcesCatalog.EntityKind(resource));
        command.Parameters.AddWithValue("$now", eligibleAt.Value);
        command.Parameters.AddWithValue("$limit", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column indexes follow the SELECT order; baseUsn, command and firstAttemptAt can be
            // NULL and map to null.
            operations.Add(new SyncOutboxOperation
            {
                OperationId = reader.GetString(0),
                EntityKind = reader.GetString(1),
                EntityGuid = reader.GetString(2),
                Mutation = reader.GetString(3),
                Payload = reader.GetString(4),
                BaseUsn = reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetValue(5)),
                Command = reader.IsDBNull(6) ? null : reader.GetString(6),
                State = reader.GetString(7),
                Attempts = Convert.ToInt32(reader.GetValue(8)),
                FirstAttemptAt = reader.IsDBNull(9) ? null : reader.GetInt64(9)
            });
        }
        return operations;
    }

    public static async Task MarkDoneAsync(SqliteConnection connection, string operationId, CancellationToken cancellationToken = default, SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Clears lastError but leaves attempts unchanged.
        command.CommandText = "UPDATE SYNC_OUTBOX SET state = 'done', lastError = NULL WHERE operationId = $id;";
        command.Parameters.AddWithValue("$id", operationId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 'conflict' rows are not selected by PendingAsync and are not counted by WaitingCountAsync;
    /// WithdrawOpenAsync can still close them.
    /// </summary>
    public static async Task MarkConflictAsync(SqliteConnection connection, string operationId, string message, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE SYNC_OUTBOX SET state = 'conflict', lastError = $error, attempts = attempts + 1
 WHERE operationId = $id;
""";
        command.Parameters.AddWithValue("$error", message);
        command.Parameters.AddWithValue("$id", operationId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task MarkFailedAsync(SqliteConnection connection, string operationId, string message, CancellationToken cancellationToken = default)
    {
        // A failed row waits one day before PendingAsync offers it again, unless
        // RetryDeferredAsync resets it earlier.
        var next = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE SYNC_OUTBOX
   SET state = 'failed', lastError = $error, attempts = attempts + 1, nextAttemptAt = $next
 WHERE operationId = $id;
""";
        command.Parameters.AddWithValue("$error", message);
        command.Parameters.AddWithValue("$next", next);
        command.Parameters.AddWithValue("$id", operationId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the other state changes, blocking does not increment attempts; blocked rows leave
    /// PendingAsync but stay in WaitingCountAsync.
    /// </summary>
    public static async Task BlockAsync(SqliteConnection connection, string operationId, string reason, CancellationToken token=default)
    {
        await using var command=connection.CreateCommand();
        command.CommandText="UPDATE SYNC_OUTBOX SET state='blocked',lastError=$reason WHERE operationId=$id;";
        command.Parameters.AddWithValue("$id",operationId);command.Parameters.AddWithValue("$reason",reason);
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same unresolved-conflict test that PendingAsync uses to skip rows.
    /// </summary>
    public static async Task<bool> IsConflictedAsync(SqliteConnection connection,SyncResource resource,string guid,CancellationToken token)
    {
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT EXISTS(SELECT 1 FROM SYNC_CONFLICT WHERE entityKind=$kind AND entityGuid=$guid AND resolution='unresolved');";
        command.Parameters.AddWithValue("$kind",SyncResourcesCatalog.EntityKind(resource));
        command.Parameters.AddWithValue("$guid",guid);
        return Convert.ToInt32(await command.ExecuteScalarAsync(token).ConfigureAwait(false)) != 0;
    }

    public static async Task DeferAsync(SqliteConnection connection, string operationId, string message, int seconds, CancellationToken cancellationToken = default)
    {
        // The delay counts from now, so seconds 30 gives now plus 30; zero or a negative value
        // leaves the row eligible at once.
        var next = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds;
        await using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE SYNC_OUTBOX
   SET state = 'pending', lastError = $error, attempts = attempts + 1, nextAttemptAt = $next
 WHERE operationId = $id;
""";
        command.Parameters.AddWithValue("$error", message);
        command.Parameters.AddWithValue("$next", next);
        command.Parameters.AddWithValue("$id", operationId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Affects pending and failed rows of every kind, and because PendingAsync checks
    /// retryNotBefore across the whole table, one call pauses all sending until the hold expires.
    /// </summary>
    public static async Task RespectRetryAfterAsync(SqliteConnection connection,int seconds,CancellationToken token)
    {
        await using var command=connection.CreateCommand();
        // MAX keeps any later time already stored, so a shorter retry-after never shortens an
        // existing hold.
        command.CommandText="UPDATE SYNC_OUTBOX SET retryNotBefore=MAX(retryNotBefore,$until),nextAttemptAt=MAX(nextAttemptAt,$until) WHERE state IN ('pending','failed');";
        command.Parameters.AddWithValue("$until",DateTimeOffset.UtcNow.ToUnixTimeSeconds()+seconds);
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    public static async Task WithdrawOpenAsync(SqliteConnection connection, string guid, string reason, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        // Plain rows are closed as done, while command rows become blocked and stay counted by
        // WaitingCountAsync; rows already blocked or done keep their state and lastError.
        command.CommandText = """
UPDATE SYNC_OUTBOX
   SET state = CASE WHEN COALESCE(command,'')='' THEN 'done' ELSE 'blocked' END, lastError = $reason
 WHERE entityGuid = $guid AND state IN ('pending', 'failed', 'conflict');
""";
        command.Parameters.AddWithValue("$reason", reason);
        command.Parameters.AddWithValue("$guid", guid);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<int> WaitingCountAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        // Counts rows of every kind, including blocked ones, but not conflict or done rows.
        command.CommandText = "SELECT COUNT(*) FROM SYNC_OUTBOX WHERE state IN ('pending', 'failed', 'blocked');";
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Only JsonException is caught, so malformed payload text yields an empty dictionary instead
    /// of an error.
    /// </summary>
    public static IReadOnlyDictionary<string, object> PayloadDictionary(string payload)
    {
        try
        {
            var document=SyncJson.Parse(payload);
            return SyncJson.ToDictionary(document);
        }
        catch (JsonException)
        {
            return new Dictionary<string, object>();
        }
    }
}
