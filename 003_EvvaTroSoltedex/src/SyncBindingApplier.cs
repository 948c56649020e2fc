/*
 * Rebinds locally created SQLite rows to the keys the server assigned, keeping everything that
 * refers to them consistent. RelinkAsync handles any synced resource: IncomingReferencesAsync
 * finds the columns that can hold the row's key, those columns are rewritten, and the local row is
 * then either dropped or rekeyed. The current-user path has three parts.
 * EnsureCurrentUserIdentityResolvedAsync blocks pushes while an identity question is open, and
 * CurrentUserCandidatesAsync lists the cards that question is about. RelinkCurrentUserAsync merges
 * a confirmed card through MergeIdentityAsync, which also rewrites JSON text via a temporary SQL
 * function backed by RelinkIdentityValue. Each write runs inside one transaction with foreign-key
 * checks deferred until commit.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EvvaTro.Core.Sync;

namespace EvvaTro.Soltedex;

/// <summary>Local contract: Swagger "Привязка ошибок", SyncContractV1 §10.11: a local table row
/// whose key was reported via UNKNOWN_REFERENCE is dirty; replace the trusted server key, then push
/// it back. Only the local↔server swap differs.</summary>
public static class SyncBindingApplier
{
    /// <summary>Swaps local identity for the server's, both as the row's key and in every local
    /// reference. SQLite forbids updating a table-name bind parameter, so the (fixed) table name
    /// is interpolated into the command text; the rest uses bound parameters. Must run before the
    /// row re-enters the outbox or the references applied (CTO-BINDING-RECONCILE).</summary>
    public static async Task<int> RelinkAsync(
        SqliteConnection connection,
        string localGuid,
        string serverGuid,
        SyncResource resource,
        CancellationToken cancellationToken = default,
        SqliteTransaction transaction = null)
    {
        // The comparison ignores case, like the NOCASE collation used in every WHERE below. Equal
        // keys leave nothing to move, so this returns 0 before any transaction is opened.
        if (string.Equals(localGuid, serverGuid, StringComparison.OrdinalIgnoreCase))
            return 0;

        // Without a caller transaction, the method calls itself once with its own transaction, so
        // every update below commits or rolls back together. If the inner call throws, CommitAsync
        // is skipped and disposing the uncommitted transaction discards its work.
        if (transaction == null)
        {
            var ownedTransaction = connection.BeginTransaction();
            try
            {
                var relinked = await RelinkAsync(
                    connection,
                    localGuid,
                    serverGuid,
                    resource,
                    cancellationToken,
                    ownedTransaction).ConfigureAwait(false);
                await ownedTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return relinked;
            }
            finally
            {
                await ownedTransaction.DisposeAsync();
            }
        }

        var table = SyncEntityMapping.For(resource).Table;
        // References are collected before anything is rewritten. Each pair is a table and column
        // that may hold this table's key, found either by column name or by a declared foreign
        // key.
        var references = await IncomingReferencesAsync(
            connection,
            table,
            cancellationToken,
            transaction).ConfigureAwait(false);

        // Deferring lets references point at serverGuid before a row carries that key, because the
        // rekey happens last. With foreign keys enforced, the first reference update could
        // otherwise fail at once.
        await using var prepare = connection.CreateCommand();
        prepare.Transaction = transaction;
        prepare.CommandText = "PRAGMA defer_foreign_keys = ON;";
        await prepare.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // Whether the server's copy is already stored locally decides the final step: delete the
        // local duplicate or rename it in place.
        var serverExists = await SqliteSync.ExistsAsync(
            connection,
            table,
            "guid",
            serverGuid,
            cancellationToken,
            transaction).ConfigureAwait(false);
        var changed = 0;
        // Table and column names cannot be bound parameters, so they are quoted into the text
        // while both keys stay bound. The return value counts only the referring rows rewritten
        // here, not the row itself. For example, 3 matching rows in one table and 1 in another
        // return 4.
        foreach (var (referringTable, column) in references)
        {
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = $"UPDATE {SqliteSync.Quote(referringTable)} SET {SqliteSync.Quote(column)} = $server WHERE {SqliteSync.Quote(column)} = $local COLLATE NOCASE;";
            update.Parameters.AddWithValue("$server", serverGuid);
            update.Parameters.AddWithValue("$local", localGuid);
            changed += await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The server row already exists, so renaming the local row would collide on guid. Because
        // all references now point at the server key, the local row is simply removed.
        if (serverExists)
        {
            await using var discard = connection.CreateCommand();
            discard.Transaction = transaction;
            discard.CommandText = "DELETE FROM " + SqliteSync.Quote(table) + " WHERE guid = $local COLLATE NOCASE;";
            discard.Parameters.AddWithValue("$local", localGuid);
            await discard.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return changed;
        }

        // The local row is rekeyed in place, and usn and isChanged are overwritten with -1 and 2
        // whatever they held. For person rows, those values satisfy the Unmatched test in
        // CurrentUserCandidatesAsync.
        await using var replace = connection.CreateCommand();
        replace.Transaction = transaction;
        replace.CommandText = "UPDATE " + SqliteSync.Quote(table) + @"
   SET guid = $server, usn = $usn, isChanged = 2
 WHERE guid = $local COLLATE NOCASE;";
        replace.Parameters.AddWithValue("$server", serverGuid);
        replace.Parameters.AddWithValue("$usn", -1);
        replace.Parameters.AddWithValue("$local", localGuid);
        await replace.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return changed;
    }

    /// <summary>
    /// Guard that throws IdentityUnresolved in two cases. The first is when the workspace records
    /// an open identity decision. The second is when the workspace is Bound and
    /// CurrentUserCandidatesAsync still returns at least one card for its personGuid. A missing
    /// workspace or any other state passes without a query.
    /// </summary>
    public static async Task EnsureCurrentUserIdentityResolvedAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken = default)
    {
        var workspace = await SyncWorkspaceStore.LoadAsync(connection, cancellationToken).ConfigureAwait(false);
        if (workspace?.HasPendingIdentityDecision == true)
            throw SyncException.IdentityUnresolved("В настройках ответьте на вопрос «Это тоже вы?». Пока вопрос открыт, правки не отправляются.");
        var personGuid = workspace != null && workspace.State == SyncWorkspaceState.Bound ? workspace.PersonGuid : null;
        if (personGuid != null
            && (await CurrentUserCandidatesAsync(connection, personGuid, cancellationToken).ConfigureAwait(false)).Count > 0)
            throw SyncException.IdentityUnresolved("В настройках ответьте на вопрос «Это тоже вы?». Пока вопрос открыт, правки не отправляются.");
    }

    /// <summary>Replaces the client's current-user CRM card with the server's and removes every local
    /// relationship to the obsolete one. Unlike general identity reconciliation, the current user's
    /// card is never deleted for the client: the server keeps the old card under its own soft-delete
    /// lifecycle, while the client retains only the new personGuid.</summary>
    public static async Task<CurrentUserRelinkReport> RelinkCurrentUserAsync(
        SqliteConnection connection,
        string localGuid,
        string serverGuid,
        CancellationToken cancellationToken = default)
    {
        // This method owns its transaction, and each check and write below runs inside it. Only
        // the two success paths commit, so any exception leaves the transaction uncommitted and
        // the finally block discards it.
        var transaction = connection.BeginTransaction();
        try
        {
            // Both keys name the same card, so there is nothing to merge. Only the pending marker
            // for that guid is cleared.
            if (string.Equals(localGuid, serverGuid, StringComparison.OrdinalIgnoreCase))
            {
                await ClearResolvedIdentityAsync(connection, localGuid, transaction, cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return new CurrentUserRelinkReport();
            }

            // The server card must already be stored. Otherwise every reference moved by the merge
            // would point at a missing PERSON_DATA row.
            if (!await SqliteSync.ExistsAsync(
                    connection,
                    "PERSON_DATA",
                    "guid",
                    serverGuid,
                    cancellationToken,
                    transaction).ConfigureAwait(false))
                throw new InvalidOperationException("Серверная карточка пользователя не загружена. Сначала получите контакты с сервера.");
            var localStillExists = await SqliteSync.ExistsAsync(
                connection,
                "PERSON_DATA",
                "guid",
                localGuid,
                cancellationToken,
                transaction).ConfigureAwait(false);

            // A missing local card is accepted only as an already completed merge. The workspace
            // must be bound to serverGuid and still list localGuid as pending. Any referring
            // column that still holds localGuid means that earlier merge left references behind,
            // so the method throws instead of clearing the marker.
            if (!localStillExists)
            {
                var settings = await SyncWorkspaceStore.LoadAsync(
                        connection,
                        cancellationToken,
                        transaction)
                    .ConfigureAwait(false);
                if (!string.Equals(settings?.PersonGuid, serverGuid, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(settings?.PendingIdentityLocalGuid, localGuid, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Локальная карточка пользователя отсутствует; завершённое слияние не подтверждено.");

                var references = await IncomingReferencesAsync(
                    connection,
                    "PERSON_DATA",
                    cancellationToken,
                    transaction).ConfigureAwait(false);
                foreach (var (referringTable, column) in references)
                {
                    if (!await SqliteSync.ExistsAsync(
                            connection,
                            referringTable,
                            column,
                            localGuid,
                            cancellationToken,
                            transaction).ConfigureAwait(false))
                        continue;
                    throw new InvalidOperationException("Остались ссылки на отсутствующую карточку пользователя. Восстановите резервную копию.");
                }
            }

            // The merge runs only while the local card exists. The completed-merge path reports 0
            // references updated and only clears the marker.
            var referencesUpdated = localStillExists
                ? await MergeIdentityAsync(
                        connection,
                        localGuid,
                        serverGuid,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false)
                : 0;
            // This clears the pending marker only if it still equals localGuid. A different
            // pending guid stays as it is.
            await ClearResolvedIdentityAsync(connection, localGuid, transaction, cancellationToken)
                .ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new CurrentUserRelinkReport { ReferencesUpdated = referencesUpdated };
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Lists local person cards the user must confirm or dismiss as being the same person as
    /// serverGuid. Both the workspace and PERSON_DATA are read outside any transaction.
    /// </summary>
    public static async Task<IReadOnlyList<(string Guid, string Name)>> CurrentUserCandidatesAsync(
        SqliteConnection connection,
        string serverGuid,
        CancellationToken cancellationToken = default)
    {
        var workspace = await SyncWorkspaceStore.LoadAsync(connection, cancellationToken).ConfigureAwait(false);
        // A missing workspace yields an empty dismissed set. Lookups ignore case, matching how
        // guids are compared elsewhere.
        var dismissed = new HashSet<string>(
            workspace?.DismissedIdentityGuids ?? [],
            StringComparer.OrdinalIgnoreCase);
        var candidates = new List<(string Guid, string Name)>();
        string serverName = null;
        var possible = new List<(string Guid, string Name, bool Pending, bool Unmatched)>();
        await using var command = connection.CreateCommand();
        // The name is the trimmed fullName when it is not blank; otherwise it is last, first and
        // second names joined by spaces and trimmed, so it is never NULL. NULL flags default to
        // isDeleted 0, usn -1, isChanged 0 and typeNum 1.
        command.CommandText = @"SELECT p.guid, COALESCE(NULLIF(trim(p.fullName), ''), trim(COALESCE(p.lastName,'') || ' ' || COALESCE(p.firstName,'') || ' ' || COALESCE(p.secondName,''))),
       COALESCE(p.isDeleted,0), COALESCE(p.usn,-1), COALESCE(p.isChanged,0), COALESCE(p.typeNum,1)
  FROM PERSON_DATA p";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var guid = reader.GetString(0);
            var name = reader.GetString(1);
            // The server's own card is never a candidate; its normalized name becomes the match
            // target. Rows are buffered in a separate list because the server row may come after
            // rows that have to be compared with it.
            if (string.Equals(guid, serverGuid, StringComparison.OrdinalIgnoreCase))
            {
                serverName = NormalizeName(name);
                continue;
            }
            if (dismissed.Contains(guid))
                continue;
            var pending = string.Equals(guid, workspace?.PendingIdentityLocalGuid, StringComparison.OrdinalIgnoreCase);
            // A row counts as Unmatched when it is not deleted, its typeNum is 1, and either its
            // usn is -1 or isChanged is nonzero.
            possible.Add((guid, name, pending,
                reader.GetInt64(2) == 0
                && reader.GetInt64(5) == 1
                && (reader.GetInt64(3) == -1 || reader.GetInt64(4) != 0)));
        }
        foreach (var item in possible)
        {
            // A row is a candidate if it is the pending card, or if it is unmatched and its
            // normalized name equals the server's. For example, "SMITH  John" matches a server
            // name of "Smith John". Blank names get a fixed display label.
            if (item.Pending || (item.Unmatched && !string.IsNullOrEmpty(serverName) && NormalizeName(item.Name) == serverName))
                candidates.Add((item.Guid, string.IsNullOrWhiteSpace(item.Name) ? "Карточка без имени" : item.Name));
        }
        // While a decision is pending, the pending guid is always in the result. If the loop did
        // not add it (it was dismissed, equals serverGuid, or has no row), it is inserted first
        // with a fallback label.
        if ((workspace?.HasPendingIdentityDecision ?? false) && !candidates.Any(item => string.Equals(
                item.Guid,
                workspace.PendingIdentityLocalGuid,
                StringComparison.OrdinalIgnoreCase)))
            candidates.Insert(0, (workspace.PendingIdentityLocalGuid, "Прежняя карточка автора"));
        return candidates;
    }

    /// <summary>
    /// Lowercases the name, folds ё into е, and collapses each run of whitespace into one space. A
    /// null separator array makes Split break on any whitespace, so "  Ёлкин\tИван " becomes "елкин
    /// иван".
    /// </summary>
    private static string NormalizeName(string value) =>
        string.Join(' ', value.ToLowerInvariant().Replace('ё', 'е').Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Touches only workspace row 1, and only when its pending guid equals localGuid, ignoring
    /// case. Otherwise the update matches nothing and has no effect.
    /// </summary>
    private static async Task ClearResolvedIdentityAsync(
        SqliteConnection connection,
        string localGuid,
        SqliteTransaction transaction,
        CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE SYNC_WORKSPACE SET pendingIdentityLocalGuid=NULL WHERE id=1 AND pendingIdentityLocalGuid=$guid COLLATE NOCASE;";
        command.Parameters.AddWithValue("$guid", localGuid);
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Scans every table except those prefixed sqlite_ or SYNC_. Any column whose name looks like
    /// an identity reference is included regardless of which table it points to. Columns whose
    /// declared foreign key names `table` as parent are added too, without duplicating a pair
    /// already found by name.
    /// </summary>
    private static async Task<List<(string Table, string Column)>> IncomingReferencesAsync(
        SqliteConnection connection,
        string table,
        CancellationToken cancellationToken,
        SqliteTransaction transaction = null)
    {
        var references = new List<(string Table, string Column)>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT name FROM sqlite_master WHERE type = 'table';";
        var tables = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                tables.Add(reader.GetString(0));

        foreach (var name in tables)
        {
            if (name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("SYNC_", StringComparison.OrdinalIgnoreCase))
                continue;
            await using (var columns = connection.CreateCommand())
            {
                columns.Transaction = transaction;
                columns.CommandText = "PRAGMA table_info(" + SqliteSync.Quote(name) + ");";
                await using var columnReader = await columns.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await columnReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var column = columnReader.GetString(1);
                    if (IsDeclaredIdentityReferenceColumn(column))
                        references.Add((name, column));
                }
            }
            await using var fk = connection.CreateCommand();
            fk.Transaction = transaction;
            fk.CommandText = "PRAGMA foreign_key_list(" + SqliteSync.Quote(name) + ");";
            await using var reader = await fk.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // In foreign_key_list, column 2 is the parent table and column 3 is the referring
                // column in this table.
                var foreignTable = reader.GetString(2);
                var column = reader.GetString(3);
                if (string.Equals(foreignTable, table, StringComparison.OrdinalIgnoreCase)
                    && !references.Contains((name, column)))
                    references.Add((name, column));
            }
        }
        return references;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the length test guards only the Guid suffix. That
    /// excludes a bare "guid" but includes "personGuid"; the fixed names match whatever their
    /// length.
    /// </summary>
    private static bool IsDeclaredIdentityReferenceColumn(string column) =>
        column.Length > 4 && column.EndsWith("Guid", StringComparison.OrdinalIgnoreCase)
        || column.Equals("createdBy", StringComparison.OrdinalIgnoreCase)
        || column.Equals("updatedBy", StringComparison.OrdinalIgnoreCase)
        || column.Equals("created_by", StringComparison.OrdinalIgnoreCase)
        || column.Equals("updated_by", StringComparison.OrdinalIgnoreCase)
        || column.Equals("assigned_by", StringComparison.OrdinalIgnoreCase)
        || column.Equals("assigned_to", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Moves every trace of the local person card to the server card, deletes the local card, and
    /// returns the number of rows rewritten. The caller supplies the transaction, and any exception
    /// leaves it to be discarded.
    /// </summary>
    private static async Task<int> MergeIdentityAsync(
        SqliteConnection db,
        string local,
        string server,
        SqliteTransaction transaction,
        CancellationToken token)
    {
        async Task<int> ExecuteAsync(string sql)
        {
            await using var command = db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$local", local);
            command.Parameters.AddWithValue("$server", server);
            return await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }

        // The function is bound to this call's keys through the closure, so it is registered per
        // merge and removed in the finally block. A nonzero second argument means exact-value
        // mode; 0 means JSON mode.
        db.CreateFunction("fenvovex_relink_identity", (string value, long scalar) =>
            RelinkIdentityValue(value, local, server, scalar != 0));
        try
        {
            // Do not mutate an in-flight or failed operation: its idempotency hash must remain equal to
            // the bytes physically holding its stored-envelope attempts (contract v1 §5.2 / DM-W5-B).
            await using (var check = db.CreateCommand())
            {
                check.Transaction = transaction;
                // fenvovex_relink_identity(payload,0) IS NOT payload is true exactly when the
                // payload contains localGuid as a JSON string. Such a payload would have to be
                // rewritten, which is forbidden once an attempt has been sent.
                check.CommandText = @"SELECT 1 FROM SYNC_OUTBOX WHERE state<>'done' AND firstAttemptAt IS NOT NULL
    AND (entityGuid=$local COLLATE NOCASE OR fenvovex_relink_identity(payload,0) IS NOT payload) LIMIT 1;";
                check.Parameters.AddWithValue("$local", local);
                // Any unfinished outbox entry with a recorded attempt that names the local card,
                // by entityGuid or inside its payload, stops the merge before anything is changed.
                if (await check.ExecuteScalarAsync(token).ConfigureAwait(false) != null)
                    throw new InvalidOperationException("С этой карточкой связана уже отправленная операция без подтверждённого результата. Сначала завершите сверку этой операции: её сохранённый запрос нельзя менять при объединении.");
            }

            // Foreign-key checks are deferred so that references may briefly point at rows about
            // to be deleted. The person entries of the local card are dropped from the outbox,
            // conflict, revoked and inbox tables. The earlier check guarantees none of the dropped
            // outbox entries is an unfinished sent one.
            await ExecuteAsync("PRAGMA defer_foreign_keys=ON;"); int changed = 0;
            foreach (var table in new[] { "SYNC_OUTBOX", "SYNC_CONFLICT", "SYNC_REVOKED" })
                await ExecuteAsync($"DELETE FROM {table} WHERE entityKind='person' AND entityGuid=$local COLLATE NOCASE;");
            await ExecuteAsync("DELETE FROM SYNC_INBOX WHERE resource='person' AND entityGuid=$local COLLATE NOCASE;");

            // Despite its name, this list holds table names, and SYNC_ tables are included.
            var columnsToRepair = new List<string>();
            await using (var command = db.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false))
                    columnsToRepair.Add(reader.GetString(0));
            }
            var references = await IncomingReferencesAsync(db, "PERSON_DATA", token, transaction).ConfigureAwait(false);
            foreach (var tableName in columnsToRepair)
            {
                // These two tables are never rewritten here, so the workspace's own guids keep
                // their values. The pending marker is cleared afterwards by the caller.
                if (tableName == "SYNC_WORKSPACE" || tableName == "SYNC_STATE") continue;
                var textColumns = new List<string>();
                await using (var info = db.CreateCommand())
                {
                    info.Transaction = transaction;
                    info.CommandText = $"PRAGMA table_info({SqliteSync.Quote(tableName)});";
                    await using var infoReader = await info.ExecuteReaderAsync(token).ConfigureAwait(false);
                    while (await infoReader.ReadAsync(token).ConfigureAwait(false))
                    {
                        var columnName = infoReader.GetString(1);
                        var declaredType = infoReader.GetString(2);
                        // Only TEXT- or CHAR-declared columns other than guid are considered, so
                        // no row's own key changes here. Columns declared with other types, or
                        // with no type, are skipped.
                        if (!columnName.Equals("guid", StringComparison.OrdinalIgnoreCase)
                            && (declaredType.Contains("TEXT", StringComparison.OrdinalIgnoreCase)
                                || declaredType.Contains("CHAR", StringComparison.OrdinalIgnoreCase)))
                            textColumns.Add(columnName);
                    }
                }
                foreach (var columnName in textColumns)
                {
                    // A relation key that is also the other row's primary key cannot blindly move from
                    // the losing card to the winning card. The losing row is already covered by the
                    // contract-v1 relink payload, so its duplicate key must be removed rather than
                    // converted into a self-referential row or triggering a local primary-key failure.
                    if (!tableName.StartsWith("SYNC_", StringComparison.OrdinalIgnoreCase))
                        await RemoveDuplicateIdentityRelationsAsync(
                            db,
                            tableName,
                            columnName,
                            local,
                            server,
                            transaction,
                            token).ConfigureAwait(false);
                    var quotedColumn = SqliteSync.Quote(columnName);
                    var quotedTable = SqliteSync.Quote(tableName);
                    // In the outbox, only entries that are not done and have never been attempted
                    // are rewritten, which keeps sent payloads byte-identical.
                    var updateResolvedOutbox = tableName == "SYNC_OUTBOX"
                        ? " AND state<>'done' AND firstAttemptAt IS NULL" : "";

                    // Columns that are known references are rewritten as whole values, ignoring
                    // case.
                    if (IsDeclaredIdentityReferenceColumn(columnName)
                        || references.Any(reference => reference.Table == tableName && reference.Column == columnName))
                    {
                        changed += await ExecuteAsync($"UPDATE {quotedTable} SET {quotedColumn}=$server WHERE {quotedColumn}=$local COLLATE NOCASE{updateResolvedOutbox};");
                        continue;
                    }
                    // Every other text column gets the JSON-aware rewrite. The prefilter also
                    // accepts values containing a backslash-u escape (char 92 is a backslash),
                    // because an escaped JSON string can encode the local guid without containing
                    // it literally. IS NOT makes only rows whose value actually changes count.
                    var identityValue = "fenvovex_relink_identity(" + quotedColumn + ",0)";
                    changed += await ExecuteAsync(
                        $"UPDATE {quotedTable} SET {quotedColumn}={identityValue} " +
                        $"WHERE (instr(lower({quotedColumn}), lower($local)) > 0 OR instr({quotedColumn}, char(92)||'u') > 0) " +
                        $"AND {identityValue} IS NOT {quotedColumn}{updateResolvedOutbox};");
                }
            }
            // The local card goes only after all references have moved; the deferred checks allow
            // any interim dangling state.
            await ExecuteAsync("DELETE FROM PERSON_DATA WHERE guid=$local COLLATE NOCASE;");

            await using (var command = db.CreateCommand())
            {
                command.Transaction = transaction;
                // foreign_key_check reports violations immediately despite the deferral. The first
                // reported row (table, rowid, parent) aborts the merge with an exception.
                command.CommandText = "PRAGMA foreign_key_check;";
                await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
                if (await reader.ReadAsync(token).ConfigureAwait(false))
                    throw new InvalidOperationException($"Не удалось сохранить связи карточки: таблица {reader.GetString(0)}, " +
                        $"строка {(reader.IsDBNull(1) ? "без rowid" : reader.GetInt64(1).ToString())}, ссылка на {reader.GetString(2)}. " +
                        "Объединение отменено; исходные записи сохранены.");
            }

            return changed;
        }
        finally { db.CreateFunction("fenvovex_relink_identity", (Func<string, long, string>)null); }
    }

    private static string RelinkIdentityValue(string value, string local, string server, bool scalar)
    {
        if (value == null) return null;
        if (scalar) return string.Equals(value, local, StringComparison.OrdinalIgnoreCase) ? server : value;
        var prefix = value.AsSpan().TrimStart();
        if (prefix.IsEmpty || (prefix[0] != '"' && prefix[0] != '[' && prefix[0] != '{')) return value;
        // Locate string tokens lexically (escape-aware) rather than by unescaping each token and
        // rebuilding the JSON, so every unrelated byte is unchanged.
        if (value.IndexOf(local, StringComparison.OrdinalIgnoreCase) < 0
            && value.IndexOf("\\u", StringComparison.Ordinal) < 0) return value;
        // String tokens are compared after decoding, so an escaped spelling of the key still
        // matches. Property names are PropertyName tokens and are never replaced. Text that is not
        // valid JSON is returned unchanged.
        var source = System.Text.Encoding.UTF8.GetBytes(value);
        var matches = new List<(int Start, int EndExclusive)>();
        try
        {
            var reader = new Utf8JsonReader(source, new JsonReaderOptions());
            while (reader.Read())
            {
                if (reader.TokenType != JsonTokenType.String || !string.Equals(reader.GetString(), local, StringComparison.OrdinalIgnoreCase)) continue;
                // TokenStartIndex points at the opening quote, and BytesConsumed is just past the
                // closing quote. The recorded range therefore covers the quotes, and serialized
                // server bytes include their own.
                matches.Add(((int)reader.TokenStartIndex, (int)reader.BytesConsumed));
            }
        }
        catch (JsonException) { return value; }
        // The output copies every byte between matches and substitutes each match. For example,
        // with local "L", the value {"a":"L","b":["x","l"]} has both "L" and "l" replaced, while
        // "a", "b" and "x" are untouched.
        if (matches.Count == 0) return value;
        using var output = new MemoryStream();
        var serializedServer = JsonSerializer.SerializeToUtf8Bytes(server);
        var copyFrom = 0;
        foreach (var match in matches)
        {
            output.Write(source.AsSpan(copyFrom, match.Start - copyFrom));
            output.Write(serializedServer);
            copyFrom = match.EndExclusive;
        }
        output.Write(source.AsSpan(copyFrom));
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// Used only for columns ending in Guid. It looks for unique, non-partial indexes: index_list
    /// column 2 is the unique flag and column 4 is the partial flag.
    /// </summary>
    private static async Task RemoveDuplicateIdentityRelationsAsync(SqliteConnection db, string table, string column,
        string local, string server, SqliteTransaction transaction, CancellationToken token)
    {
        if (!column.EndsWith("Guid", StringComparison.OrdinalIgnoreCase)) return;
        var indexes = new List<string>();
        await using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA index_list(" + SqliteSync.Quote(table) + ");";
            await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            while (await reader.ReadAsync(token).ConfigureAwait(false))
                if (reader.GetInt32(2) == 1 && reader.GetInt32(4) == 0) indexes.Add(reader.GetString(1));
        }
        foreach (var index in indexes)
        {
            var indexColumns = new List<string>();
            await using (var command = db.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA index_info(" + SqliteSync.Quote(index) + ");";
                await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await reader.ReadAsync(token).ConfigureAwait(false)) indexColumns.Add(reader.IsDBNull(2) ? "" : reader.GetString(2));
            }
            // Skipped indexes are single-column ones, ones with expression columns (a NULL name
            // becomes ""), ones not covering this column, and ones that include guid.
            if (indexColumns.Count < 2 || indexColumns.Contains("") || !indexColumns.Contains(column) || indexColumns.Contains("guid")) continue;
            var matchingOthers = indexColumns.Where(name => name != column)
                .Select(name => $"canonical.{SqliteSync.Quote(name)}=original.{SqliteSync.Quote(name)}");
            await using var delete = db.CreateCommand();
            delete.Transaction = transaction;
            // Deletes local rows whose other indexed columns match a row already holding the
            // server key. For example, with a unique index on (groupGuid, personGuid) and rows
            // (G1, L) and (G1, S), row (G1, L) is deleted. Row (G2, L) stays and is rewritten to S
            // by the caller.
            delete.CommandText = $"DELETE FROM {SqliteSync.Quote(table)} AS original WHERE {SqliteSync.Quote(column)}=$local COLLATE NOCASE " +
                $"AND EXISTS(SELECT 1 FROM {SqliteSync.Quote(table)} AS canonical WHERE canonical.{SqliteSync.Quote(column)}=$server COLLATE NOCASE AND {string.Join(" AND ", matchingOthers)});";
            delete.Parameters.AddWithValue("$local", local);
            delete.Parameters.AddWithValue("$server", server);
            await delete.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }
    }
}
