/*
 * Connects a local SQLite workspace to a Soltedex account and drives synchronization with it.
 * Callers sign in, plan and apply bindings between local and server records, and then pull and
 * push. PlanBindingAsync reads the server's persons and cases and turns the planner's decisions
 * into choices for the user. ApplyBindingAsync relinks the confirmed records and binds the
 * workspace in one transaction. PullEverythingAsync and PushChangesAsync walk the catalog's
 * resource orders through the pull and push engines, and both check the session before they move
 * any data. The other helpers count pending work, mark records for upload, check the bound account
 * and count authors.
 */
namespace EvvaTro.Soltedex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using EvvaTro.Core.Sync;

public static class SoltedexSyncKit
{
    /// <summary>
    /// Each call builds a new client with password credentials, so callers that need one session
    /// should reuse the returned client.
    /// </summary>
    public static SyncHttpClient CreateClient(string server, string login, string password, ISyncTokenStore tokens, ISyncTransport? transport = null)
        => new(server, new SyncCredentials.Password(login, password), tokens, transport);

    /// <summary>
    /// The client created here is only used for this one request and is then dropped; the account
    /// info is the only result.
    /// </summary>
    public static async Task<SyncAccountInfo> SignInAsync(string server, string login, string password, ISyncTokenStore tokens, ISyncTransport? transport = null, CancellationToken cancellationToken = default)
        => await CreateClient(server, login, password, tokens, transport).FetchAccountInfoAsync(cancellationToken).ConfigureAwait(false);

    // Persons are planned before Cases; Tasks are not planned.
    public static async Task<BindingPlan> PlanBindingAsync(
        SqliteConnection connection,
        string server,
        string login,
        string password,
        ISyncTokenStore tokens,
        ISyncTransport? transport = null,
        Action<SyncProgress>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // One client serves every page request for both resources, so it shares the token store
        // the caller passed in.
        var client = CreateClient(server, login, password, tokens, transport);
        var plans = new List<SyncBindingPlan>();
        // Persons come first so their plan exists before the case plan; the stage shown to the
        // user follows the resource.
        foreach (var resource in new[] { SyncResource.Person, SyncResource.Case })
        {
            var stage = resource == SyncResource.Person ? SyncStage.Persons : SyncStage.Cases;
            onProgress?.Invoke(new SyncProgress(stage, $"Читаем {SyncResourcesCatalog.Title(resource).ToLowerInvariant()}…"));
            // The whole server list for the resource is loaded into memory before the planner sees
            // it, and the progress callback gets the running item count after each page.
            IReadOnlyList<SyncItem> items = await AllItemsAsync(client, resource, count => onProgress?.Invoke(new SyncProgress(stage, $"Читаем {SyncResourcesCatalog.Title(resource).ToLowerInvariant()}: {count}")), cancellationToken).ConfigureAwait(false);
            onProgress?.Invoke(new SyncProgress(stage, $"Сверяем {SyncResourcesCatalog.Title(resource).ToLowerInvariant()}…"));
            // Each plan is made from the local database plus the full server list for one
            // resource, so it can report counts such as already linked and to create.
            plans.Add(await SyncBindingPlanner.PlanAsync(connection, resource, items, cancellationToken).ConfigureAwait(false));
        }

        // Only Link and Ambiguous decisions become choices for the user. Any other decision kind
        // adds nothing here and shows up only in the summary counts.
        var choices = new List<BindingChoice>();
        foreach (var plan in plans)
            foreach (var decision in plan.Decisions)
                switch (decision)
                {
                    // A Link decision carries exactly one candidate, so the choice has a single
                    // entry and is not ambiguous.
                    case SyncBindingDecision.Link(var local, var candidate):
                        choices.Add(new BindingChoice()
                        {
                            LocalGuid = local,
                            Kind = SyncResourcesCatalog.Title(plan.Resource),
                            LocalTitle = await LocalTitleAsync(connection, local, plan.Resource, cancellationToken).ConfigureAwait(false),
                            Candidates = [new BindingCandidate { ServerGuid = candidate.ServerGuid, Reason = candidate.Reason, Title = candidate.Title }],
                            IsAmbiguous = false,
                        });
                        break;
                    // An Ambiguous decision keeps every candidate, in the planner's order, so the
                    // user can pick one.
                    case SyncBindingDecision.Ambiguous(var local, var candidates):
                        choices.Add(new BindingChoice()
                        {
                            LocalGuid = local,
                            Kind = SyncResourcesCatalog.Title(plan.Resource),
                            LocalTitle = await LocalTitleAsync(connection, local, plan.Resource, cancellationToken).ConfigureAwait(false),
                            Candidates = [.. candidates.Select(item => new BindingCandidate { ServerGuid = item.ServerGuid, Reason = item.Reason, Title = item.Title })],
                            IsAmbiguous = true,
                        });
                        break;
                }

        // There is one summary per plan, in the same Person, Case order as the loop above.
        return new BindingPlan()
        {
            Summaries = [.. plans.Select(plan => new BindingSummary { Kind = SyncResourcesCatalog.Title(plan.Resource), AlreadyLinked = plan.AlreadyLinked, ToCreate = plan.ToCreate, ToLink = plan.ToLink, Ambiguous = plan.Ambiguous })],
            Choices = choices,
        };
    }

