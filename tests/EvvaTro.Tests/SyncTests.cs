/*
 * Tests the sync round trip between local SQLite workspace files and the HTTP sync server started
 * per test. A fresh workspace file gets the schema, is bound to a signed-in account, and is then
 * pulled into and pushed from through SoltedexSyncKit. Rows join the push by setting isChanged = 1
 * in plain SQL, and the tests read the outcome back from the local tables and from the server.
 * Three cases are covered: pushes that meet conflicting edits, a push cut short by a 503 that
 * carries Retry-After, and money commands that must reach the server after the records they refer
 * to.
 */
using System.Text;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using EvvaTro.Soltedex;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EvvaTro.Tests;

public class SyncTests
{
    /// <summary>
    /// Builds a workspace file under the test's temp folder and returns an open connection to it.
    /// The caller owns the connection and disposes it.
    /// </summary>
    internal static async Task<SqliteConnection> NewWorkspaceAsync(TempFolder temp, string name)
    {
        var path = temp.File(name);
        // The schema is written to the file first, so the connection opened next already sees
        // every sync table.
        await WorkspaceSchema.EnsureAsync(path);
        return SoltedexSyncKit.OpenWorkspace(path);
    }

    /// <summary>
    /// Runs one statement and returns the first column of the first row, or null. The tests also
    /// use it for UPDATE and INSERT and ignore the result. Parameters are bound by name, so the SQL
    /// must use the same "$g" style names as the tuples.
    /// </summary>
    internal static async Task<object?> ScalarAsync(SqliteConnection connection, string sql, params (string, object)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return await command.ExecuteScalarAsync();
    }

    /// <summary>Signs in, binds the empty workspace and returns its client.</summary>
    internal static async Task<(SyncHttpClient Client, SyncAccountInfo Account)> BindAsync(StandInServer server, SqliteConnection connection,
        string login = StandInServer.Login, string password = StandInServer.Password, ISyncTransport? transport = null)
    {
        // The same token store goes to sign-in and to the client, so the client starts out with
        // the tokens that sign-in stored.
        var tokens = new InMemorySyncTokenStore();
        var account = await SoltedexSyncKit.SignInAsync(server.Url, login, password, tokens);
        // The guid of the signed-in account is what the workspace is bound to. Later tests use it
        // as the person guid of the account.
        await SoltedexSyncKit.BindEmptyAsync(connection, server.Url, account.Guid);
        return (SoltedexSyncKit.CreateClient(server.Url, login, password, tokens, transport), account);
    }

    /// <summary>
    /// Creates a case straight on the server, linking clientGuid through one case_persons entry. It
    /// returns the new case guid so the test can find the row after a pull.
    /// </summary>
    private static async Task<string> SeedCaseAsync(SyncHttpClient client, string clientGuid)
    {
        var guid = Guid.NewGuid().ToString();
        var (status, _) = await client.SaveAsync(SyncResource.Case, new Dictionary<string, object?>
        {
            ["guid"] = guid, ["title"] = "Иванов против Петрова", ["status_num"] = 1L,
            ["case_persons"] = new List<object?> { new Dictionary<string, object?> { ["guid"] = Guid.NewGuid().ToString(), ["person_guid"] = clientGuid, ["type_name"] = "Клиент" } },
        }, Guid.NewGuid().ToString());
        // 201 means the server created the case. Any other status fails the test here, before a
        // pull has anything to show.
        Assert.Equal(201, status);
        return guid;
    }

