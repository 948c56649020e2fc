/*
 * Lists and retracts failed or blocked SYNC_OUTBOX entries that carry no command. ListAsync reads
 * them, oldest first. ApplyAsync takes one operation id, fetches the server copy of that entity,
 * and then in one transaction clears the edited flags and writes the server item over the local
 * edits. In the same transaction it resets isChanged and marks the entry done. Any exception rolls
 * the transaction back, so the entry keeps its failed or blocked state.
 */
using Microsoft.Data.Sqlite;
namespace EvvaTro.Soltedex;
/// <summary>
/// One retractable outbox entry. Error holds lastError, or "" when the column is NULL.
/// </summary>
public sealed class RejectedEditRow {
    public required string OperationId { get; init; }
    public required string EntityKind { get; init; }
    public required string EntityGuid { get; init; }
    public string Error { get; init; } = "";
}
public static class DiscardEdit {
    // Rows the user may reject: failed or blocked, and not a money command (only local edits can be retracted).
    public static async Task<IReadOnlyList<RejectedEditRow>> ListAsync(SqliteConnection connection, CancellationToken cancellationToken = default) {
        var rows = new List<RejectedEditRow>();
        await using var command = connection.CreateCommand();
        // COALESCE treats a NULL command the same as an empty one. Because lastError is also
        // COALESCEd, the GetString(3) call below never meets DBNull.
        command.CommandText = """
            SELECT operationId, entityKind, entityGuid, COALESCE(lastError, '')
              FROM SYNC_OUTBOX
             WHERE state IN ('failed', 'blocked')
               AND COALESCE(command, '') = ''
             ORDER BY created;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) {
            rows.Add(new RejectedEditRow {
                OperationId = reader.GetString(0),
                EntityKind = reader.GetString(1),
                EntityGuid = reader.GetString(2),
                Error = reader.GetString(3)
            });
        }
        return rows;
    }
    // Takes the server version instead of the rejected edit. The entity must exist on the server; otherwise nothing is taken and
    // the record stays queued.
    public static async Task ApplyAsync(SqliteConnection connection, SyncHttpClient client, string operationId, CancellationToken cancellationToken = default) {
        string kind; string guid;
        // The lookup sits in its own block so its reader is closed before any network call or
        // write transaction begins.
        await using (var lookup = connection.CreateCommand()) {
            lookup.CommandText = """
                SELECT entityKind, entityGuid, COALESCE(command, '')
                  FROM SYNC_OUTBOX
                 WHERE operationId = $id AND state IN ('failed', 'blocked')
                 LIMIT 1;
                """;
            lookup.Parameters.AddWithValue("$id", operationId);
            await using var reader = await lookup.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Because of the state filter, an id that is already done or no longer failed or
            // blocked reports "already closed" rather than being applied again.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) { throw SyncException.ApplyFailed("Отклонённая отправка уже закрыта."); }
            if (!string.IsNullOrWhiteSpace(reader.GetString(2))) { throw SyncException.ApplyFailed("Финансовую команду так отменить нельзя."); }
            kind = reader.GetString(0);
            guid = reader.GetString(1);
        }
        // An unknown entity kind is rejected before any server request is made.
        var resource = SyncResourcesCatalog.Parse(kind);
        if (resource is null) { throw SyncException.ApplyFailed("Неизвестный вид записи."); }
        // The fetch runs before the transaction opens. A network error or a null answer therefore
        // leaves the local database and the outbox unchanged.
        var server = await client.FetchItemAsync(resource.Value, guid, cancellationToken).ConfigureAwait(false);
        if (server is null) { throw SyncException.ApplyFailed("Сервер не знает эту запись. Отметьте её «не синхронизировать», локальные данные сохранены."); }
        var mapping = SyncEntityMapping.For(resource.Value);
        // The steps must happen in this order and inside one transaction: clear the flags, apply
        // the server item with replaceLocalEdits, reset isChanged, then mark the entry done. A
        // partial result would leave the row and the outbox out of step.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try {
            await SyncConflictResolver.ClearEditedFlagsAsync(connection, transaction, mapping, guid, server.Dictionary, cancellationToken).ConfigureAwait(false);
            await new LocalDatabaseApplier().ApplyItemsAsync(connection, resource.Value, new[] { server }, cancellationToken, transaction, replaceLocalEdits: true).ConfigureAwait(false);
            await using var flip = connection.CreateCommand();
            flip.Transaction = transaction;
            // A table name cannot be a parameter, so it is quoted by SqliteSync.Quote. The guid is
            // bound as $guid.
            flip.CommandText = "UPDATE " + SqliteSync.Quote(mapping.Table) + " SET isChanged = 0 WHERE guid = $guid;";
            flip.Parameters.AddWithValue("$guid", guid);
            await flip.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await SyncOutbox.MarkDoneAsync(connection, operationId, cancellationToken, transaction).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        } catch {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
    }
}
