/*
 * Takes the pending outbox operations that SyncOutbox.PendingAsync returns for one resource,
 * limited by batch, and handles them one at a time. Each is stamped with its first attempt and
 * sent as a plain save or as a named command. It is then closed, logged as a conflict, deferred,
 * blocked or marked failed, depending on the response or the SyncException kind. A temporary
 * failure ends the run early with Interrupted set. Sign-in, account and binding errors propagate
 * to the caller.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

/// <summary>
/// Sends the due queue operations of one resource with their idempotency keys. A success takes
/// the server's record; a stale revision becomes a conflict; a temporary failure defers the
/// operation and stops the exchange; a rejection marks it failed; a refusal of access blocks it.
/// </summary>
public sealed class PushEngine(SyncHttpClient client, SqliteConnection connection)
{
    public async Task<PushSummary> PushAsync(SyncResource resource, int batch, CancellationToken cancellationToken, Action<int> onProgress)
    {
        var operations = await SyncOutbox.PendingAsync(connection, resource, batch, cancellationToken).ConfigureAwait(false);
        int sent = 0, conflicts = 0, failed = 0;
        foreach (var operation in operations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Stamped before sending and outside any transaction. COALESCE keeps the time of the
            // very first try across retries.
            await MarkAttemptedAsync(operation.OperationId, cancellationToken).ConfigureAwait(false);
            var payload = SyncOutbox.PayloadDictionary(operation.Payload);
            try
            {
                // An empty Command means a plain save; otherwise the command runs against the
                // entity guid. OperationId is passed in both cases.
                var (status, item) = string.IsNullOrWhiteSpace(operation.Command)
                    ? await client.SaveAsync(resource, payload!, operation.OperationId, cancellationToken).ConfigureAwait(false)
                    : await client.RunAsync(operation.Command, resource, operation.EntityGuid, payload!, operation.OperationId, cancellationToken).ConfigureAwait(false);
                // Only a 409 that carries a server record counts as a conflict. Any other status
                // that reaches here, including a 409 with no record, is accepted.
                if (status == 409 && item is not null)
                {
                    await RecordConflictAsync(resource, operation, item, cancellationToken).ConfigureAwait(false);
                    conflicts++;
                }
                else
                {
                    await AcceptAsync(resource, operation, item, cancellationToken).ConfigureAwait(false);
                    sent++;
                }
            }
            catch (SyncException ex)
            {
                switch (ex.Kind)
                {
                    // Example of the delay, from the attempt count read before this send: 0 gives
                    // 60 s, 2 gives 240 s, and 6 gives 3840 s, which is capped at 3600 s.
                    case SyncErrorKind.Temporary:
                        // Waits longer after each attempt, from one minute up to an hour; a
                        // server's Retry-After holds the whole queue.
                        await SyncOutbox.DeferAsync(connection, operation.OperationId, ex.ShortDescription,
                            (int)Math.Min(3600, 60 * Math.Pow(2, operation.Attempts)), cancellationToken).ConfigureAwait(false);
                        if (ex.RetryAfterSeconds is { } seconds)
                            await SyncOutbox.RespectRetryAfterAsync(connection, seconds, cancellationToken).ConfigureAwait(false);
                        // The remaining operations are not touched and stay pending for the next
                        // exchange.
                        return new PushSummary { Sent = sent, Conflicts = conflicts, Failed = failed, Interrupted = true };
                    // Blocks only this operation; the loop goes on to the next one.
                    case SyncErrorKind.AccessDenied:
                        await SyncOutbox.BlockAsync(connection, operation.OperationId, ex.ShortDescription, cancellationToken).ConfigureAwait(false);
                        failed++;
                        break;
                    // Rethrown, which ends the whole push; the counts gathered so far are not
                    // returned.
                    case SyncErrorKind.AuthenticationFailed or SyncErrorKind.AccountMismatch or SyncErrorKind.WorkspaceNotBound:
                        throw;
                    // Any other error kind marks this operation failed and the loop continues.
                    default:
                        await SyncOutbox.MarkFailedAsync(connection, operation.OperationId, ex.ShortDescription, cancellationToken).ConfigureAwait(false);
                        failed++;
                        break;
                }
            }
            // Progress counts every handled operation, whether it was sent, conflicted or failed.
            onProgress(sent + conflicts + failed);
        }
        // Conflicts and failures alone do not mark the workspace as exchanged.
        if (sent > 0) await SyncWorkspaceStore.MarkExchangedAsync(connection, cancellationToken).ConfigureAwait(false);
        return new PushSummary { Sent = sent, Conflicts = conflicts, Failed = failed };
    }

    private async Task MarkAttemptedAsync(string operationId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE SYNC_OUTBOX SET firstAttemptAt = COALESCE(firstAttemptAt, $now) WHERE operationId = $id;";
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$id", operationId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the operation and takes the server's record. When the record was edited again while
    /// it was sent, only its revision is taken and it stays changed, to be sent once more.
    /// </summary>
    private async Task AcceptAsync(SyncResource resource, SyncOutboxOperation operation, IReadOnlyDictionary<string, object?>? item, CancellationToken cancellationToken)
    {
        var mapping = SyncEntityMapping.For(resource);
        // Closing the operation and updating the local row commit together or not at all.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await SyncOutbox.MarkDoneAsync(connection, operation.OperationId, cancellationToken, transaction).ConfigureAwait(false);
        // The server's record is used only when it has a guid. MonitoringTrack items are decoded
        // with the extra flag.
        var serverItem = item is not null && SyncJson.LookupString(item, "guid") is not null
            ? SyncItem.Decode(JsonSerializer.SerializeToElement(item, SyncJson.Options), resource == SyncResource.MonitoringTrack)
            : null;
        // Only plain saves compare the local row; for commands the server record is applied
        // directly.
        if (string.IsNullOrWhiteSpace(operation.Command))
        {
            // Rebuilds the body from the current row with the operation's BaseUsn. If its JSON
            // matches the stored payload, the row has not been edited since it was queued.
            var current = await SyncPayloadBuilder.BodyAsync(connection, operation.EntityGuid, mapping, operation.BaseUsn, cancellationToken, transaction).ConfigureAwait(false);
            var unchanged = JsonSerializer.Serialize(current, SyncJson.Options) == JsonSerializer.Serialize(SyncOutbox.PayloadDictionary(operation.Payload), SyncJson.Options);
            if (unchanged)
            {
                // When no record came back, only isChanged is cleared.
                if (serverItem is not null)
                    await SyncConflictResolver.ClearEditedFlagsAsync(connection, transaction, mapping, operation.EntityGuid, serverItem.Dictionary, cancellationToken).ConfigureAwait(false);
                else
                    await SetAsync(mapping.Table, operation.EntityGuid, "isChanged = 0", null, transaction, cancellationToken).ConfigureAwait(false);
                await EvvaTro.Core.Sync.SyncBase.DeleteAsync(connection, transaction, mapping.Table, operation.EntityGuid, cancellationToken).ConfigureAwait(false);
            }
            else if (serverItem is not null)
            {
                // Edited while being sent: the server revision is taken and local changes are
                // rebased onto the server row. serverItem is cleared so the applier below does not
                // overwrite the newer local edits.
                await SetAsync(mapping.Table, operation.EntityGuid, "usn = $usn", serverItem.Usn, transaction, cancellationToken).ConfigureAwait(false);
                await EvvaTro.Core.Sync.SyncBase.RebaseAsync(connection, transaction, mapping.Table, operation.EntityGuid,
                    SyncFieldMerge.ServerRowJson(mapping.Fields, serverItem.Dictionary!), cancellationToken).ConfigureAwait(false);
                serverItem = null;
            }
        }
        if (serverItem is not null)
            await new LocalDatabaseApplier().ApplyItemsAsync(connection, resource, [serverItem], cancellationToken, transaction).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task SetAsync(string table, string guid, string assignment, int? usn, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table name goes through SqliteSync.Quote. The assignment text comes from the callers
        // in this class, and $usn is bound only when a value is given.
        command.CommandText = $"UPDATE {SqliteSync.Quote(table)} SET {assignment} WHERE guid = $guid;";
        command.Parameters.AddWithValue("$guid", guid);
        if (usn is not null) command.Parameters.AddWithValue("$usn", usn.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The server holds a newer revision: both versions go to the conflict log for the user to
    /// choose, and the operation waits there.
    /// </summary>
    private async Task RecordConflictAsync(SyncResource resource, SyncOutboxOperation operation, IReadOnlyDictionary<string, object?> item, CancellationToken cancellationToken)
    {
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO SYNC_CONFLICT (operationId, entityKind, entityGuid, serverUsn, localPayload, serverPayload, detectedAt, resolution)
                VALUES ($operation, $kind, $guid, $usn, $local, $server, $now, 'unresolved');
                """;
            command.Parameters.AddWithValue("$operation", operation.OperationId);
            command.Parameters.AddWithValue("$kind", SyncResourcesCatalog.EntityKind(resource));
            command.Parameters.AddWithValue("$guid", operation.EntityGuid);
            // The server revision is stored only when it is a long; otherwise the column gets
            // NULL.
            command.Parameters.AddWithValue("$usn", item.TryGetValue("usn", out var usn) && usn is long revision ? revision : DBNull.Value);
            command.Parameters.AddWithValue("$local", operation.Payload);
            // The local payload is stored as it was sent; the server record is serialized with
            // SyncJson.Options.
            command.Parameters.AddWithValue("$server", JsonSerializer.Serialize(item, SyncJson.Options));
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // The outbox operation is marked as a conflict with the reason "conflict".
        await SyncOutbox.MarkConflictAsync(connection, operation.OperationId, "conflict", cancellationToken).ConfigureAwait(false);
    }
}