    // links maps a local GUID onto its confirmed server GUID. The pending
    // identity's local GUID is skipped; the resource of each record is inferred
    // by the table it is found in. The workspace is bound in the same transaction.
    public static async Task<(int Linked, int OutboxAdapted)> ApplyBindingAsync(
        SqliteConnection connection,
        IReadOnlyDictionary<string, string> links,
        string server,
        string accountGuid,
        string? pendingIdentityLocalGuid,
        CancellationToken cancellationToken = default)
    {
        // Counts only the records that were actually relinked, not the entries in links.
        var linked = 0;
        // If any step throws before CommitAsync, disposing the uncommitted transaction rolls back
        // every relink and the workspace binding together.
        await using var transaction = connection.BeginTransaction();
        foreach (var (localGuid, serverGuid) in links)
        {
            // The comparison ignores case. With a null pendingIdentityLocalGuid nothing is
            // skipped.
            if (string.Equals(localGuid, pendingIdentityLocalGuid, StringComparison.OrdinalIgnoreCase)) continue;
            SyncResource? local = await ResourceOfRecordAsync(connection, localGuid, cancellationToken, transaction).ConfigureAwait(false);
            // A GUID that is in none of the Person, Case or Task tables is skipped and not
            // counted.
            if (local is null) continue;
            await SyncBindingApplier.RelinkAsync(connection, localGuid, serverGuid, local.Value, cancellationToken, transaction).ConfigureAwait(false);
            linked++;
        }

        // The account GUID is passed twice and the pending identity is passed through. The binding
        // is written inside the same transaction as the relinks.
        await SyncWorkspaceStore.BindAsync(connection, server, accountGuid, accountGuid, pendingIdentityLocalGuid, cancellationToken, transaction).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return (linked, 0);
    }

