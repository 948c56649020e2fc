/*
 * Declares the data shapes the sync client shares: resource, error and field kinds, the decoded
 * server record and page, token storage, and the HTTP request, response and transport seam.
 * SyncPage.Decode parses one feed page, decoding each item through SyncItem.Decode and each
 * revocation in place. JsonBox converts JSON elements into the boxed strings, longs, doubles,
 * bools, lists and dictionaries that the merge and apply code type-tests. Malformed pages and
 * records raise InvalidDataException with a Russian message.
 */
using System.Text.Json;

namespace EvvaTro.Core.Sync;

public enum SyncResource
{
    Person, Case, Deadline, Task, Authority, TimeEntry,
    MonitoringRequest, MonitoringCase, MonitoringRelation, MonitoringRun, MonitoringEvent, MonitoringTrack,
    Agreement, Charge, Invoice, Act, Payment, Allocation,
}

public enum SyncErrorKind
{
    WorkspaceNotBound, AccountMismatch, AuthenticationFailed, AccessDenied, CursorInvalid, Conflict,
    DependencyMissing, OperationRejected, BadRequest, Temporary, ApplyFailed, IdentityUnresolved, MalformedResponse,
}

public enum SyncFieldKind
{
    Text, InlineText, OwnedText, Reference, ReferenceCode, CustomValue, Integer, Real, Boolean, DateText, UnixTime, Json,
}

public enum SyncStage { Idle, Checking, Persons, Cases, Pull, Push }

/// <summary>
/// Off: a personal workspace, never bound or made local again. Bound: synchronized with a server.
/// Suspended: bound, with the exchange switched off; data, queue and sign-in are kept.
/// </summary>
public enum SyncWorkspaceState { Off, Bound, Suspended }

/// <summary>
/// One server record. Its fields are boxed as the Soltedex JSON helpers box them: string, long,
/// double, bool and null; arrays as List&lt;object?&gt;, objects as Dictionary&lt;string, object?&gt;.
/// </summary>
public sealed class SyncItem
{
    public required string Guid { get; init; }
    public int Usn { get; init; }
    public bool IsDeleted { get; init; }
    public required IReadOnlyDictionary<string, object?> Dictionary { get; init; }
    /// <summary>
    /// A clone independent of the page's JsonDocument, so it stays valid after that document is
    /// disposed.
    /// </summary>
    public JsonElement Raw { get; init; }

    /// <summary>
    /// Decodes an ordinary record, one that is not a monitoring track.
    /// </summary>
    public static SyncItem Decode(JsonElement element) => Decode(element, false);

    /// <summary>
    /// A monitoring track has no guid or usn of its own in its mapping: its id and shot number
    /// stand in for them.
    /// </summary>
    public static SyncItem Decode(JsonElement element, bool monitoringTrack)
    {
        // Non-object elements are rejected; the whole page decode fails with them.
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Запись сервера должна быть объектом JSON.");
        var raw = element.Clone();
        var dictionary = JsonBox.ToDictionary(raw);
        // Text accepts numbers too, so a numeric track id 42 becomes the guid "42". A blank guid
        // throws.
        string? guid = Text(dictionary, "guid") ?? (monitoringTrack ? Text(dictionary, "id") : null);
        if (string.IsNullOrWhiteSpace(guid))
            throw new InvalidDataException("В записи сервера нет guid.");
        // Falls back to 0 when neither key holds a usable number, then narrows to int.
        long usn = Number(dictionary, "usn") ?? (monitoringTrack ? Number(dictionary, "track_shot_number") : null) ?? 0;
        // Either key being truthy marks the record deleted.
        bool deleted = Flag(dictionary, "is_deleted") || Flag(dictionary, "deleted");
        return new SyncItem { Guid = guid, Usn = (int)usn, IsDeleted = deleted, Dictionary = dictionary, Raw = raw };
    }

    private static string? Text(IReadOnlyDictionary<string, object?> raw, string key) =>
        raw.TryGetValue(key, out var value) ? value switch
        {
            string text => text,
            long number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => null,
        } : null;

    /// <summary>
    /// A double is truncated toward zero (3.9 gives 3). A string counts only if it parses as an
    /// invariant-culture integer.
    /// </summary>
    private static long? Number(IReadOnlyDictionary<string, object?> raw, string key) =>
        raw.TryGetValue(key, out var value) ? value switch
        {
            long number => number,
            double real => (long)real,
            string text when long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null,
        } : null;

    /// <summary>
    /// Only the strings "1", "true", "TRUE" and "yes" count as true; "True" or "on" give false, as
    /// does a missing key.
    /// </summary>
    private static bool Flag(IReadOnlyDictionary<string, object?> raw, string key) =>
        raw.TryGetValue(key, out var value) && value switch
        {
            bool flag => flag,
            long number => number != 0,
            string text => text is "1" or "true" or "TRUE" or "yes",
            _ => false,
        };
}

public sealed record SyncRevocation(string EntityKind, string EntityGuid, long Usn, string? Reason);

