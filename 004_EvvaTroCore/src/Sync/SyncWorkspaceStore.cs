/*
 * Reads and writes the single SYNC_WORKSPACE row (id = 1), which records whether the workspace
 * exchanges with a server, which server and account it is bound to, and the open identity
 * question. LoadAsync maps that row into an immutable SyncWorkspace. Each update method runs one
 * statement through ExecuteAsync, optionally inside the caller's transaction, while MakeLocalAsync
 * also clears the exchange tables in one transaction. The SQL writes state 1 when binding or
 * reattaching, 2 when detaching and 0 when going local. GetStatusAsync opens a file by path and
 * joins the row with counts from the queue, conflict and feed-state tables. If row 1 is missing,
 * every update affects no rows.
 */
using System.Text.Json;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Sync;

/// <summary>
/// The workspace's link to a Soltedex server: the single SYNC_WORKSPACE row.
/// </summary>
public sealed class SyncWorkspace
{
    /// <summary>
    /// LoadAsync reads any stored integer that is not a defined SyncWorkspaceState as Off.
    /// </summary>
    public SyncWorkspaceState State { get; init; }
    public string? ServerUrl { get; init; }
    public string? AccountGuid { get; init; }
    /// <summary>The server's person card of the signed-in user.</summary>
    public string? PersonGuid { get; init; }
    /// <summary>
    /// BindAsync sets this from a non-blank value. DismissIdentityCandidateAsync clears it when its
    /// card is dismissed, and MakeLocalAsync clears it outright.
    /// </summary>
    public string? PendingIdentityLocalGuid { get; init; }
    /// <summary>
    /// Stored as a JSON array in dismissedIdentityGuids. It is empty when the column is NULL or
    /// holds JSON null.
    /// </summary>
    public IReadOnlyList<string> DismissedIdentityGuids { get; init; } = [];
    /// <summary>
    /// Empty when the column is NULL. BindAsync fills it only once through COALESCE, and
    /// MakeLocalAsync leaves it, so rebinding keeps the same value.
    /// </summary>
    public string WorkspaceGuid { get; init; } = "";
    /// <summary>The author chosen for a personal workspace.</summary>
    public string? ActorGuid { get; init; }
    /// <summary>
    /// Unix seconds in UTC, written by MarkExchangedAsync.
    /// </summary>
    public long? LastExchangeAt { get; init; }

    public bool HasPendingIdentityDecision => !string.IsNullOrWhiteSpace(PendingIdentityLocalGuid);

    /// <summary>
    /// A detached workspace keeps its server and account but is not syncable, because all three
    /// conditions must hold.
    /// </summary>
    public bool IsSyncable => State == SyncWorkspaceState.Bound && !string.IsNullOrWhiteSpace(ServerUrl) && !string.IsNullOrWhiteSpace(AccountGuid);

    /// <summary>
    /// Every state other than Bound and Suspended, Off included, is labelled as a personal
    /// database.
    /// </summary>
    public string StateLabel => State switch
    {
        SyncWorkspaceState.Bound => "подключена к Soltedex",
        SyncWorkspaceState.Suspended => "синхронизация отключена",
        _ => "личная база",
    };
}

/// <summary>
/// Built only by GetStatusAsync, as a one-time snapshot of the workspace row and the exchange
/// tables.
/// </summary>
public sealed class SyncInfrastructureStatus
{
    public required SyncWorkspace Workspace { get; init; }
    public int OpenConflictCount { get; init; }
    /// <summary>Queue rows pending, failed or blocked.</summary>
    public int PendingOutboxCount { get; init; }
    /// <summary>Changed records not yet in the queue.</summary>
    public int DirtyAggregateCount { get; init; }
    /// <summary>Sections whose first download is complete.</summary>
    public int ResourceCount { get; init; }
    public long? LastExchangeAt { get; init; }
    /// <summary>
    /// The lastError text of the blocked queue row with the lowest id. It is null when no row is
    /// blocked or when that value is not text.
    /// </summary>
    public string? BlockedReason { get; init; }
}