    [Fact]
    public async Task BoundWorkspacesPullPushAndMeetInAConflict()
    {
        using var temp = new TempFolder();
        await using var server = await StandInServer.StartAsync(temp);
        await using var a = await NewWorkspaceAsync(temp, "a.dat");
        var (clientA, account) = await BindAsync(server, a);
        // Binding alone must leave the workspace syncable, before any pull or push.
        Assert.True((await SyncWorkspaceStore.LoadAsync(a))!.IsSyncable);
        var caseGuid = await SeedCaseAsync(clientA, account.Guid);

        await SoltedexSyncKit.PullEverythingAsync(a, clientA);
        Assert.Equal("Смирнова Анна Петровна", await ScalarAsync(a, "SELECT fullName FROM PERSON_DATA WHERE guid = $g", ("$g", account.Guid)));
        Assert.Equal("Иванов против Петрова", await ScalarAsync(a, "SELECT title FROM CASE_DATA WHERE guid = $g", ("$g", caseGuid)));
        Assert.Equal(account.Guid, await ScalarAsync(a, "SELECT personGuid FROM CASE_PERSON WHERE caseGuid = $g", ("$g", caseGuid)));
        // A full pull must leave no snapshot unfinished. Otherwise later pushes could run against
        // a partial copy.
        Assert.True(await SyncStateStore.AllSnapshotsDoneAsync(a, default));

        // A local edit goes out and the server's revision advances.
        var before = (await clientA.FetchItemAsync(SyncResource.Case, caseGuid))!.Usn;
        // Setting isChanged = 1 by hand is what puts the row into the next push. The title change
        // on its own would not be sent.
        await ScalarAsync(a, "UPDATE CASE_DATA SET title = 'Иванов против Петрова (апелляция)', isChanged = 1 WHERE guid = $g", ("$g", caseGuid));
        var pushed = await SoltedexSyncKit.PushChangesAsync(a, clientA);
        // Every push summary must have run to the end with no failed items. One interrupted or
        // failed summary fails the test.
        Assert.DoesNotContain(pushed, summary => summary.Interrupted || summary.Failed > 0);
        var after = (await clientA.FetchItemAsync(SyncResource.Case, caseGuid))!;
        Assert.True(after.Usn > before);
        Assert.Equal("Иванов против Петрова (апелляция)", after.Dictionary["title"]);
        // After a push the server has accepted, the row's change flag is cleared and nothing stays
        // pending.
        Assert.Equal(0L, await ScalarAsync(a, "SELECT isChanged FROM CASE_DATA WHERE guid = $g", ("$g", caseGuid)));
        Assert.Equal(0, await SoltedexSyncKit.PendingChangeCountAsync(a));

        // A second workspace of another user pulls that edit.
        await using var b = await NewWorkspaceAsync(temp, "b.dat");
        // A second login of the same server, with its own password. The case still reaches B,
        // because the first pull brings it into B's file.
        var (clientB, _) = await BindAsync(server, b, StandInServer.OtherLogin, "secret-2");
        await SoltedexSyncKit.PullEverythingAsync(b, clientB);
        Assert.Equal("Иванов против Петрова (апелляция)", await ScalarAsync(b, "SELECT title FROM CASE_DATA WHERE guid = $g", ("$g", caseGuid)));

        // B's edit lands first; A's edit of the older revision becomes a conflict.
        await ScalarAsync(b, "UPDATE CASE_DATA SET description = 'Из Б', isChanged = 1 WHERE guid = $g", ("$g", caseGuid));
        await SoltedexSyncKit.PushChangesAsync(b, clientB);
        // A's row still carries the revision from before B's push, so the server refuses A's save.
        // The push then stores a local conflict instead of overwriting B.
        await ScalarAsync(a, "UPDATE CASE_DATA SET description = 'Из А', isChanged = 1 WHERE guid = $g", ("$g", caseGuid));
        await SoltedexSyncKit.PushChangesAsync(a, clientA);
        var conflict = Assert.Single(await SyncConflictResolver.ListOpenAsync(a));
        Assert.Equal(caseGuid, conflict.EntityGuid);
        // The stored server payload is JSON of the server row. Its description is B's value, which
        // shows the conflict kept the newer server state.
        Assert.Equal("Из Б", System.Text.Json.JsonDocument.Parse(conflict.ServerPayload!).RootElement.GetProperty("description").GetString());

        // Taking the server's version settles it.
        await SyncConflictResolver.ResolveAsync(a, conflict.Id, keepMine: false);
        // Resolving with keepMine: false writes the server's value into the local row and closes
        // the conflict.
        Assert.Equal("Из Б", await ScalarAsync(a, "SELECT description FROM CASE_DATA WHERE guid = $g", ("$g", caseGuid)));
        Assert.Equal(0, await SyncConflictResolver.CountOpenAsync(a));

        // A's edit of one field meets B's newer edit of another on A's pull: both are merged, and A's
        // push keeps B's field.
        await SyncBase.CaptureAsync(a, null, "CASE_DATA", caseGuid, default);
        await ScalarAsync(a, "UPDATE CASE_DATA SET title = 'Из А', isChanged = 1 WHERE guid = $g", ("$g", caseGuid));
        await ScalarAsync(b, "UPDATE CASE_DATA SET description = 'Снова из Б', isChanged = 1 WHERE guid = $g", ("$g", caseGuid));
        await SoltedexSyncKit.PushChangesAsync(b, clientB);
        await SoltedexSyncKit.PullEverythingAsync(a, clientA);
        await SoltedexSyncKit.PushChangesAsync(a, clientA);
        var merged = (await clientA.FetchItemAsync(SyncResource.Case, caseGuid))!.Dictionary;
        // Both fields survive on the server: A's title and B's description. A's push did not turn
        // B's field back.
        Assert.Equal(("Из А", "Снова из Б"), (merged["title"], merged["description"]));
    }

