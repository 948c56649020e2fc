/*
 * Keeps incoming sync items that could not be applied yet in the SYNC_INBOX table, one row per
 * resource key and entity guid, so they can be applied on a later run. StoreAsync upserts a row
 * and keeps the newest USN, RemoveAsync deletes a row once its version has been applied, LoadAsync
 * pages through one resource's rows in guid order, and CountAsync reports how many rows remain.
 * Every method runs on the caller's connection and attaches the caller's optional transaction, so
 * these calls can commit or roll back together with other writes.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

/// <summary>
/// Очередь входящих записей (SYNC_INBOX): хранит в базе записи, которые пока не
/// удалось применить, чтобы применить их позже; состояние переживает перезапуск.
/// </summary>
internal static class SyncInbox
{
    /// <summary>Поставить входящую запись в очередь (замена по (ресурс, guid), если USN не старше).</summary>
    public static async Task StoreAsync(SqliteConnection connection, SyncResource resource, SyncItem item, CancellationToken cancellationToken, SqliteTransaction? transaction)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The upsert replaces an existing row only when the incoming USN is equal or newer. For
        // example, with stored usn 7, an incoming usn 5 leaves the row unchanged, while 7 or 9
        // overwrites usn and payload. A pair that is not yet stored is always inserted.
        command.CommandText = """
            INSERT INTO SYNC_INBOX(resource, entityGuid, usn, payload) VALUES($resource, $guid, $usn, $payload)
            ON CONFLICT(resource, entityGuid) DO UPDATE SET usn = excluded.usn, payload = excluded.payload
            WHERE excluded.usn >= SYNC_INBOX.usn;
            """;
        // The resource is stored as its catalog path key string, which LoadAsync turns back into a
        // SyncResource with SyncResourcesCatalog.Parse.
        command.Parameters.AddWithValue("$resource", SyncResourcesCatalog.PathKey(resource));
        command.Parameters.AddWithValue("$guid", item.Guid);
        command.Parameters.AddWithValue("$usn", item.Usn);
        // The item is stored as its raw JSON text, and LoadAsync re-parses and decodes it.
        command.Parameters.AddWithValue("$payload", item.Raw.GetRawText());
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Удалить записи ресурса-сущности из очереди (после успешного применения).</summary>
    public static async Task RemoveAsync(SqliteConnection connection, SyncResource resource, string guid, int usn, CancellationToken cancellationToken, SqliteTransaction? transaction)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The usn <= $usn condition keeps a newer version that arrived after the applied one. For
        // example, if the stored row has usn 9 and removal is requested for usn 7, the row stays
        // queued.
        command.CommandText = "DELETE FROM SYNC_INBOX WHERE resource = $resource AND entityGuid = $guid AND usn <= $usn;";
        command.Parameters.AddWithValue("$resource", SyncResourcesCatalog.PathKey(resource));
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$usn", usn);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Первые 100 записей очереди данного ресурса в порядке guid после заданного guid.</summary>
    public static async Task<List<(SyncResource Resource, SyncItem Item)>> LoadAsync(SqliteConnection connection, CancellationToken cancellationToken, SqliteTransaction? transaction, SyncResource onlyResource, string afterGuid)
    {
        var rows = new List<(SyncResource, SyncItem)>();
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Keyset paging: after a page ends at guid G, the next call passes G as afterGuid and gets
        // only rows whose guid is strictly greater in text order. A page with fewer than 100 rows,
        // or none, means the end has been reached.
        command.CommandText = "SELECT resource, payload FROM SYNC_INBOX WHERE resource=$resource AND entityGuid>$after ORDER BY entityGuid LIMIT 100;";
        command.Parameters.AddWithValue("$resource", SyncResourcesCatalog.PathKey(onlyResource));
        command.Parameters.AddWithValue("$after", afterGuid);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // If a stored key is not recognised by Parse, the whole load fails with an apply error
            // instead of skipping that row.
            SyncResource resource = SyncResourcesCatalog.Parse(reader.GetString(0)) ?? throw SyncException.ApplyFailed("Неизвестный ресурс во входящей очереди.");
            // The decode flag is true only for MonitoringTrack rows.
            rows.Add((resource, SyncItem.Decode(SyncJson.Parse(reader.GetString(1)), resource == SyncResource.MonitoringTrack)));
        }
        return rows;
    }

    /// <summary>Сколько записей ждет применения (очередь входящих), необязательно по данному ресурсу.</summary>
    public static async Task<int> CountAsync(SqliteConnection connection, CancellationToken cancellationToken, SqliteTransaction? transaction = null, SyncResource? resource = null)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Without a resource, the whole table is counted. With a resource, only the rows for its
        // path key are counted.
        command.CommandText = "SELECT COUNT(*) FROM SYNC_INBOX" + (resource is null ? ";" : " WHERE resource=$resource;");
        if (resource is not null)
        {
            command.Parameters.AddWithValue("$resource", SyncResourcesCatalog.PathKey(resource.Value));
        }
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns COUNT(*) as a 64-bit integer, and Convert.ToInt32 narrows it to int.
        return Convert.ToInt32(value);
    }
}