public static class SyncWorkspaceStore
{
    /// <summary>
    /// The canonical server address used for comparisons: an absolute http(s) address with its
    /// path, without a trailing slash, query or fragment; https is assumed when no scheme is given.
    /// Null for a blank or invalid address.
    /// </summary>
    public static string? NormalizeServerUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var text = url.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
            return null;
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// The optional transaction is attached to the command, because Microsoft.Data.Sqlite refuses
    /// commands that do not name the connection's pending transaction.
    /// </summary>
    public static async Task<SyncWorkspace?> LoadAsync(SqliteConnection connection, CancellationToken cancellationToken = default, SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT state, serverUrl, accountGuid, personGuid, pendingIdentityLocalGuid, dismissedIdentityGuids,
                   workspaceGuid, actorGuid, lastExchangeAt
              FROM SYNC_WORKSPACE WHERE id = 1;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Null when row 1 is absent, for example in a file that was never set up for exchange.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
        // Maps SQL NULL to a null string, so that optional columns stay null instead of throwing.
        string? Text(int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
        return new SyncWorkspace
        {
            State = Enum.IsDefined(typeof(SyncWorkspaceState), reader.GetInt32(0)) ? (SyncWorkspaceState)reader.GetInt32(0) : SyncWorkspaceState.Off,
            ServerUrl = Text(1),
            AccountGuid = Text(2),
            PersonGuid = Text(3),
            PendingIdentityLocalGuid = Text(4),
            DismissedIdentityGuids = Text(5) is { } json ? JsonSerializer.Deserialize<List<string>>(json) ?? [] : [],
            WorkspaceGuid = Text(6) ?? "",
            ActorGuid = Text(7),
            LastExchangeAt = reader.IsDBNull(8) ? null : reader.GetInt64(8),
        };
    }

    /// <summary>
    /// Opens and disposes its own connection, so it cannot be used inside another connection's
    /// transaction.
    /// </summary>
    public static async Task<SyncWorkspace?> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var connection = WorkspaceSchema.Open(path);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await LoadAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds the workspace: state Bound, the normalized server, the account and its person card,
    /// and the local author card whose identity is still to be confirmed.
    /// </summary>
    public static Task BindAsync(SqliteConnection connection, string server, string accountGuid, string personGuid,
        string? pendingIdentityLocalGuid, CancellationToken cancellationToken = default, SqliteTransaction? transaction = null) =>
        ExecuteAsync(connection, transaction, cancellationToken, """
            UPDATE SYNC_WORKSPACE SET state = 1, serverUrl = $server, accountGuid = $account, personGuid = $person,
                   pendingIdentityLocalGuid = $pending, workspaceGuid = COALESCE(workspaceGuid, $workspace)
             WHERE id = 1;
            """,
            ("$server", NormalizeServerUrl(server) ?? throw new ArgumentException("Неверный адрес сервера.", nameof(server))),
            ("$account", accountGuid), ("$person", personGuid), ("$pending", string.IsNullOrWhiteSpace(pendingIdentityLocalGuid) ? null : pendingIdentityLocalGuid),
            ("$workspace", Guid.NewGuid().ToString()));

    /// <summary>Switches the exchange off; data, queue and saved sign-in stay.</summary>
    public static Task DetachAsync(SqliteConnection connection, CancellationToken cancellationToken = default) =>
        ExecuteAsync(connection, null, cancellationToken, "UPDATE SYNC_WORKSPACE SET state = 2 WHERE id = 1 AND state = 1;");

    /// <summary>
    /// Only moves state 2 back to 1. A local workspace (0) stays as it is and needs BindAsync, and
    /// a bound one is untouched.
    /// </summary>
    public static Task ReattachAsync(SqliteConnection connection, CancellationToken cancellationToken = default) =>
        ExecuteAsync(connection, null, cancellationToken, "UPDATE SYNC_WORKSPACE SET state = 1 WHERE id = 1 AND state = 2;");

    /// <summary>
    /// Removes the server and account link and resets the exchange (queue with its money commands,
    /// inbox, feed cursors, conflicts and merge baselines), so the next binding downloads
    /// everything again. Records and local edits stay.
    /// </summary>
    public static async Task MakeLocalAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        // One transaction covers the row reset and all six clears, so disposing it without the
        // commit leaves nothing half reset. workspaceGuid, actorGuid and lastExchangeAt are not
        // touched.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(connection, transaction, cancellationToken, """
            UPDATE SYNC_WORKSPACE SET state = 0, serverUrl = NULL, accountGuid = NULL, pendingIdentityLocalGuid = NULL,
                   dismissedIdentityGuids = NULL, personGuid = NULL
             WHERE id = 1;
            DELETE FROM SYNC_OUTBOX; DELETE FROM SYNC_INBOX; DELETE FROM SYNC_STATE; DELETE FROM SYNC_CONFLICT;
            DELETE FROM SYNC_BASE; DELETE FROM SYNC_FIELD_AUTHORITY;
            """).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records "this card is someone else"; answering for the pending card closes the question.
    /// </summary>
    public static async Task DismissIdentityCandidateAsync(SqliteConnection connection, string localGuid, CancellationToken cancellationToken = default)
    {
        // A missing row gives an empty list. The case-insensitive check means a GUID differing
        // only in case is not added twice, and the pending card is cleared only when it matches
        // under NOCASE.
        var workspace = await LoadAsync(connection, cancellationToken).ConfigureAwait(false);
        var dismissed = (workspace?.DismissedIdentityGuids ?? []).ToList();
        if (!dismissed.Contains(localGuid, StringComparer.OrdinalIgnoreCase)) dismissed.Add(localGuid);
        await ExecuteAsync(connection, null, cancellationToken, """
            UPDATE SYNC_WORKSPACE SET dismissedIdentityGuids = $dismissed,
                   pendingIdentityLocalGuid = CASE WHEN pendingIdentityLocalGuid = $guid COLLATE NOCASE THEN NULL ELSE pendingIdentityLocalGuid END
             WHERE id = 1;
            """, ("$dismissed", JsonSerializer.Serialize(dismissed)), ("$guid", localGuid)).ConfigureAwait(false);
    }

    /// <summary>The author of a personal workspace (null: nobody).</summary>
    public static Task SetActorAsync(SqliteConnection connection, string? personGuid, CancellationToken cancellationToken = default) =>
        ExecuteAsync(connection, null, cancellationToken, "UPDATE SYNC_WORKSPACE SET actorGuid = $actor WHERE id = 1;", ("$actor", personGuid));

    /// <summary>
    /// Stamps the current time in Unix seconds. Passing the transaction lets the stamp commit
    /// together with the caller's exchange work.
    /// </summary>
    public static Task MarkExchangedAsync(SqliteConnection connection, CancellationToken cancellationToken = default, SqliteTransaction? transaction = null) =>
        ExecuteAsync(connection, transaction, cancellationToken, "UPDATE SYNC_WORKSPACE SET lastExchangeAt = $now WHERE id = 1;",
            ("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

    /// <summary>
    /// The sync status of the file at path, or null when it is no usable workspace.
    /// </summary>
    public static async Task<SyncInfrastructureStatus?> GetStatusAsync(string path, CancellationToken cancellationToken = default)
    {
        // Returns null for a blank path or a missing file before anything is opened, so no empty
        // database file is created.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            await using var connection = WorkspaceSchema.Open(path);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            var workspace = await LoadAsync(connection, cancellationToken).ConfigureAwait(false);
            // A database without row 1 counts as no usable workspace.
            if (workspace is null) return null;
            // A null scalar counts as 0. Each count is then cast to int for the status properties.
            async Task<long> CountAsync(string sql)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = sql;
                return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L);
            }
            await using var blocked = connection.CreateCommand();
            // ORDER BY id with LIMIT 1 picks the oldest blocked queue row, so BlockedReason names
            // the first obstacle in queue order.
            blocked.CommandText = "SELECT lastError FROM SYNC_OUTBOX WHERE state = 'blocked' ORDER BY id LIMIT 1;";
            // DirtyAggregateCount sums one subquery per writable resource from UnqueuedCountSql,
            // so the read-only allocation table is left out.
            return new SyncInfrastructureStatus
            {
                Workspace = workspace,
                OpenConflictCount = (int)await CountAsync("SELECT COUNT(*) FROM SYNC_CONFLICT WHERE resolution = 'unresolved';").ConfigureAwait(false),
                PendingOutboxCount = (int)await CountAsync("SELECT COUNT(*) FROM SYNC_OUTBOX WHERE state IN ('pending', 'failed', 'blocked');").ConfigureAwait(false),
                DirtyAggregateCount = (int)await CountAsync(UnqueuedCountSql()).ConfigureAwait(false),
                ResourceCount = (int)await CountAsync("SELECT COUNT(*) FROM SYNC_STATE WHERE snapshotDone = 1;").ConfigureAwait(false),
                LastExchangeAt = workspace.LastExchangeAt,
                BlockedReason = await blocked.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string,
            };
        }
        catch (SqliteException)
        {
            // A SqliteException, for example a file that is not a database or lacks one of the
            // tables, yields null. Other exceptions propagate.
            return null;
        }
    }

    /// <summary>
    /// Changed records of the writable resources that have no open plain queue operation yet.
    /// </summary>
    public static string UnqueuedCountSql() => "SELECT " + string.Join(" + ", SyncResourcesCatalog.PushOrder
        .Where(resource => !SyncResourcesCatalog.IsReadOnly(resource))
        .Select(resource => $"""
            (SELECT COUNT(*) FROM "{SyncResourcesCatalog.Table(resource)}" e
              WHERE COALESCE(e.isChanged, 0) > 0 AND COALESCE(e.denySync, 0) = 0
                AND NOT EXISTS (SELECT 1 FROM SYNC_OUTBOX q WHERE q.entityGuid = e.guid AND q.state <> 'done' AND COALESCE(q.command, '') = ''))
            """)) + ";";

    /// <summary>
    /// Runs one non-query statement, which may hold several statements as in MakeLocalAsync.
    /// Parameters are given as name and value pairs.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken cancellationToken,
        string sql, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // A null value is bound as DBNull.Value, so that optional fields such as the pending card
        // or the actor are stored as SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