    /// <summary>Forwards to the stand-in but answers every save, and a token refresh while RefreshDown, with 503 and Retry-After.</summary>
    private sealed class UnavailableSaves : ISyncTransport
    {
        /// <summary>
        /// Every request that is not answered with 503 goes through a real HTTP transport.
        /// </summary>
        private readonly HttpClientSyncTransport _inner = new(null);
        /// <summary>
        /// Counts each request answered with 503. That covers saves, and also token refreshes while
        /// RefreshDown is set.
        /// </summary>
        public int Saves;
        public bool RefreshDown;

        public Task<SyncHttpResponse> SendAsync(SyncHttpRequest request, CancellationToken cancellationToken)
        {
            // A request with no body is read as an empty array, so only a body that names the
            // refresh_token grant counts as a refresh.
            var refresh = RefreshDown && Encoding.UTF8.GetString(request.Body ?? []).Contains("grant_type=refresh_token");
            // GET requests and posts to a path ending in /token pass through unless they are a
            // refresh while RefreshDown is set. Every other POST is a save and gets the 503.
            if (!refresh && (request.Method != "POST" || request.Url.AbsolutePath.EndsWith("/token"))) return _inner.SendAsync(request, cancellationToken);
            Saves++;
            return Task.FromResult(new SyncHttpResponse
            {
                StatusCode = 503, Body = Encoding.UTF8.GetBytes("{\"error\":\"maintenance\"}"),
                Headers = [new("Retry-After", "120")],
            });
        }
    }

    [Fact]
    public async Task ATemporaryFailureDefersTheOperationAndStopsThePush()
    {
        using var temp = new TempFolder();
        await using var server = await StandInServer.StartAsync(temp);
        await using var a = await NewWorkspaceAsync(temp, "a.dat");
        var transport = new UnavailableSaves();
        var (client, _) = await BindAsync(server, a, transport: transport);
        // A new organisation row with isChanged = 1 is the only change waiting, so the first push
        // makes exactly one save.
        await ScalarAsync(a, "INSERT INTO PERSON_DATA (guid, typeNum, lastName, isChanged) VALUES ('p1', 2, 'ООО Ромашка', 1)");

        var summaries = await SoltedexSyncKit.PushChangesAsync(a, client);
        // The last summary is the interrupted one, so the 503 ended the push rather than just
        // failing one item.
        Assert.True(summaries[^1].Interrupted);
        Assert.Equal(1, transport.Saves);
        Assert.Equal("pending", await ScalarAsync(a, "SELECT state FROM SYNC_OUTBOX WHERE entityGuid = 'p1'"));
        // The error text is kept with a "temporary:" prefix, and the row stays pending rather than
        // failed.
        Assert.StartsWith("temporary:", (string)(await ScalarAsync(a, "SELECT lastError FROM SYNC_OUTBOX WHERE entityGuid = 'p1'"))!);
        // retryNotBefore is a Unix time in seconds. With Retry-After 120, it must lie more than 60
        // s past now when read a moment later.
        Assert.True((long)(await ScalarAsync(a, "SELECT retryNotBefore - strftime('%s','now') FROM SYNC_OUTBOX WHERE entityGuid = 'p1'"))! > 60);

        // Not due yet: the next push sends nothing.
        await SoltedexSyncKit.PushChangesAsync(a, client);
        // The counter is still 1, so the deferred row was not sent before its retry time.
        Assert.Equal(1, transport.Saves);
        Assert.Equal(1, await SoltedexSyncKit.PendingChangeCountAsync(a));

        // A 503 on a token refresh is temporary: a client without a password keeps its refresh token.
        var tokens = new InMemorySyncTokenStore();
        await SoltedexSyncKit.SignInAsync(server.Url, StandInServer.Login, StandInServer.Password, tokens);
        // Clearing the access token makes the next authorization use the refresh token.
        tokens.AccessToken = null;
        // With an empty password the client has no sign-in to fall back on, so the refresh token
        // is its only way in.
        var noPassword = SoltedexSyncKit.CreateClient(server.Url, StandInServer.Login, "", tokens, transport);
        transport.RefreshDown = true;
        // While refresh is down the call throws a retryable SyncException. The refresh token stays
        // in the store, which is why the same client succeeds once RefreshDown is false.
        Assert.True((await Assert.ThrowsAsync<SyncException>(() => noPassword.AuthorizeIfNeededAsync())).IsRetryable);
        transport.RefreshDown = false;
        await noPassword.AuthorizeIfNeededAsync();
        Assert.NotNull(tokens.AccessToken);
    }