    /// <summary>
    /// Binds the workspace with no pending identity and relinks nothing, outside any explicit
    /// transaction.
    /// </summary>
    public static async Task BindEmptyAsync(SqliteConnection connection, string server, string accountGuid, CancellationToken cancellationToken = default)
        => await SyncWorkspaceStore.BindAsync(connection, server, accountGuid, accountGuid, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Pulls every resource in catalog order and returns one outcome per resource. It throws if
    /// rows are still in the inbox after the deferred rows have been applied.
    /// </summary>
    public static async Task<IReadOnlyList<PullOutcome>> PullEverythingAsync(SqliteConnection connection, SyncHttpClient client, Action<SyncProgress>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // The session check runs before any resource is read. If it fails, nothing is pulled.
        await SyncPreflight.VerifySessionAsync(connection, client, cancellationToken, true).ConfigureAwait(false);
        var outcomes = new List<PullOutcome>();
        foreach (var resource in SyncResourcesCatalog.PullOrder)
        {
            onProgress?.Invoke(new SyncProgress(SyncStage.Pull, $"Читаем {SyncResourcesCatalog.Title(resource)}…"));
            // A new PullEngine is created per resource with pages of DefaultPageLimit; resources
            // follow PullOrder so parents arrive before rows that refer to them.
            PullSummary summary = await new PullEngine(client, connection).PullAsync(
                resource,
                SyncHttpClient.DefaultPageLimit,
                null,
                (int pages, int items) => onProgress?.Invoke(new SyncProgress(SyncStage.Pull, $"Читаем {SyncResourcesCatalog.Title(resource)}: страниц {pages}, записей {items}…")),
                cancellationToken).ConfigureAwait(false);
            // The outcome names the resource by its path key, not by its display title.
            outcomes.Add(new PullOutcome { Resource = SyncResourcesCatalog.PathKey(resource), Items = summary.Items, Pages = summary.Pages });
        }
        // Deferred rows are applied once everything was pulled; anything still
        // waiting in the inbox afterwards is an error.
        await new LocalDatabaseApplier().ApplyDeferredAsync(connection, cancellationToken).ConfigureAwait(false);
        // A non-empty SYNC_INBOX at this point means some rows could not be applied because rows
        // they depend on are missing.
        if (await HasPendingDownloadsAsync(connection, cancellationToken).ConfigureAwait(false))
            throw SyncException.ApplyFailed("Часть полученных записей сохранена во входящей очереди: не загружены связанные данные. Повторите синхронизацию.");
        return outcomes;
    }

    /// <summary>
    /// Pushes local changes one resource at a time in PushOrder. If a push is interrupted it stops
    /// early and returns the summaries gathered so far.
    /// </summary>
    public static async Task<IReadOnlyList<PushSummary>> PushChangesAsync(SqliteConnection connection, SyncHttpClient client, bool retryDeferred = false, Action<SyncProgress>? onProgress = null, CancellationToken cancellationToken = default)
    {
        await SyncPreflight.VerifySessionAsync(connection, client, cancellationToken, false).ConfigureAwait(false);
        // Runs before the loop, so the current user's identity is resolved before any resource is
        // collected or pushed.
        await SyncBindingApplier.EnsureCurrentUserIdentityResolvedAsync(connection, cancellationToken).ConfigureAwait(false);
        var summaries = new List<PushSummary>();
        foreach (var resource in SyncResourcesCatalog.PushOrder)
        {
            onProgress?.Invoke(new SyncProgress(SyncStage.Push, $"Отправляем {SyncResourcesCatalog.Title(resource)}…"));
            // Deferred outbox entries are retried only when the caller asks for it, once per
            // resource before its first collection pass.
            if (retryDeferred) await SyncOutbox.RetryDeferredAsync(connection, resource, cancellationToken).ConfigureAwait(false);
            // A SyncException from collecting or pushing is thrown again with the resource title
            // added to its message, keeping its kind and conflict item. Other exceptions pass
            // through unchanged.
            try
            {
                // Collect and push interleave in batches of 200 rather than
                // collecting the entire backlog first; the loop ends once a
                // collection pass finds nothing new.
                int collected;
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    onProgress?.Invoke(new SyncProgress(SyncStage.Push, $"Готовим очередь: {SyncResourcesCatalog.Title(resource)}…"));
                    // The push after this call runs even when the pass collected 0, so items
                    // already in the outbox are still sent once before the loop ends.
                    collected = await SyncOutboxCollector.CollectAsync(connection, resource, cancellationToken, 200).ConfigureAwait(false);
                    PushSummary summary = await new PushEngine(client, connection).PushAsync(resource, 200, cancellationToken,
                        count => onProgress?.Invoke(new SyncProgress(SyncStage.Push, $"Отправляем {SyncResourcesCatalog.Title(resource)}: {count}…"))).ConfigureAwait(false);
                    summaries.Add(summary);
                    // An interrupted push ends the whole method, and the resources after this one
                    // are not pushed.
                    if (summary.Interrupted) return summaries;
                }
                while (collected > 0);
            }
            catch (SyncException ex) { throw new SyncException(ex.Kind, $"{SyncResourcesCatalog.Title(resource)}: {ex.Message}", ex.ConflictItem); }
        }
        return summaries;
    }

