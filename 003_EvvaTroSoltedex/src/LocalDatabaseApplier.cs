/*
 * Writes server records into the local SQLite tables and counts what happened to each one.
 * ApplyItemsAsync and ApplyDeferredAsync send every record through ApplyItemAsync. That method
 * reads the local row's sync state, merges local field and child edits against a stored baseline,
 * and defers records whose references are not loaded yet into SYNC_INBOX. Otherwise it upserts the
 * row, its owned note and its nested child rows. ApplyRevocationsAsync removes revoked records,
 * first queueing any unsent local edit. The counters and PendingDependencies keep growing across
 * calls until Reset, so read them after a run and reset before the next.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

// Применяет входящие изменения сервера в локальную рабочую базу. Перед вставкой проверяем, что все обязательные
// ссылки уже загружены с сервера в этой же базе. Если связанная строка ещё не загружена, входящая запись
// откладывается во входящую очередь SYNC_INBOX и применится позже, когда зависимость появится.
/// <summary>Вносит входящие записи сервера в локальную базу. Локальные правки сливаются с серверной версией
/// по полям, а неразрешимые расхождения фиксируются в журнале конфликтов.</summary>
public sealed class LocalDatabaseApplier
{
    /// <summary>
    /// Counts records that UpsertAsync inserted as new rows.
    /// </summary>
    public int Inserted { get; private set; }
    /// <summary>
    /// Counts records that overwrote an existing row through UpsertAsync, plus records whose local
    /// edits merged fully so that nothing local stayed pending.
    /// </summary>
    public int Updated { get; private set; }
    /// <summary>
    /// Counts records where local data won at least partly: a conflict was kept, no baseline
    /// existed for merging, or the merge left some local fields or child rows still edited.
    /// </summary>
    public int KeptLocalEdit { get; private set; }

    /// <summary>Входящих записей, пропущенных из-за локального запрета обмена для записи.</summary>
    public int KeptDenySync { get; private set; }
    /// <summary>
    /// Counts locally deleted rows that took only the incoming usn, so the local deletion stays in
    /// place.
    /// </summary>
    public int AdoptedRevision { get; private set; }
    /// <summary>
    /// Counts revocations with a known entity kind, whether or not the SYNC_REVOKED insert added a
    /// row.
    /// </summary>
    public int Revoked { get; private set; }

    /// <summary>Входящих элементов, отложенных во входящую очередь SYNC_INBOX из-за отсутствующих ссылок.</summary>
    public int ItemsDeferred { get; private set; }

    /// <summary>Сколько отложенных записей осталось во входящей очереди после всех повторных проходов.</summary>
    public int LeftoverDeferredCount { get; private set; }

    /// <summary>Ссылки на записи, ещё не загруженные с сервера, из-за которых входящие записи пришлось отложить.</summary>
    public List<SyncDependency> PendingDependencies { get; } = new();

    /// <summary>
    /// Call this before a new run, because every apply method only adds to the counters and the
    /// dependency list.
    /// </summary>
    public void Reset()
    {
        // LeftoverDeferredCount is cleared separately below, so all eight values start from zero.
        Inserted = Updated = KeptLocalEdit = KeptDenySync = AdoptedRevision = Revoked = ItemsDeferred = 0;
        PendingDependencies.Clear();
        LeftoverDeferredCount = 0;
    }

    /// <summary>
    /// Applies the items one by one, in list order, on the caller's transaction and opens none of
    /// its own. A record deferred here can be retried later by ApplyDeferredAsync.
    /// </summary>
    public async Task ApplyItemsAsync(SqliteConnection connection, SyncResource resource, IReadOnlyList<SyncItem> items, CancellationToken cancellationToken, SqliteTransaction? transaction = null, bool replaceLocalEdits = false)
    {
        // The mapping depends only on the resource, so it is resolved once for the whole batch.
        var mapping = SyncEntityMapping.For(resource);
        foreach (var item in items)
            await ApplyItemAsync(connection, resource, mapping, item, cancellationToken, transaction, replaceLocalEdits).ConfigureAwait(false);
    }

    // Отзыв доступа: несохранённые правки записи ставятся в исходящую очередь и вместе с остальными исходящими
    // действиями блокируются, открытые конфликты закрываются, строка удаляется из рабочей таблицы и из входящей
    // очереди, а сам отзыв фиксируется в SYNC_REVOKED.
    public async Task ApplyRevocationsAsync(SqliteConnection connection, IReadOnlyList<SyncRevocation> revocations, CancellationToken cancellationToken, SqliteTransaction? transaction = null)
    {
        // A transaction is opened only when the caller gave none, and only that owned one is
        // committed and disposed here.
        var owned = transaction is null ? connection.BeginTransaction() : null;
        try
        {
            // From here on every statement runs in one transaction, so a revocation is removed as
            // a whole or not at all.
            transaction ??= owned!;
            foreach (var revocation in revocations)
            {
                // Entity kinds the catalog cannot parse are skipped silently and are not counted
                // in Revoked.
                var resource = SyncResourcesCatalog.Parse(revocation.EntityKind);
                if (resource is null) continue;
                var table = SyncEntityMapping.For(resource.Value).Table;
                var local = await SqliteSync.LocalStateAsync(connection, table, revocation.EntityGuid, cancellationToken, transaction)
                    .ConfigureAwait(false);
                // An unsaved local edit is turned into an outbox "update" before the row is
                // deleted below. BodyAsync must read the row while it still exists, and it uses
                // the local usn.
                if (local?.Changed == true)
                {
                    var fields = await SyncPayloadBuilder.BodyAsync(connection, revocation.EntityGuid, SyncEntityMapping.For(resource.Value),
                        local.Value.Usn, cancellationToken, transaction).ConfigureAwait(false);
                    await SyncOutbox.EnqueueAsync(connection, resource.Value, revocation.EntityGuid, "update", fields, local.Value.Usn,
                        null, cancellationToken, transaction).ConfigureAwait(false);
                }

                // After the row is gone, every outbox action for this entity that is not done is
                // blocked, including one just queued. Open conflicts are closed as access_revoked
                // so they no longer wait for a decision.
                await using (var block = connection.CreateCommand())
                {
                    block.Transaction = transaction;
                    block.CommandText = """
UPDATE SYNC_OUTBOX SET state='blocked',lastError='Доступ к записи отозван. Исходящие действия требуют сверки.'
 WHERE entityKind=$kind AND entityGuid=$guid AND state<>'done';
UPDATE SYNC_CONFLICT SET resolution='access_revoked',resolvedAt=$now
 WHERE entityKind=$kind AND entityGuid=$guid AND resolution='unresolved';
""";
                    // The kind for the outbox and conflict tables comes from the catalog's
                    // canonical EntityKind, while the SYNC_REVOKED log further down stores
                    // revocation.EntityKind as received.
                    block.Parameters.AddWithValue("$kind", SyncResourcesCatalog.EntityKind(resource.Value));
                    block.Parameters.AddWithValue("$guid", revocation.EntityGuid);
                    block.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    await block.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    await using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    // Only the row in the entity's own table is deleted here, matched by guid.
                    command.CommandText = $"DELETE FROM {SqliteSync.Quote(table)} WHERE guid = $guid;";
                    command.Parameters.AddWithValue("$guid", revocation.EntityGuid);
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // Pending deferred copies of the record are dropped from SYNC_INBOX so
                    // ApplyDeferredAsync cannot bring it back. int.MaxValue is passed where the
                    // item paths pass the record's usn.
                    await SyncInbox.RemoveAsync(connection, resource.Value, revocation.EntityGuid, int.MaxValue, cancellationToken, transaction)
                        .ConfigureAwait(false);
                    await using var log = connection.CreateCommand();
                    log.Transaction = transaction;
                    // INSERT OR IGNORE makes a repeat of an already logged revocation a no-op when
                    // it collides with an existing key.
                    log.CommandText = """
INSERT OR IGNORE INTO SYNC_REVOKED (entityKind, entityGuid, reason, usn, receivedAt, appliedAt)
VALUES ($kind, $guid, $reason, $usn, $now, $now);
""";
                    log.Parameters.AddWithValue("$kind", revocation.EntityKind);
                    log.Parameters.AddWithValue("$guid", revocation.EntityGuid);
                    log.Parameters.AddWithValue("$reason", (object?)revocation.Reason ?? DBNull.Value);
                    log.Parameters.AddWithValue("$usn", revocation.Usn);
                    log.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    await log.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    Revoked++;
                }
            }
            // A caller-supplied transaction is left open for the caller to commit. Disposing an
            // owned transaction without committing it rolls it back, so a failure midway undoes
            // every revocation in this call.
            if (owned is not null) await owned.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { if (owned is not null) await owned.DisposeAsync(); }
    }

    // Отложенные записи применяются повторно проходами по ресурсам в порядке загрузки. Проходов не больше восьми;
    // они прекращаются, как только очередь перестаёт уменьшаться. Остаток запоминается в LeftoverDeferredCount.
    public async Task<int> ApplyDeferredAsync(SqliteConnection connection, CancellationToken cancellationToken, SqliteTransaction? transaction = null, SyncResource? onlyResource = null)
    {
        // With onlyResource set, both the count and the passes are limited to that one resource.
        var before = await SyncInbox.CountAsync(connection, cancellationToken, transaction, onlyResource).ConfigureAwait(false);
        var left = before;
        // Example: 10 records queued, 4 left after pass 1, still 4 after pass 2. The loop stops at
        // pass 2, LeftoverDeferredCount becomes 4, and the method returns 6. There are never more
        // than eight passes, even if the queue keeps shrinking.
        for (var pass = 0; pass < 8 && left > 0; pass++)
        {
            // Resources are retried in PullOrder, so a pass can apply a parent before the children
            // that were waiting for it.
            foreach (var resource in onlyResource is { } target ? new[] { target } : SyncResourcesCatalog.PullOrder)
            {
                // The queue is read in pages keyed by guid. afterGuid advances to the last guid of
                // each page, so the next LoadAsync continues after it.
                var afterGuid = "";
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Without a caller transaction each page commits on its own. Work already done
                    // survives a cancellation or failure on a later page.
                    var owned = transaction is null ? connection.BeginTransaction() : null;
                    try
                    {
                        var current = transaction ?? owned!;
                        var rows = await SyncInbox.LoadAsync(connection, cancellationToken, current, resource, afterGuid).ConfigureAwait(false);
                        foreach (var deferred in rows)
                            await ApplyItemAsync(connection, resource, SyncEntityMapping.For(resource), deferred.Item, cancellationToken, current).ConfigureAwait(false);
                        if (owned is not null) await owned.CommitAsync(cancellationToken).ConfigureAwait(false);
                        // The empty page is committed before the break, so an owned transaction
                        // never stays open.
                        if (rows.Count == 0) break;
                        afterGuid = rows[^1].Item.Guid;
                    }
                    finally { if (owned is not null) await owned.DisposeAsync(); }
                }
            }

            var after = await SyncInbox.CountAsync(connection, cancellationToken, transaction, onlyResource).ConfigureAwait(false);
            // The queue did not shrink during this pass, so another pass would apply nothing new,
            // and the loop ends.
            if (after >= left) break;
            left = after;
        }

        LeftoverDeferredCount = left;
        // Math.Max keeps the result at zero or above, even if the queue ends up larger than at the
        // start.
        return Math.Max(0, before - left);
    }

    /// <summary>
    /// Decides, for one record, between skipping it, recording a conflict, taking only its usn,
    /// merging field by field, deferring it or upserting it. Every branch that does not throw
    /// removes the record's inbox entry or stores it there, which keeps the queue in step with the
    /// tables.
    /// </summary>
    private async Task ApplyItemAsync(SqliteConnection connection, SyncResource resource, SyncEntityMapping mapping, SyncItem item, CancellationToken cancellationToken, SqliteTransaction transaction, bool replaceLocalEdits = false)
    {
        // This walks the payload's nested child collections before any table is read.
        ValidateChildShape(mapping.Children, item.Dictionary);
        // A null state means there is no local row. Every check below that reads state treats null
        // as a fresh record that goes straight to the dependency check and upsert.
        var state = await SqliteSync.LocalStateAsync(connection, mapping.Table, item.Guid, cancellationToken, transaction).ConfigureAwait(false);

        // Для записи с локальным запретом обмена серверная версия не применяется. При полной замене локальных
        // данных такая запись прерывает применение.
        if (state?.DenySync == true)
        {
            // In normal mode a record with sync denied is dropped from the inbox and counted. In
            // full-replace mode the whole apply fails, so the caller's transaction can be rolled
            // back.
            if (replaceLocalEdits)
                throw SyncException.ApplyFailed("Обмен для записи запрещён.");
            await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
            KeptDenySync++;
            return;
        }
        // A local deletion with a higher usn than the incoming record means the record is older
        // than the deletion. It is dropped without touching any counter.
        if (!replaceLocalEdits && state is { IsDeleted: true } deletedState && item.Usn < deletedState.Usn)
        {
            await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
            return;
        }

        SyncMergePlan? cleanChildPlan = null;
        // The dirty-children query runs only when a local row exists and local edits are being
        // kept.
        var hasDirtyChildren = !replaceLocalEdits && state is not null && await SyncFieldMerge.HasDirtyChildrenAsync(connection, transaction, mapping, item.Guid, cancellationToken).ConfigureAwait(false);
        // This block handles only rows that have a local field edit, edited child rows, or both.
        // Clean rows skip ahead to the dependency check.
        if (!replaceLocalEdits && state is { } liveState && (liveState.Changed || hasDirtyChildren))
        {
            // A locally deleted row never takes server fields here. It either keeps a conflict or
            // takes just the server usn.
            if (liveState.IsDeleted)
            {
                // With dirty child rows on a deleted record nothing is merged; the server version is
                // kept as a conflict and the local data stays untouched.
                if (hasDirtyChildren)
                {
                    // Duplicates are harmless here, because RecordConflictAsync inserts nothing
                    // when an unresolved conflict with the same kind, guid and usn already exists.
                    await RecordConflictAsync(connection, mapping, item, cancellationToken, transaction).ConfigureAwait(false);
                    KeptLocalEdit++;
                    await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
                    return;
                }
                // Only the usn moves forward, so the local deletion stays in place and later
                // records are measured against the new revision.
                await using var adopt = connection.CreateCommand();
                adopt.Transaction = transaction;
                adopt.CommandText = $"UPDATE {SqliteSync.Quote(mapping.Table)} SET usn = $usn WHERE guid = $guid;";
                adopt.Parameters.AddWithValue("$usn", item.Usn);
                adopt.Parameters.AddWithValue("$guid", item.Guid);
                await adopt.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                AdoptedRevision++;
                await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
                return;
            }
            // The baseline is the last server version that local edits started from, and it is
            // loaded only when the row itself is changed. With only dirty children, baseline stays
            // null and no field merge is planned.
            var baseline = !liveState.Changed ? null : await EvvaTro.Core.Sync.SyncBase.TryLoadAsync(connection, transaction, mapping.Table, item.Guid, cancellationToken).ConfigureAwait(false);
            // Without a baseline no three-way merge is possible, so the local edit is kept. A
            // conflict is recorded only if the incoming usn is newer than the local one, and older
            // or equal records are just dropped from the inbox.
            if (liveState.Changed && baseline is null)
            {
                if (item.Usn > liveState.Usn) await RecordConflictAsync(connection, mapping, item, cancellationToken, transaction).ConfigureAwait(false);
                KeptLocalEdit++;
                await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
                return;
            }

            // The current local row, with its children, serves as the "local" side of the merge.
            var local = await SyncPayloadBuilder.BodyAsync(connection, item.Guid, mapping, null, cancellationToken, transaction).ConfigureAwait(false);
            // For a changed row, Plan compares each mapped field across local, server and
            // baseline. For children-only edits it starts empty, so IncludeChildrenAsync alone
            // fills it.
            var plan = liveState.Changed ? SyncFieldMerge.Plan(mapping.Fields, local, item.Dictionary, baseline) : new SyncMergePlan();
            await SyncFieldMerge.IncludeChildrenAsync(connection, transaction, mapping.Children, item.Guid, local, item.Dictionary, plan, cancellationToken).ConfigureAwait(false);
            // Any field or child conflict keeps the entire local version. The same rule applies as
            // for a missing baseline: a conflict row only when the incoming usn is newer.
            if (plan.Conflicts.Count > 0)
            {
                if (item.Usn > liveState.Usn) await RecordConflictAsync(connection, mapping, item, cancellationToken, transaction).ConfigureAwait(false);
                KeptLocalEdit++;
                await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
                return;
            }
            // A changed row is finished inside this block and returns from it. The dependency
            // check and UpsertAsync below run only for rows without a local field edit.
            if (liveState.Changed)
            {
                // Fields the plan takes from the server are written first, then child takes, then
                // the child baselines are moved to the server version.
                await SyncFieldMerge.ApplyTakesAsync(connection, transaction, mapping.Table, item.Guid, plan.Takes, item.Dictionary, cancellationToken).ConfigureAwait(false);
                await SyncFieldMerge.ApplyChildTakesAsync(connection, transaction, plan, cancellationToken).ConfigureAwait(false);
                await SyncFieldMerge.RebaseChildrenAsync(connection, transaction, mapping.Children, item.Guid, item.Dictionary, cancellationToken).ConfigureAwait(false);
                // The row stays edited if the plan kept any local field value, or if a child row
                // is still dirty after the child takes.
                var stillEdited = plan.KeptLocal > 0 || await SyncFieldMerge.HasDirtyChildrenAsync(connection, transaction, mapping, item.Guid, cancellationToken).ConfigureAwait(false);
                await using (var adopt = connection.CreateCommand())
                {
                    adopt.Transaction = transaction;
                    adopt.CommandText = $"UPDATE {SqliteSync.Quote(mapping.Table)} SET usn = $usn, isChanged = $dirty WHERE guid = $guid;";
                    adopt.Parameters.AddWithValue("$usn", item.Usn);
                    // isChanged is set to 2 when local edits remain and to 0 when the merge took
                    // everything from the server.
                    adopt.Parameters.AddWithValue("$dirty", stillEdited ? 2 : 0);
                    adopt.Parameters.AddWithValue("$guid", item.Guid);
                    await adopt.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    if (stillEdited)
                    {
                        // The baseline moves to the server row, so the next merge compares local
                        // edits with this version and not the older one.
                        await EvvaTro.Core.Sync.SyncBase.RebaseAsync(connection, transaction, mapping.Table, item.Guid, SyncFieldMerge.ServerRowJson(mapping.Fields, item.Dictionary), cancellationToken).ConfigureAwait(false);
                        KeptLocalEdit++;
                    }
                    else
                    {
                        // No local edit remains, so the baseline is deleted and the row counts as
                        // a plain update.
                        await EvvaTro.Core.Sync.SyncBase.DeleteAsync(connection, transaction, mapping.Table, item.Guid, cancellationToken).ConfigureAwait(false);
                        Updated++;
                    }
                    // Children are applied without replaceLocalEdits. UpsertRowAsync therefore
                    // leaves alone any child row that is still marked changed.
                    await ApplyChildrenAsync(connection, mapping.Children, item.Guid, item.Dictionary, cancellationToken, transaction).ConfigureAwait(false);
                    await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
                    return;
                }
            }
            // Only the dirty-children case reaches this point. Its child plan is applied after the
            // dependency check, so a deferred record leaves the children untouched.
            cleanChildPlan = plan;
        }

        // Only top-level reference fields are checked here. Child rows check their own references
        // in ApplyChildrenAsync.
        var missing = await MissingDependenciesAsync(connection, mapping.Table, mapping.Fields, item.Dictionary, cancellationToken, transaction).ConfigureAwait(false);
        if (missing.Count > 0)
        {
            // При полной замене локальных данных запись без загруженных связанных записей не откладывается:
            // применение прерывается целиком.
            if (replaceLocalEdits)
                throw SyncException.ApplyFailed("Не загружены связанные записи серверной версии.");

            // Each missing reference is added only if the list does not already hold it. The
            // record goes to SYNC_INBOX and waits for ApplyDeferredAsync.
            foreach (var dependency in missing)
                if (!PendingDependencies.Contains(dependency)) PendingDependencies.Add(dependency);
            await SyncInbox.StoreAsync(connection, resource, item, cancellationToken, transaction).ConfigureAwait(false);
            ItemsDeferred++;
            return;
        }

        // The child takes and rebase run for rows reached through the dirty-children branch.
        if (cleanChildPlan is not null)
        {
            await SyncFieldMerge.ApplyChildTakesAsync(connection, transaction, cleanChildPlan, cancellationToken).ConfigureAwait(false);
            await SyncFieldMerge.RebaseChildrenAsync(connection, transaction, mapping.Children, item.Guid, item.Dictionary, cancellationToken).ConfigureAwait(false);
        }

        // UpsertAsync returns true only when it inserted a new row.
        var inserted = await UpsertAsync(connection, mapping, item, cancellationToken, transaction).ConfigureAwait(false);
        if (inserted) Inserted++; else Updated++;
        // The owned note is written after the upsert, because its UPDATE needs the row to exist.
        await ApplyOwnedNoteAsync(connection, mapping, item, cancellationToken, transaction).ConfigureAwait(false);
        // In full-replace mode replaceLocalEdits is passed on, so edited child rows are
        // overwritten and child rows missing from the server version can be soft-deleted.
        await ApplyChildrenAsync(connection, mapping.Children, item.Guid, item.Dictionary, cancellationToken, transaction, replaceLocalEdits).ConfigureAwait(false);
        // Removal runs last, so an exception anywhere above leaves the inbox entry in place.
        await SyncInbox.RemoveAsync(connection, resource, item.Guid, item.Usn, cancellationToken, transaction).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds matching column and value lists that start with guid and usn. Fields that are
    /// write-only, the guid column itself, an explicit usn column, and fields whose SQL value is
    /// null are left out. An UPDATE therefore never blanks a column the server did not send.
    /// </summary>
    private async Task<bool> UpsertAsync(SqliteConnection connection, SyncEntityMapping mapping, SyncItem item, CancellationToken cancellationToken, SqliteTransaction transaction)
    {
        var columns = new List<string> { "guid", "usn" };
        var values = new List<object?> { item.Guid, item.Usn };
        foreach (var field in mapping.Fields.Where(itemField => !itemField.IsWriteOnly && itemField.Column != "guid"))
        {
            // Привязку начисления к счёту или акту не перезаписываем, пока у документа есть неотправленные правки
            // или неразрешённый конфликт.
            if (mapping.Table == "FINANCE_CHARGE" && (field.Column is "invoiceGuid" or "actGuid")
                && await HasPendingDocumentCompositionAsync(connection, item, field, cancellationToken, transaction).ConfigureAwait(false))
                continue;
            // A null value means the column is left out entirely. It is not written as NULL.
            var value = SqliteSync.SqlValue(field, item.Dictionary);
            if (value is not null && !string.Equals(field.Column, "usn", StringComparison.OrdinalIgnoreCase))
            {
                columns.Add(field.Column); values.Add(value);
            }
        }

        // These are the OmitUntilAuthoritative fields this record actually wrote, and
        // MarkWrittenAsync flags them after the write.
        var authoritative = mapping.Fields.Where(item => item.OmitUntilAuthoritative && columns.Contains(item.Column, StringComparer.OrdinalIgnoreCase)).ToList();
        var exists = await SqliteSync.ExistsAsync(connection, mapping.Table, "guid", item.Guid, cancellationToken, transaction).ConfigureAwait(false);

        if (exists)
        {
            // Column k uses parameter $pk. Example: columns [guid, usn, title] give "usn = $p1,
            // title = $p2 WHERE guid = $p0".
            var assignments = columns.Skip(1).Select((column, index) => $"{SqliteSync.Quote(column)} = $p{index + 1}");
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = $"UPDATE {SqliteSync.Quote(mapping.Table)} SET {string.Join(", ", assignments)} WHERE guid = $p0;";
            for (var index = 0; index < columns.Count; index++)
                update.Parameters.AddWithValue($"$p{index}", values[index] ?? DBNull.Value);
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Fields are marked only after the write succeeded, on the same transaction.
            await MarkWrittenAsync(connection, transaction, mapping.Table, item.Guid, authoritative, cancellationToken).ConfigureAwait(false);
            return false;
        }

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // The INSERT uses the same column order and numbering, with $p0 as the guid.
        insert.CommandText = $"INSERT INTO {SqliteSync.Quote(mapping.Table)} ({string.Join(", ", columns.Select(SqliteSync.Quote))}) VALUES ({string.Join(", ", columns.Select((_, index) => "$p" + index))});";
        for (var index = 0; index < columns.Count; index++)
            insert.Parameters.AddWithValue($"$p{index}", values[index] ?? DBNull.Value);
        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await MarkWrittenAsync(connection, transaction, mapping.Table, item.Guid, authoritative, cancellationToken).ConfigureAwait(false);
        return true;
    }

    // Отмечает поля, записанные из серверной версии строки.
    private static async Task MarkWrittenAsync(SqliteConnection connection, SqliteTransaction transaction, string table, string guid, IReadOnlyList<SyncFieldMap> fields, CancellationToken cancellationToken)
    {
        // Each listed column gets its own FieldAuthority.MarkAsync call. An empty list does
        // nothing.
        foreach (var field in fields)
            await EvvaTro.Core.Sync.FieldAuthority.MarkAsync(connection, transaction, table, guid, field.Column, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true when the document currently linked to the charge, or the document the incoming
    /// record links to, has local changes. That means a nonzero isChanged, an outbox entry not done
    /// with an empty command, or an unresolved conflict.
    /// </summary>
    private static async Task<bool> HasPendingDocumentCompositionAsync(SqliteConnection connection, SyncItem item, SyncFieldMap field, CancellationToken token, SqliteTransaction transaction)
    {
        // The checked column picks both the entity kind and the document table: invoiceGuid maps
        // to invoice and FINANCE_INVOICE, otherwise act and FINANCE_ACT.
        var kind = field.Column == "invoiceGuid" ? "invoice" : "act";
        var table = kind == "invoice" ? "FINANCE_INVOICE" : "FINANCE_ACT";
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
SELECT EXISTS(SELECT 1 FROM {table} d
  WHERE (d.guid=(SELECT {field.Column} FROM FINANCE_CHARGE WHERE guid=$charge) OR d.guid=$incoming)
    AND (COALESCE(d.isChanged,0)<>0
      OR EXISTS(SELECT 1 FROM SYNC_OUTBOX q WHERE q.entityKind=$kind AND q.entityGuid=d.guid AND q.state<>'done' AND COALESCE(q.command,'')='')
      OR EXISTS(SELECT 1 FROM SYNC_CONFLICT c WHERE c.entityKind=$kind AND c.entityGuid=d.guid AND c.resolution='unresolved')));
""";
        command.Parameters.AddWithValue("$charge", item.Guid);
        // When the incoming record has no link under WriteKey, DBNull is bound and only the
        // currently linked document is checked.
        command.Parameters.AddWithValue("$incoming", SyncJson.LookupString(item.Dictionary, field.WriteKey) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$kind", kind);
        var value = await command.ExecuteScalarAsync(token).ConfigureAwait(false);
        // EXISTS yields 0 or 1, so any nonzero value means a document edit is pending.
        return Convert.ToInt32(value) != 0;
    }

    /// <summary>
    /// Applies each child collection the payload carries and recurses into grandchildren. A
    /// collection missing from the payload is skipped whole, so its local rows are neither updated
    /// nor soft-deleted.
    /// </summary>
    private async Task ApplyChildrenAsync(SqliteConnection connection, IReadOnlyList<SyncChildMapping> children, string parentGuid, IReadOnlyDictionary<string, object?> raw, CancellationToken cancellationToken, SqliteTransaction transaction, bool replaceLocalEdits = false)
    {
        foreach (var child in children)
        {
            // Only keys that are present count. An empty collection still goes on, so all its
            // local rows become soft-delete candidates.
            if (!child.ReadKeys.Any(raw.ContainsKey)) continue;
            if (replaceLocalEdits)
            {
                // Метка изменения снимается со всех дочерних строк родителя, чтобы строки, которых нет в серверной
                // версии, не считались несохранёнными изменениями.
                await using var clean = connection.CreateCommand();
                // SoftDeleteMissingChildrenAsync touches only rows with isChanged = 0, so clearing
                // the flag first lets full replace delete local-only child rows as well.
                clean.Transaction = transaction;
                clean.CommandText = $"UPDATE {SqliteSync.Quote(child.Table)} SET isChanged=0 WHERE {SqliteSync.Quote(child.ParentColumn)}=$parent;";
                clean.Parameters.AddWithValue("$parent", parentGuid);
                await clean.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            var rows = SqliteSync.ChildRows(raw, child);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                await ApplyInlineReferencesAsync(connection, child, row, cancellationToken, transaction).ConfigureAwait(false);
                // A row without a guid gets a new one here. The same value is put into withKeys,
                // so UpsertRowAsync uses it and does not generate another.
                var guid = SyncJson.LookupString(row, "guid") ?? Guid.NewGuid().ToString();
                // The guid is marked as seen before the dependency check, so a row skipped for a
                // missing reference is not soft-deleted.
                seen.Add(guid);
                var missing = await MissingDependenciesAsync(connection, child.Table, child.Fields, row, cancellationToken, transaction).ConfigureAwait(false);
                // A child with a missing reference is skipped without deferring anything itself.
                // The reference is only added to PendingDependencies.
                if (missing.Count > 0)
                {
                    foreach (var dependency in missing)
                        if (!PendingDependencies.Contains(dependency)) PendingDependencies.Add(dependency);
                    continue;
                }
                // The parent link is set under the snake_case server key and under the local
                // column name, so SqlValue finds it whichever key a field reads.
                var withKeys = new Dictionary<string, object?>(row, StringComparer.Ordinal) { ["guid"] = guid, [ToServerKey(child.ParentColumn)] = parentGuid };
                withKeys[child.ParentColumn] = parentGuid;
                await UpsertRowAsync(connection, child.Table, child.Fields, withKeys, parentGuid, child.ParentColumn, cancellationToken, transaction, replaceLocalEdits).ConfigureAwait(false);
                // Grandchildren are read from the same row and attached to this child's guid.
                await ApplyChildrenAsync(connection, child.Children, guid, row, cancellationToken, transaction, replaceLocalEdits).ConfigureAwait(false);
            }
            await SoftDeleteMissingChildrenAsync(connection, child, parentGuid, seen, cancellationToken, transaction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Soft-deletes local child rows of the parent that are not deleted yet and whose guids did not
    /// appear in the server payload.
    /// </summary>
    private static async Task SoftDeleteMissingChildrenAsync(SqliteConnection connection, SyncChildMapping child,
        string parentGuid, HashSet<string> seen, CancellationToken cancellationToken, SqliteTransaction transaction)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
SELECT guid FROM {SqliteSync.Quote(child.Table)}
 WHERE {SqliteSync.Quote(child.ParentColumn)} = $parent AND COALESCE(isDeleted, 0) = 0;
""";
        command.Parameters.AddWithValue("$parent", parentGuid);
        var existing = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) existing.Add(reader.GetString(0));

        // Дочерние строки, которых нет в серверной версии, помечаются удалёнными, если у них нет локальных правок.
        foreach (var missing in existing.Where(item => !seen.Contains(item)))
        {
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // Rows with local edits are skipped through isChanged and stay live.
            update.CommandText = $"UPDATE {SqliteSync.Quote(child.Table)} SET isDeleted = 1 WHERE guid = $guid AND COALESCE(isChanged, 0) = 0;";
            update.Parameters.AddWithValue("$guid", missing);
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes one child row. guid and the parent column always come first, and a field that maps to
    /// either of them is not added again.
    /// </summary>
    private static async Task UpsertRowAsync(SqliteConnection connection, string table, IReadOnlyList<SyncFieldMap> fields, IReadOnlyDictionary<string, object?> raw, string parentGuid, string parentColumn, CancellationToken cancellationToken, SqliteTransaction transaction, bool replaceLocalEdits = false)
    {
        var guid = SyncJson.LookupString(raw, "guid") ?? Guid.NewGuid().ToString();
        var columns = new List<string> { "guid", parentColumn };
        var values = new List<object?> { guid, parentGuid };
        foreach (var field in fields.Where(item => item.Column != "guid"))
        {
            var value = SqliteSync.SqlValue(field, raw);
            // The Contains check keeps duplicate columns out. A field for parentColumn is dropped
            // in favour of parentGuid.
            if (value is not null && !columns.Contains(field.Column, StringComparer.OrdinalIgnoreCase)) { columns.Add(field.Column); values.Add(value); }
        }

        var exists = await SqliteSync.ExistsAsync(connection, table, "guid", guid, cancellationToken, transaction).ConfigureAwait(false);

        // An existing row with isChanged > 0 keeps its local values unless replaceLocalEdits is
        // set.
        if (exists && !replaceLocalEdits && await RowEditedAsync(connection, transaction, table, guid, cancellationToken).ConfigureAwait(false))
            return;

        var authoritative = fields.Where(item => item.OmitUntilAuthoritative && columns.Contains(item.Column, StringComparer.OrdinalIgnoreCase)).ToList();
        if (exists)
        {
            // Uses the same parameter numbering as UpsertAsync, with $p0 as the guid and $p1 as
            // the parent column.
            var assignments = columns.Skip(1).Select((column, index) => $"{SqliteSync.Quote(column)} = $p{index + 1}");
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = $"UPDATE {SqliteSync.Quote(table)} SET {string.Join(", ", assignments)} WHERE guid = $p0;";
            for (var index = 0; index < columns.Count; index++)
                update.Parameters.AddWithValue($"$p{index}", values[index] ?? DBNull.Value);
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await MarkWrittenAsync(connection, transaction, table, guid, authoritative, cancellationToken).ConfigureAwait(false);
            return;
        }

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = $"INSERT INTO {SqliteSync.Quote(table)} ({string.Join(", ", columns.Select(SqliteSync.Quote))}) VALUES ({string.Join(", ", columns.Select((_, index) => "$p" + index))});";
        for (var index = 0; index < columns.Count; index++)
            insert.Parameters.AddWithValue($"$p{index}", values[index] ?? DBNull.Value);
        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await MarkWrittenAsync(connection, transaction, table, guid, authoritative, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when the row does not exist or isChanged is NULL or 0, and true for any
    /// positive value.
    /// </summary>
    private static async Task<bool> RowEditedAsync(SqliteConnection connection, SqliteTransaction transaction,
        string table, string guid, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT COALESCE(isChanged, 0) FROM {SqliteSync.Quote(table)} WHERE guid = $guid;";
        command.Parameters.AddWithValue("$guid", guid);
        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return scalar is not null and not DBNull
            && Convert.ToInt32(scalar, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Makes sure every lookup value embedded in a child row exists in its reference table before
    /// the row is written.
    /// </summary>
    private static async Task ApplyInlineReferencesAsync(SqliteConnection connection, SyncChildMapping child, IReadOnlyDictionary<string, object?> row, CancellationToken cancellationToken, SqliteTransaction transaction)
    {
        foreach (var reference in child.InlineReferences)
        {
            // Only a nested object stored under ServerKey counts. Plain values are ignored.
            if (!row.TryGetValue(reference.ServerKey, out var value) || value is not IReadOnlyDictionary<string, object?> inline) continue;
            // The code is read from the CodeColumn key or from "code", and the title from the
            // ValueColumn key or from "value".
            var code = SyncJson.LookupString(inline, reference.CodeColumn, "code");
            var title = SyncJson.LookupString(inline, reference.ValueColumn, "value");
            if (string.IsNullOrWhiteSpace(code)) continue;
            // Codes that already exist are left as they are, so an existing title is never
            // replaced.
            if (await SqliteSync.ExistsAsync(connection, reference.Table, reference.CodeColumn, code, cancellationToken, transaction).ConfigureAwait(false)) continue;

            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = $"""
INSERT OR IGNORE INTO {SqliteSync.Quote(reference.Table)}
    ({SqliteSync.Quote(reference.CodeColumn)}, {SqliteSync.Quote(reference.ValueColumn)})
VALUES ($code, $value);
""";
            insert.Parameters.AddWithValue("$code", code);
            // When no title was sent, the code is stored as its own title.
            insert.Parameters.AddWithValue("$value", title ?? code);
            // A SqliteException from this insert is swallowed, so the child row is still applied
            // without the new lookup value.
            try { await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
            catch (SqliteException) { }
        }
    }

    /// <summary>
    /// Copies a single note text into the row's note column, taken from the note list under
    /// OwnedNote.ServerKey.
    /// </summary>
    private static async Task ApplyOwnedNoteAsync(SqliteConnection connection, SyncEntityMapping mapping, SyncItem item, CancellationToken cancellationToken, SqliteTransaction transaction)
    {
        if (mapping.OwnedNote is null || !item.Dictionary.TryGetValue(mapping.OwnedNote.ServerKey, out var value) || value is not IEnumerable<object?> notes) return;
        var workspace = await EvvaTro.Core.Sync.SyncWorkspaceStore.LoadAsync(connection, cancellationToken, transaction).ConfigureAwait(false);
        // The workspace's person guid decides whose note is taken. Without a known person, the
        // first note in the list is used.
        var owner = workspace?.PersonGuid;
        foreach (var note in notes.OfType<IReadOnlyDictionary<string, object?>>())
        {
            var noteOwner = SyncJson.LookupString(note, mapping.OwnedNote.OwnerKey);
            // A note that belongs to another person is skipped, with the owner compared
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(owner) && !string.Equals(noteOwner, owner, StringComparison.OrdinalIgnoreCase)) continue;
            var text = SyncJson.LookupString(note, mapping.OwnedNote.TextKey);
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = $"UPDATE {SqliteSync.Quote(mapping.Table)} SET {SqliteSync.Quote(mapping.OwnedNote.Column)} = $note WHERE guid = $guid;";
            update.Parameters.AddWithValue("$note", text ?? (object)DBNull.Value);
            update.Parameters.AddWithValue("$guid", item.Guid);
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Only the first matching note is written. If none matches, the column keeps its
            // current value.
            break;
        }
    }

    /// <summary>
    /// Records a conflict that holds the server payload and a snapshot of the current local row.
    /// The insert is skipped while an unresolved conflict with the same kind, guid and usn exists.
    /// </summary>
    private static async Task RecordConflictAsync(SqliteConnection connection, SyncEntityMapping mapping, SyncItem item, CancellationToken cancellationToken, SqliteTransaction transaction)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO SYNC_CONFLICT
    (operationId, entityKind, entityGuid, serverUsn, localPayload, serverPayload, detectedAt, resolution)
SELECT NULL, $kind, $guid, $usn, $local, $server, $now, 'unresolved'
 WHERE NOT EXISTS (SELECT 1 FROM SYNC_CONFLICT WHERE entityKind = $kind
     AND entityGuid = $guid AND serverUsn = $usn AND resolution = 'unresolved');
""";
        // The kind is the catalog's name for the table, or the raw table name when the catalog has
        // no resource for it.
        command.Parameters.AddWithValue("$kind", (SyncResourcesCatalog.ForLocalTable(mapping.Table) is { } syncResource
            ? SyncResourcesCatalog.EntityKind(syncResource) : null) ?? mapping.Table);
        command.Parameters.AddWithValue("$guid", item.Guid);
        command.Parameters.AddWithValue("$usn", item.Usn);
        var localPayload = await SyncPayloadBuilder.BodyAsync(connection, item.Guid, mapping, null, cancellationToken, transaction).ConfigureAwait(false);
        command.Parameters.AddWithValue("$local", JsonSerializer.Serialize(localPayload, SyncJson.Options));
        // The server side is stored as the record's original JSON text, not rebuilt from the
        // parsed dictionary.
        command.Parameters.AddWithValue("$server", item.Raw.GetRawText());
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns one SyncDependency for each reference field whose guid is not found in the related
    /// resource's table. Empty references and authorship columns never count.
    /// </summary>
    private static async Task<List<SyncDependency>> MissingDependenciesAsync(SqliteConnection connection, string table, IReadOnlyList<SyncFieldMap> fields, IReadOnlyDictionary<string, object?> raw, CancellationToken cancellationToken, SqliteTransaction transaction)
    {
        var missing = new List<SyncDependency>();
        foreach (var field in fields.Where(item => item.Kind == SyncFieldKind.Reference))
        {
            if (IsAuthorshipColumn(field.Column)) continue;
            var reference = SqliteSync.SqlValue(field, raw) as string;
            if (string.IsNullOrWhiteSpace(reference)) continue;

            // The related resource is chosen from the column name, and the order of the arms
            // matters. caseStageGuid is excluded before the "case" test. "person" and the other
            // people words win over "case". Examples: customerGuid gives Person, parentCaseGuid
            // gives Case, docGuid gives nothing.
            var resource = field.Column switch
            {
                "caseStageGuid" => (SyncResource?)null,
                var column when column is "ownerGuid" or "contractorGuid" or "creditedPartyGuid" => SyncResource.Person,
                "monitoringCaseGuid" => SyncResource.MonitoringCase,
                "monitoringRequestGuid" => SyncResource.MonitoringRequest,
                var column when column.Contains("person", StringComparison.OrdinalIgnoreCase)
                    || column.Contains("author", StringComparison.OrdinalIgnoreCase)
                    || column.Contains("createdBy", StringComparison.OrdinalIgnoreCase)
                    || column.Contains("updatedBy", StringComparison.OrdinalIgnoreCase)
                    || column.Contains("responsible", StringComparison.OrdinalIgnoreCase)
                    || column.Contains("customer", StringComparison.OrdinalIgnoreCase)
                    || column.Contains("payer", StringComparison.OrdinalIgnoreCase) => SyncResource.Person,
                var column when column.Contains("case", StringComparison.OrdinalIgnoreCase) => SyncResource.Case,
                _ => null,
            };
            // Columns that match no resource are never treated as dependencies.
            if (resource is null) continue;
            var relatedTable = SyncEntityMapping.For(resource.Value).Table;
            // The check only asks whether a row with this guid exists in the related table. Such a
            // row is treated as loaded whatever its state.
            if (!await SqliteSync.ExistsAsync(connection, relatedTable, "guid", reference, cancellationToken, transaction).ConfigureAwait(false))
                missing.Add(new SyncDependency(resource.Value, reference));
        }
        return missing;
    }

    /// <summary>
    /// Recurses through every nested child collection of the payload, by way of ChildRows, before
    /// ApplyItemAsync reads any table.
    /// </summary>
    private static void ValidateChildShape(IReadOnlyList<SyncChildMapping> children, IReadOnlyDictionary<string, object?> raw)
    {
        foreach (var child in children)
        {
            foreach (var row in SqliteSync.ChildRows(raw, child))
            {
                ValidateChildShape(child.Children, row);
            }
        }
    }

    /// <summary>
    /// Covers both camelCase and snake_case spellings, compared case-insensitively. These
    /// references never cause a record to be deferred.
    /// </summary>
    private static bool IsAuthorshipColumn(string column)
        => column.Equals("createdBy", StringComparison.OrdinalIgnoreCase)
           || column.Equals("updatedBy", StringComparison.OrdinalIgnoreCase)
           || column.Equals("created_by", StringComparison.OrdinalIgnoreCase)
           || column.Equals("updated_by", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns a camelCase column into the snake_case server key. Example: "parentGuid" becomes
    /// "parent_guid". A leading capital is only lowercased, so "ParentGuid" also becomes
    /// "parent_guid".
    /// </summary>
    private static string ToServerKey(string column)
        => string.Concat(column.Select((ch, index) => index > 0 && char.IsUpper(ch) ? "_" + char.ToLowerInvariant(ch) : char.ToLowerInvariant(ch).ToString()));
}
