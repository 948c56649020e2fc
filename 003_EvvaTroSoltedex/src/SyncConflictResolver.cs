/*
 * Lists the SYNC_CONFLICT rows that are still 'unresolved' and settles one of them in the local
 * SQLite copy. ResolveAsync runs every step in one transaction. It reads the conflict through
 * ListOpenAsync and checks that the server payload has a matching guid and a usn. It refuses if a
 * newer conflict or unsent revision exists. It then either merges the local edit with the server
 * version or applies the server version and clears the edit flags through ClearEditedFlagsAsync.
 * Last, it retires the entity's plain outbox operations and marks all of its open conflicts
 * resolved. Each command is given the transaction explicitly, because Microsoft.Data.Sqlite
 * rejects commands without it while one is open on the connection.
 */
using EvvaTro.Core.Sync;
using Microsoft.Data.Sqlite;
using System.Text.Json.Nodes;

namespace EvvaTro.Soltedex;

/// <summary>
/// Редактор журнала несовпадений синхронизаций: список открытых записей, решение
/// оставить правку или принять версию сервера.
/// </summary>
public static class SyncConflictResolver
{
    /// <summary>Сколько несовпадений ждёт решения.</summary>
    public static async Task<int> CountOpenAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM SYNC_CONFLICT WHERE resolution='unresolved';";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns COUNT(*) as a 64-bit integer, so Convert narrows the boxed value instead
        // of a direct cast.
        return Convert.ToInt32(value);
    }

    /// <summary>Все открытые записи редактора, новые — сверху; <paramref name="conflictId"/> оставляет только одну.</summary>
    public static async Task<IReadOnlyList<SyncConflictRow>> ListOpenAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken = default,
        SqliteTransaction? transaction = null,
        long? conflictId = null)
    {
        var rows = new List<SyncConflictRow>();
        await using var command = connection.CreateCommand();
        // Null when called on its own; ResolveAsync passes its transaction so this read joins the
        // same unit of work.
        command.Transaction = transaction;
        command.CommandText = """
SELECT id, operationId, entityKind, entityGuid, localPayload, serverPayload, resolution
  FROM SYNC_CONFLICT
 WHERE resolution = 'unresolved' AND ($id IS NULL OR id = $id)
 ORDER BY detectedAt DESC;
""";
        // A null conflictId binds DBNull, which makes "$id IS NULL" true and returns every open
        // row; a value keeps only rows with that id.
        command.Parameters.AddWithValue("$id", conflictId ?? (object)DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new SyncConflictRow
            {
                Id = Convert.ToInt64(reader.GetValue(0)),
                OperationId = reader.IsDBNull(1) ? null : reader.GetString(1),
                EntityKind = reader.GetString(2),
                EntityGuid = reader.GetString(3),
                LocalPayload = reader.IsDBNull(4) ? null : reader.GetString(4),
                ServerPayload = reader.IsDBNull(5) ? null : reader.GetString(5),
                Resolution = reader.GetString(6),
            });
        }

        return rows;
    }

    /// <summary>
    /// <paramref name="keepMine"/> — правка остаётся и сливается с версией сервера;
    /// иначе запись приводится к версии сервера. Неотправленные операции записи
    /// закрываются, все её открытые расхождения помечаются решёнными.
    /// </summary>
    public static async Task ResolveAsync(SqliteConnection connection, long conflictId, bool keepMine, CancellationToken cancellationToken = default)
    {
        // Disposing the transaction without reaching CommitAsync rolls it back, so any exception
        // below leaves the conflict, row and outbox unchanged.
        await using var transaction = connection.BeginTransaction();
        var rows = await ListOpenAsync(connection, cancellationToken, transaction, conflictId).ConfigureAwait(false);
        // An empty list means the id is unknown or its resolution is no longer 'unresolved'.
        var open = rows.FirstOrDefault() ?? throw new InvalidOperationException("Расхождение уже решено или не найдено.");
        var resource = SyncResourcesCatalog.Parse(open.EntityKind)
            ?? throw new InvalidOperationException("Неизвестный вид записи.");
        var mapping = SyncEntityMapping.For(resource);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Checked before parsing, because both branches need the server snapshot for its guid and
        // usn.
        if (string.IsNullOrWhiteSpace(open.ServerPayload))
        {
            throw SyncException.ApplyFailed("В конфликте нет серверной версии.");
        }

        var server = SyncJson.ToDictionary(SyncJson.Parse(open.ServerPayload));
        // The guid comparison ignores case; the usn key must exist and be non-null, or resolution
        // stops here.
        if (!string.Equals(SyncJson.LookupString(server, "guid"), open.EntityGuid, StringComparison.OrdinalIgnoreCase) ||
            !server.TryGetValue("usn", out var serverUsnValue) || serverUsnValue is null)
        {
            throw SyncException.ApplyFailed("В конфликте нет GUID или ревизии серверной версии.");
        }

        // This revision anchors the staleness check, the keepMine rebinding and the open-conflict
        // comparison below.
        var serverUsn = Convert.ToInt32(serverUsnValue);
        // Оставлять правку разумно только для последнего расхождения записи: оно
        // содержит всё, кроме того, что записано после него; на устаревшем нажатии
        // подтверждённые записью правки ушли бы мимо сервера.
        await using (var newer = connection.CreateCommand())
        {
            newer.Transaction = transaction;
            // EXISTS yields 0 or 1, read below through Convert.ToInt32.
            newer.CommandText = """
SELECT EXISTS(SELECT 1 FROM SYNC_CONFLICT WHERE entityKind = $kind AND entityGuid = $guid
    AND resolution = 'unresolved' AND serverUsn > $usn);
""";
            newer.Parameters.AddWithValue("$kind", open.EntityKind);
            newer.Parameters.AddWithValue("$guid", open.EntityGuid);
            newer.Parameters.AddWithValue("$usn", serverUsn);
            var local = await SqliteSync.LocalStateAsync(connection, mapping.Table, open.EntityGuid, cancellationToken, transaction)
                .ConfigureAwait(false);
            // Since && binds tighter than ||, the case is overtaken if any newer open conflict
            // exists or if a local unsent revision is above serverUsn. Example: serverUsn 5 with
            // another open conflict at 7, or an unsent revision of 6, throws.
            var overtaken = Convert.ToInt32(await newer.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 0
                || local.HasValue && local.Value.UnsentRevision > serverUsn;
            if (overtaken)
            {
                throw SyncException.ApplyFailed("У записи уже есть более новая версия. Выберите последнее расхождение.");
            }
        }

        if (keepMine)
        {
            // Сверка с последним общим состоянием решает, какие поля берутся
            // с сервера, а какие остаются от локальной правки.
            var mine = await SyncPayloadBuilder.BodyAsync(connection, open.EntityGuid, mapping, cancellationToken: cancellationToken, transaction: transaction)
                .ConfigureAwait(false);
            var baseline = await SyncBase.TryLoadAsync(connection, transaction, mapping.Table, open.EntityGuid, cancellationToken)
                .ConfigureAwait(false);
            // The plan compares each mapped field of the local body and server dictionary against
            // the baseline. IncludeChildrenAsync extends the same plan before the parent takes and
            // then the child takes are written.
            var plan = SyncFieldMerge.Plan(mapping.Fields, mine, server, baseline);
            await SyncFieldMerge.IncludeChildrenAsync(connection, transaction, mapping.Children, open.EntityGuid, mine, server, plan, cancellationToken).ConfigureAwait(false);
            await SyncFieldMerge.ApplyTakesAsync(connection, transaction, mapping.Table, open.EntityGuid, plan.Takes, server, cancellationToken).ConfigureAwait(false);
            await SyncFieldMerge.ApplyChildTakesAsync(connection, transaction, plan, cancellationToken).ConfigureAwait(false);
            // Осталась правка — при той же версии сервера её каждый цикл снимали бы
            // как расхождение заново; запись привязывается к версии сервера, и
            // общее состояние переносится на неё в этом же сеансе.
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // Binds the row to the server revision. Example: a conflict whose server usn is 7
                // leaves the row with usn 7 and isChanged 2.
                update.CommandText = $"""
UPDATE {SqliteSync.Quote(mapping.Table)}
   SET usn = $usn, isChanged = 2
 WHERE guid = $guid;
""";
                update.Parameters.AddWithValue("$usn", serverUsn);
                update.Parameters.AddWithValue("$guid", open.EntityGuid);
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // The stored baseline is replaced by the server row rebuilt from the mapped
                // fields, and the children are rebased from the same server payload.
                await SyncBase.RebaseAsync(
                        connection,
                        transaction,
                        mapping.Table,
                        open.EntityGuid,
                        SyncFieldMerge.ServerRowJson(mapping.Fields, server),
                        cancellationToken)
                    .ConfigureAwait(false);
                await SyncFieldMerge.RebaseChildrenAsync(connection, transaction, mapping.Children, open.EntityGuid, server, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(open.ServerPayload))
            {
                // Флаги прежней правки снимаются перед возвратом — по присланному сервером снимку записи.
                await ClearEditedFlagsAsync(connection, transaction, mapping, open.EntityGuid, server, cancellationToken).ConfigureAwait(false);
                // The same payload is decoded again as a SyncItem, the form LocalDatabaseApplier
                // takes.
                var item = SyncItem.Decode(SyncJson.Parse(open.ServerPayload));
                var applier = new LocalDatabaseApplier();
                // replaceLocalEdits lets the stored usn take the server value even when the local row
                // holds a different one.
                await applier.ApplyItemsAsync(connection, resource, [item], cancellationToken, transaction, replaceLocalEdits: true).ConfigureAwait(false);
                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                // Runs after the applier, so the parent row ends with isChanged 0 whatever the
                // apply step left there.
                update.CommandText = $"UPDATE {SqliteSync.Quote(mapping.Table)} SET isChanged = 0 WHERE guid = $guid;";
                update.Parameters.AddWithValue("$guid", open.EntityGuid);
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // Неотправленные правки записи после решения больше не нужны;
        // операции с командой остаются в очереди.
        await using (var retire = connection.CreateCommand())
        {
            retire.Transaction = transaction;
            // COALESCE makes NULL and empty commands equal, so only operations without a command
            // become 'done' with their error cleared. Operations carrying a command are left
            // untouched.
            retire.CommandText = """
UPDATE SYNC_OUTBOX SET state = 'done', lastError = NULL
 WHERE entityKind = $kind AND entityGuid = $guid AND state <> 'done' AND COALESCE(command, '') = '';
""";
            retire.Parameters.AddWithValue("$kind", open.EntityKind);
            retire.Parameters.AddWithValue("$guid", open.EntityGuid);
            await retire.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await using var resolve = connection.CreateCommand();
            resolve.Transaction = transaction;
            // Every open conflict of this entity is closed, not only conflictId. Older ones are
            // covered by this resolution because the overtaken check refused any case where this
            // one is not the newest.
            resolve.CommandText = """
UPDATE SYNC_CONFLICT
   SET resolution = $resolution, resolvedAt = $now
 WHERE entityKind = $kind AND entityGuid = $guid AND resolution = 'unresolved';
""";
            // keepMine records 'keep_local', otherwise 'keep_server'; resolvedAt takes the Unix
            // seconds captured before the branches.
            resolve.Parameters.AddWithValue("$resolution", keepMine ? "keep_local" : "keep_server");
            resolve.Parameters.AddWithValue("$now", now);
            resolve.Parameters.AddWithValue("$kind", open.EntityKind);
            resolve.Parameters.AddWithValue("$guid", open.EntityGuid);
            await resolve.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Commit is the only point where changes persist; everything before it is discarded if an
        // exception escapes.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Снимает флаги правок со строки и с подчинённых записей, присланных сервером.</summary>
    internal static async Task ClearEditedFlagsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SyncEntityMapping mapping,
        string guid,
        IReadOnlyDictionary<string, object?> server,
        CancellationToken cancellationToken)
    {
        // The parent row is matched by its own guid column.
        await ClearFlagAsync(connection, transaction, mapping.Table, "guid", guid, cancellationToken).ConfigureAwait(false);
        foreach (var child in mapping.Children)
        {
            // A child mapping is touched only if the server payload has its ServerKey or one of
            // its AlternateServerKeys. Otherwise that child table keeps its flags.
            if (!child.ReadKeys.Any(server.ContainsKey))
            {
                continue;
            }

            await ClearChildAsync(connection, transaction, child, guid, server, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task ClearChildAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SyncChildMapping child,
        string parentGuid,
        IReadOnlyDictionary<string, object?> server,
        CancellationToken cancellationToken)
    {
        // Child guids are read before their flags are cleared. The reader is closed by the end of
        // this block, before the UPDATE runs.
        var guids = new List<string>();
        await using (var list = connection.CreateCommand())
        {
            list.Transaction = transaction;
            list.CommandText = $"SELECT guid FROM {SqliteSync.Quote(child.Table)} WHERE {SqliteSync.Quote(child.ParentColumn)} = $parent;";
            list.Parameters.AddWithValue("$parent", parentGuid);
            await using var reader = await list.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                guids.Add(reader.GetString(0));
            }
        }

        // This clears every child row of the parent through ParentColumn, including rows the
        // server list does not mention.
        await ClearFlagAsync(connection, transaction, child.Table, child.ParentColumn, parentGuid, cancellationToken).ConfigureAwait(false);
        var rows = SqliteSync.ChildRows(server, child);
        foreach (var childGuid in guids)
        {
            // Server child rows are matched to local guids ignoring case; FirstOrDefault takes the
            // first match.
            var serverRow = rows.FirstOrDefault(row => string.Equals(
                SyncJson.LookupString(row, "guid"), childGuid, StringComparison.OrdinalIgnoreCase));
            // A local child with no server row keeps its grandchildren's flags, because recursion
            // follows only rows the server sent.
            if (serverRow is null)
            {
                continue;
            }

            foreach (var grandchild in child.Children)
            {
                if (grandchild.ReadKeys.Any(serverRow.ContainsKey))
                {
                    // Recursion repeats the same list, clear and match steps one level down, with
                    // the matched server row as the new source of keys.
                    await ClearChildAsync(connection, transaction, grandchild, childGuid, serverRow, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    private static async Task ClearFlagAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string column,
        string value,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table and column names cannot be parameters, so they are quoted into the text, while the
        // matched value stays a parameter.
        command.CommandText = $"UPDATE {SqliteSync.Quote(table)} SET isChanged = 0 WHERE {SqliteSync.Quote(column)} = $value;";
        command.Parameters.AddWithValue("$value", value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