    /// <summary>
    /// Reports whether any row is waiting in SYNC_INBOX.
    /// </summary>
    public static async Task<bool> HasPendingDownloadsAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM SYNC_INBOX);";
        // EXISTS gives 0 or 1, so any other value cannot occur here.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Returns the total number of rows marked across all resources that can be written.
    /// </summary>
    public static async Task<int> MarkUnsyncedForUploadAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        var marked = 0;
        foreach (var resource in SyncResourcesCatalog.PullOrder)
        {
            SyncState state = await SyncStateStore.LoadAsync(connection, resource, cancellationToken).ConfigureAwait(false);
            // A resource whose first snapshot has not finished is skipped, because it has no
            // synchronized state to compare against.
            if (!state.SnapshotDone) continue;
            string table = SyncEntityMapping.For(resource).Table;
            await using var command = connection.CreateCommand();
            // isChanged = 2 marks an unsynced local record: never synchronized,
            // unchanged, not deleted, not denied and without an open outbox op.
            // Read-only resources are skipped.
            command.CommandText = $"""
                UPDATE {SqliteSync.Quote(table)} SET isChanged = 2
                 WHERE COALESCE(usn, -1) = -1
                   AND COALESCE(isChanged, 0) = 0
                   AND COALESCE(isDeleted, 0) = 0
                   AND COALESCE(denySync, 0) = 0
                   AND guid NOT IN (SELECT entityGuid FROM SYNC_OUTBOX WHERE state <> 'done');
                """;
            // The command is built for every resource but only runs for resources that are not
            // read-only, so read-only tables add 0 to the count.
            if (!SyncResourcesCatalog.IsReadOnly(resource)) marked += await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        return marked;
    }

    /// <summary>
    /// Adds outbox entries that are waiting to changed rows not yet collected into the outbox.
    /// </summary>
    public static async Task<int> PendingChangeCountAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        int waiting = await SyncOutbox.WaitingCountAsync(connection, cancellationToken).ConfigureAwait(false);
        int unqueued = await SyncOutboxCollector.UnqueuedCountAsync(connection, cancellationToken).ConfigureAwait(false);
        return waiting + unqueued;
    }

    /// <summary>
    /// The table name is quoted and the values are bound as parameters. A GUID that matches no row
    /// changes nothing.
    /// </summary>
    public static async Task SetDenySyncAsync(SqliteConnection connection, string table, string guid, bool deny, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE " + SqliteSync.Quote(table) + " SET denySync = $deny WHERE guid = $guid;";
        command.Parameters.AddWithValue("$deny", deny ? 1 : 0);
        command.Parameters.AddWithValue("$guid", guid);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Only denying withdraws open outbox operations. Allowing sync again puts nothing back in
        // the queue here.
        if (deny) await SyncOutbox.WithdrawOpenAsync(connection, guid, "запрет обмена", cancellationToken).ConfigureAwait(false);
    }

    public static async Task<bool> HasLocalCrmDataAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT
                (SELECT COUNT(*) FROM CASE_DATA WHERE COALESCE(isDeleted, 0) = 0) +
                (SELECT COUNT(*) FROM TASK_DATA WHERE COALESCE(isDeleted, 0) = 0) +
                (SELECT COUNT(*) FROM PERSON_DATA WHERE COALESCE(isDeleted, 0) = 0);
            """;
        // The result is true for at least one live record across the three tables; a single
        // record, e.g. 1 case and 0 others, counts as data.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    public static SqliteConnection OpenWorkspace(string path)
    {
        SqliteConnection connection = EvvaTro.Core.Workspace.WorkspaceSchema.Open(path);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Reads every page of a resource, 200 items per request, following the server's cursors until
    /// the server reports no more pages.
    /// </summary>
    private static async Task<IReadOnlyList<SyncItem>> AllItemsAsync(SyncHttpClient client, SyncResource resource, Action<int> onCount, CancellationToken cancellationToken)
    {
        var items = new List<SyncItem>();
        string? cursor = null;
        // Remembers every cursor it has seen, so a server that keeps sending an old cursor cannot
        // loop forever.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        while (true)
        {
            SyncPage page = await client.FetchPageAsync(resource, cursor, 200, cancellationToken).ConfigureAwait(false);
            // For example, after page one gives cursor "a", a later page that again gives "a"
            // while HasMore is set fails here. A missing cursor with HasMore set fails as well.
            if (page.HasMore && (string.IsNullOrEmpty(page.NextCursor) || !seenCursors.Add(page.NextCursor!)))
                throw SyncException.Malformed("Сервер не продвинул курсор следующей страницы.");
            items.AddRange(page.Items);
            onCount(items.Count);
            // HasMore with an empty cursor has already thrown above, so in practice this exits
            // only on the last page.
            if (!page.HasMore || string.IsNullOrEmpty(page.NextCursor)) break;
            cursor = page.NextCursor;
        }
        return items;
    }

    /// <summary>
    /// Reads the display text of a local record: fullName for persons and title for every other
    /// resource.
    /// </summary>
    private static async Task<string> LocalTitleAsync(SqliteConnection connection, string guid, SyncResource resource, CancellationToken cancellationToken)
    {
        string column = resource == SyncResource.Person ? "fullName" : "title";
        string table = SyncEntityMapping.For(resource).Table;
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {SqliteSync.Quote(column)} FROM {SqliteSync.Quote(table)} WHERE guid = $guid;";
        command.Parameters.AddWithValue("$guid", guid);
        return Convert.ToString(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) ?? guid;
    }

    /// <summary>
    /// Tables are checked in Person, Case, Task order and the first table holding the GUID decides
    /// the resource. Null means no table has it.
    /// </summary>
    private static async Task<SyncResource?> ResourceOfRecordAsync(SqliteConnection connection, string guid, CancellationToken cancellationToken, SqliteTransaction? transaction)
    {
        // Looks the GUID up in the Person, Case and Task tables, inside the
        // given transaction.
        foreach (var resource in new[] { SyncResource.Person, SyncResource.Case, SyncResource.Task })
            if (await SqliteSync.ExistsAsync(connection, SyncEntityMapping.For(resource).Table, "guid", guid, cancellationToken, transaction).ConfigureAwait(false)) return resource;
        return null;
    }

    // Checks that the workspace is bound to this server and to the signed-in,
    // active account.
    public static async Task VerifyBoundAccountAsync(SqliteConnection db, string server, SyncAccountInfo account, CancellationToken token = default)
    {
        // A missing workspace record and one in the Off state both count as not bound.
        SyncWorkspace bound = await SyncWorkspaceStore.LoadAsync(db, token).ConfigureAwait(false) ?? throw SyncException.WorkspaceNotBound();
        if (bound.State == SyncWorkspaceState.Off) throw SyncException.WorkspaceNotBound();
        // Both URLs are normalized before they are compared, so spelling differences that
        // normalization removes do not block sign-in.
        if (SyncWorkspaceStore.NormalizeServerUrl(bound.ServerUrl) != SyncWorkspaceStore.NormalizeServerUrl(server))
            throw SyncException.Authentication("Войдите на сервер, к которому подключена эта база.");
        // A blank bound account GUID is also treated as a mismatch and is reported as an empty
        // string. The GUIDs are compared without regard to case.
        if (string.IsNullOrWhiteSpace(bound.AccountGuid) || !string.Equals(bound.AccountGuid, account.Guid, StringComparison.OrdinalIgnoreCase))
            throw SyncException.AccountMismatch(bound.AccountGuid ?? string.Empty, account.Guid);
        // Whether the account is active is checked only after the server and account have matched.
        if (!account.IsActive) throw SyncException.Authentication("Учётная запись Soltedex отключена.");
    }

    // Distinct record authors other than the current actor (matched
    // case-insensitively). Reads createdBy from every synchronized table that
    // has the column.
    public static async Task<int> OtherAuthorCountAsync(SqliteConnection db, string? currentActor, CancellationToken token = default)
    {
        // The set's comparer makes names that differ only in case count as one author.
        var authors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tables are read one by one. A table without the column adds nothing.
        foreach (string table in SyncSchema.UsnTables)
        {
            var columns = new List<string>();
            await using (var schema = db.CreateCommand())
            {
                // In SQLite, table_info returns one row per column, and the column name is at
                // index 1.
                schema.CommandText = "PRAGMA table_info(" + SqliteSync.Quote(table) + ");";
                await using SqliteDataReader r = await schema.ExecuteReaderAsync(token).ConfigureAwait(false);
                while (await r.ReadAsync(token).ConfigureAwait(false)) columns.Add(r.GetString(1));
            }
            if (!columns.Contains("createdBy")) continue;
            await using var command = db.CreateCommand();
            // Null, empty and whitespace-only authors are left out.
            command.CommandText = "SELECT DISTINCT createdBy FROM " + SqliteSync.Quote(table) + " WHERE createdBy IS NOT NULL AND trim(createdBy)<>'';";
            await using SqliteDataReader rows = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            while (await rows.ReadAsync(token).ConfigureAwait(false)) authors.Add(rows.GetString(0));
        }
        // A null actor removes nobody, so every author found is counted.
        if (currentActor is not null) authors.Remove(currentActor);
        return authors.Count;
    }
}