public sealed record SyncDependency(SyncResource Resource, string Guid);

/// <summary>
/// One page of a resource feed: {"items": [...], "next_cursor": "...", "has_more": bool,
/// "revocations": [{"entity_kind", "guid", "usn", "reason"}]}.
/// </summary>
public sealed class SyncPage
{
    public IReadOnlyList<SyncItem> Items { get; init; } = [];
    public IReadOnlyList<SyncRevocation> Revocations { get; init; } = [];
    public string? NextCursor { get; init; }
    public bool HasMore { get; init; }

    /// <summary>
    /// The items array is required. Revocations are optional, and a revocation without entity_kind
    /// and guid (or entity_guid) throws.
    /// </summary>
    public static SyncPage Decode(byte[] utf8, bool monitoringTrack)
    {
        using var document = JsonDocument.Parse(utf8);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("В странице сервера нет массива items.");
        var revocations = new List<SyncRevocation>();
        if (root.TryGetProperty("revocations", out var revoked) && revoked.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in revoked.EnumerateArray())
            {
                var box = JsonBox.ToDictionary(entry);
                var kind = box.GetValueOrDefault("entity_kind") as string;
                var guid = box.GetValueOrDefault("guid") as string ?? box.GetValueOrDefault("entity_guid") as string;
                if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(guid))
                    throw new InvalidDataException("В отзыве доступа нет entity_kind или guid.");
                // The usn counts only when it is a JSON integer; otherwise it is 0. The reason
                // stays null unless it is a string.
                revocations.Add(new SyncRevocation(kind, guid, box.GetValueOrDefault("usn") is long usn ? usn : 0, box.GetValueOrDefault("reason") as string));
            }
        }
        // Items are materialized with ToList before the using block disposes the document.
        // NextCursor is read only from a string, and HasMore only from a literal true; a missing
        // or non-boolean value gives false.
        return new SyncPage
        {
            Items = items.EnumerateArray().Select(item => SyncItem.Decode(item, monitoringTrack)).ToList(),
            Revocations = revocations,
            NextCursor = root.TryGetProperty("next_cursor", out var cursor) && cursor.ValueKind == JsonValueKind.String ? cursor.GetString() : null,
            HasMore = root.TryGetProperty("has_more", out var more) && more.ValueKind == JsonValueKind.True,
        };
    }
}

public interface ISyncTokenStore
{
    string? AccessToken { get; set; }
    string? RefreshToken { get; set; }
    /// <summary>Unix seconds.</summary>
    long? AccessTokenExpiresAt { get; set; }
}

/// <summary>
/// The HTTP seam of the sync client: the program sends through HttpClient, tests may answer in
/// process.
/// </summary>
public interface ISyncTransport
{
    Task<SyncHttpResponse> SendAsync(SyncHttpRequest request, CancellationToken cancellationToken);
}

public sealed class SyncHttpRequest
{
    public required string Method { get; init; }
    public required Uri Url { get; init; }
    public byte[]? Body { get; init; }
    /// <summary>
    /// Header names are compared ignoring case, so setting "authorization" and then "Authorization"
    /// leaves one entry.
    /// </summary>
    public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class SyncHttpResponse
{
    public int StatusCode { get; init; }
    public byte[] Body { get; init; } = [];
    /// <summary>
    /// A sequence of pairs rather than a dictionary, so one header name can appear more than once.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Headers { get; init; } = [];
}

public sealed class PushSummary
{
    public int Sent { get; init; }
    public int Conflicts { get; init; }
    public int Failed { get; init; }
    /// <summary>The exchange must stop: later resources are not pushed.</summary>
    public bool Interrupted { get; init; }
}

public sealed class PullSummary
{
    public int Items { get; init; }
    public int Pages { get; init; }
}

public sealed class SyncState
{
    public string? Cursor { get; init; }
    public bool SnapshotDone { get; init; }
}

public sealed class CurrentUserRelinkReport
{
    public int ReferencesUpdated { get; init; }
}

/// <summary>
/// Boxes JSON values the way the Soltedex merge and applier code type-tests them.
/// </summary>
internal static class JsonBox
{
    /// <summary>
    /// A non-object element gives an empty dictionary. Keys are case-sensitive, and a repeated
    /// property name keeps its last value.
    /// </summary>
    public static Dictionary<string, object?> ToDictionary(JsonElement element)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (element.ValueKind != JsonValueKind.Object) return result;
        foreach (var property in element.EnumerateObject()) result[property.Name] = Box(property.Value);
        return result;
    }

    /// <summary>
    /// Integers that fit Int64 become long; other numbers become double. For example, 5 gives 5L,
    /// and 5.5 or 1e30 give a double. Arrays and objects are boxed recursively.
    /// </summary>
    public static object? Box(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number when value.TryGetInt64(out long i) => i,
        JsonValueKind.Number when value.TryGetDouble(out double d) => d,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.Array => value.EnumerateArray().Select(Box).ToList(),
        JsonValueKind.Object => ToDictionary(value),
        _ => value.GetRawText(),
    };
}