    [Fact]
    public async Task MoneyCommandsOfABoundWorkspaceReachTheServerAfterTheirRecords()
    {
        using var temp = new TempFolder();
        await using var server = await StandInServer.StartAsync(temp);
        await using var db = await NewWorkspaceAsync(temp, "firm.dat");
        var (client, account) = await BindAsync(server, db);
        await SoltedexSyncKit.PullEverythingAsync(db, client);
        // The app-wide workspace is switched to the same bound file, so the Current finance and
        // contact services write into it. false opens an existing file.
        await LocalWorkspace.Current.SwitchAsync(temp.File("firm.dat"), false, EvvaTro.Core.Monitoring.LocalCourtMonitoringService.Current, default, () => Task.CompletedTask);
        var path = LocalWorkspace.Current.FilePath;
        var finance = EvvaTro.Core.Finance.LocalFinanceService.Current;
        var firm = await EvvaTro.Core.Contacts.LocalPersonService.Current.CreateAsync(
            new EvvaTro.Core.Contacts.Person { Type = EvvaTro.Core.Contacts.PersonType.Organization, PublicName = "ООО Ромашка" }, account.Guid);
        var fee = EvvaTro.Core.Finance.FeeComponent.CreateBlank();
        fee.Amount = 50_000_00;
        fee.Parties = [new() { Role = "creditor", PersonGuid = account.Guid }, new() { Role = "payer", PersonGuid = firm.Guid }];
        var agreement = await finance.SaveAsync(new EvvaTro.Core.Finance.Agreement
        {
            Number = "1", Parties = [new() { Role = "provider", PersonGuid = account.Guid }, new() { Role = "client", PersonGuid = firm.Guid }],
            Engagements = [new() { Title = "Сопровождение", FeeComponents = [fee] }],
        }, account.Guid, path, isNew: true);
        // A charge of 30_000_00 on the agreement. The allocation below covers it in full.
        var charge = await finance.CreateChargeAsync(new EvvaTro.Core.Finance.ChargeCreateRequest { AgreementGuid = agreement.Guid, Title = "Аванс", Sum = 30_000_00 }, account.Guid, path);
        var payment = await finance.SavePaymentAsync(new EvvaTro.Core.Finance.PaymentDraft
            { Date = DateOnly.FromDateTime(DateTime.Today), Sum = 40_000_00, PayerGuid = firm.Guid, PayeeGuid = account.Guid }, account.Guid, path);
        await finance.PostPaymentAsync(payment.Guid, account.Guid, path);
        await finance.AllocateAsync(payment.Guid, charge.Guid, 30_000_00, null, account.Guid, path);
        // Posting the payment and allocating it each leave one command row in the outbox, 2 in
        // all.
        Assert.Equal(2L, await ScalarAsync(db, "SELECT COUNT(*) FROM SYNC_OUTBOX WHERE command IN ('post', 'allocate')"));

        // The first push saves the records; the commands wait for them and go in the next.
        await SoltedexSyncKit.PushChangesAsync(db, client);
        // The first push saves the new records. The second sends the post and allocate commands,
        // which wait until their records are on the server.
        await SoltedexSyncKit.PushChangesAsync(db, client);
        Assert.Equal(0, await SoltedexSyncKit.PendingChangeCountAsync(db));
        var onServer = (await client.FetchItemAsync(SyncResource.Payment, payment.Guid))!.Dictionary;
        // The payment of 40_000_00 is posted, and 30_000_00 of it goes to the charge, which leaves
        // 40_000_00 − 30_000_00 = 10_000_00 unallocated.
        Assert.Equal(("posted", 30_000_00L, 10_000_00L), ((string)onServer["status"]!, Convert.ToInt64(onServer["allocated_sum"]), Convert.ToInt64(onServer["unallocated"])));
        Assert.Equal(0L, Convert.ToInt64((await client.FetchItemAsync(SyncResource.Charge, charge.Guid))!.Dictionary["outstanding"]));
    }
}
