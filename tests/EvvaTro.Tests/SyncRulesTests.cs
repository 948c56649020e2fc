/*
 * Tests for the sync mapping rules that need no server. SqlValue turns a record field into a
 * column value by its kind, and ChildRows reads nested lists. Server addresses and resource names
 * are reduced to canonical forms. The Value helper puts the value under key "k" and maps it to one
 * column.
 */
using EvvaTro.Core.Sync;
using EvvaTro.Soltedex;
using Xunit;

namespace EvvaTro.Tests;

public class SyncRulesTests
{
    private static object? Value(SyncFieldKind kind, object? value) =>
        SqliteSync.SqlValue(new SyncFieldMap("k", "column", kind), new Dictionary<string, object?> { ["k"] = value });

    [Fact]
    public void ServerValuesBecomeColumnValuesByFieldKind()
    {
        // A reference may come as an object with a guid or as a plain string; both give the guid.
        Assert.Equal("p-1", Value(SyncFieldKind.Reference, new Dictionary<string, object?> { ["guid"] = "p-1" }));
        Assert.Equal("p-1", Value(SyncFieldKind.Reference, "p-1"));
        // For a coded reference the code is kept, not the display value.
        Assert.Equal("hearing", Value(SyncFieldKind.ReferenceCode, new Dictionary<string, object?> { ["code"] = "hearing", ["value"] = "Заседание" }));
        Assert.Equal(42L, Value(SyncFieldKind.Integer, "42"));
        // ISO UTC text becomes Unix seconds. DateText turns the same seconds back into a
        // yyyy-MM-dd string.
        Assert.Equal(1767225600L, Value(SyncFieldKind.UnixTime, "2026-01-01T00:00:00Z"));
        Assert.Equal(12.5, Value(SyncFieldKind.Real, "12.5"));
        // Booleans are stored as 1 or 0, and the text "yes" counts as true.
        Assert.Equal(1L, Value(SyncFieldKind.Boolean, "yes"));
        Assert.Equal(0L, Value(SyncFieldKind.Boolean, false));
        Assert.Equal("2026-01-01", Value(SyncFieldKind.DateText, 1767225600L));
        // JSON is written compactly, with no spaces.
        Assert.Equal("[\"a\",1]", Value(SyncFieldKind.Json, new List<object?> { "a", 1L }));
        // A field the record does not carry, or carries as null, leaves the column as it is.
        Assert.Null(SqliteSync.SqlValue(new SyncFieldMap("k", "column", SyncFieldKind.Text), new Dictionary<string, object?>()));
        Assert.Null(Value(SyncFieldKind.Text, null));
        // The first of several keys that is present wins.
        Assert.Equal(5L, SqliteSync.SqlValue(new SyncFieldMap(["created", "created_at"], "created", SyncFieldKind.UnixTime),
            new Dictionary<string, object?> { ["created_at"] = 5L }));
    }

    [Fact]
    public void ChildRowsRefuseAMalformedList()
    {
        var child = SyncEntityMapping.CasePersons;
        // A missing list key gives no child rows, not an error.
        Assert.Empty(SqliteSync.ChildRows(new Dictionary<string, object?>(), child));
        Assert.Single(SqliteSync.ChildRows(new Dictionary<string, object?>
            { ["case_persons"] = new List<object?> { new Dictionary<string, object?> { ["guid"] = "x" } } }, child));

        // A value that is not a list, or a list of non-objects, fails as MalformedResponse.
        var notAList = Assert.Throws<SyncException>(() => SqliteSync.ChildRows(new Dictionary<string, object?> { ["case_persons"] = "x" }, child));
        Assert.Equal(SyncErrorKind.MalformedResponse, notAList.Kind);
        var notObjects = Assert.Throws<SyncException>(() => SqliteSync.ChildRows(new Dictionary<string, object?> { ["case_persons"] = new List<object?> { "x" } }, child));
        Assert.Equal(SyncErrorKind.MalformedResponse, notObjects.Kind);
    }

    [Fact]
    public void ServerAddressesAndQueueNamesAreCanonical()
    {
        // Spaces and the trailing slash are dropped.
        Assert.Equal("http://127.0.0.1:5180/serverapi", SyncWorkspaceStore.NormalizeServerUrl(" http://127.0.0.1:5180/serverapi/ "));
        // A bare host gets https and is lowercased.
        Assert.Equal("https://soltedex.example", SyncWorkspaceStore.NormalizeServerUrl("Soltedex.Example"));
        // A scheme other than http or https is rejected with null.
        Assert.Null(SyncWorkspaceStore.NormalizeServerUrl("ftp://host"));
        Assert.Equal(SyncResource.Person, SyncResourcesCatalog.Parse("person"));
        // Plural aliases such as "attorneys" map to their resource.
        Assert.Equal(SyncResource.Authority, SyncResourcesCatalog.Parse("attorneys"));
        // Calendar events and the inbox show case events, which come in the case feed; documents have no feed.
        Assert.Equal((SyncResource.Case, SyncResource.Case), (SyncResourcesCatalog.Parse("events"), SyncResourcesCatalog.Parse("inbox")));
        Assert.Null(SyncResourcesCatalog.Parse("documents"));
        // A local table name maps back to the resource that feeds it.
        Assert.Equal(SyncResource.Invoice, SyncResourcesCatalog.ForLocalTable("FINANCE_INVOICE"));
    }
}
