using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

/// <summary>
/// Turns changed records into queue operations: a record never synchronized is created, a
/// deleted one deleted, any other updated against its server revision.
/// </summary>
public static class SyncOutboxCollector
{
    public static async Task<int> CollectAsync(SqliteConnection connection, SyncResource resource, CancellationToken cancellationToken, int limit)
    {
        if (SyncResourcesCatalog.IsReadOnly(resource)) return 0;
        var mapping = SyncEntityMapping.For(resource);
        var rows = new List<(string Guid, int Usn, bool Deleted)>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = $"""
                SELECT e.guid, COALESCE(e.usn, -1), COALESCE(e.isDeleted, 0) FROM {SqliteSync.Quote(mapping.Table)} e
                 WHERE COALESCE(e.isChanged, 0) > 0 AND COALESCE(e.denySync, 0) = 0
                   AND NOT EXISTS (SELECT 1 FROM SYNC_OUTBOX q WHERE q.entityGuid = e.guid AND q.state <> 'done' AND COALESCE(q.command, '') = '')
                 ORDER BY e.rowid LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$limit", limit);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                rows.Add((reader.GetString(0), (int)reader.GetInt64(1), reader.GetInt64(2) != 0));
        }
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (guid, usn, deleted) in rows)
        {
            int? baseUsn = usn >= 0 ? usn : null;
            if (baseUsn is null && deleted)
            {
                // Deleted before it ever reached the server: there is nothing to send.
                await using var clean = connection.CreateCommand();
                clean.Transaction = transaction;
                clean.CommandText = $"UPDATE {SqliteSync.Quote(mapping.Table)} SET isChanged = 0 WHERE guid = $guid;";
                clean.Parameters.AddWithValue("$guid", guid);
                await clean.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }
            var body = await SyncPayloadBuilder.BodyAsync(connection, guid, mapping, baseUsn, cancellationToken, transaction).ConfigureAwait(false);
            var mutation = baseUsn is null ? "create" : deleted ? "delete" : "update";
            await SyncOutbox.EnqueueAsync(connection, resource, guid, mutation, body, baseUsn, null, cancellationToken, transaction).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return rows.Count;
    }

    public static async Task<int> UnqueuedCountAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = SyncWorkspaceStore.UnqueuedCountSql();
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }
}
