using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace EvvaTro.Stubs.SoltedexServer;

public sealed record StandInOptions(int Port, string UsersFile, int TokenTtlSeconds = 3600)
{
    public static StandInOptions Parse(string[] args)
    {
        string? Value(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();
        return new StandInOptions(
            int.Parse(Value("--port") ?? throw new ArgumentException("--port is required")),
            Value("--users") ?? throw new ArgumentException("--users is required"),
            int.TryParse(Value("--token-ttl"), out var ttl) ? ttl : 3600);
    }
}

public sealed class StandInUser
{
    public string Login { get; init; } = "";
    public string Password { get; init; } = "";
    public string FullName { get; init; } = "";
    public string Role { get; init; } = "user";
    public bool IsActive { get; init; } = true;
    public string Guid { get; set; } = "";
}

/// <summary>
/// The stand-in's state and endpoints. One lock serializes every request.
/// </summary>
public sealed class SoltedexStandIn
{
    private readonly object _gate = new();
    private readonly List<StandInUser> _users;
    private readonly int _tokenTtl;
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _records = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (StandInUser User, long Expires)> _access = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StandInUser> _refresh = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Hash, int Status, string Body)> _idempotency = new(StringComparer.Ordinal);
    private long _usn;

    private static readonly HashSet<string> Resources = new(StringComparer.Ordinal)
    {
        "person", "case", "deadline", "task", "time_entry", "authority", "monitoring_request", "monitoring_case",
        "monitoring_relation", "monitoring_run", "monitoring_event", "monitoring_track", "agreement", "charge",
        "invoice", "act", "payment", "allocation",
    };

    public SoltedexStandIn(IEnumerable<StandInUser> users, int tokenTtlSeconds)
    {
        _users = users.ToList();
        _tokenTtl = tokenTtlSeconds;
        foreach (var user in _users)
        {
            user.Guid = System.Guid.NewGuid().ToString();
            var parts = user.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Store("person", new JsonObject
            {
                ["guid"] = user.Guid, ["type_num"] = 1, ["full_name"] = user.FullName,
                ["last_name"] = parts.ElementAtOrDefault(0), ["first_name"] = parts.ElementAtOrDefault(1), ["second_name"] = parts.ElementAtOrDefault(2),
            }, user);
        }
    }

    public static WebApplication Build(StandInOptions options)
    {
        var users = JsonSerializer.Deserialize<List<StandInUser>>(File.ReadAllText(options.UsersFile),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true }) ?? [];
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        new SoltedexStandIn(users, options.TokenTtlSeconds).Map(app);
        return app;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/token", (HttpRequest request) => Token(request));
        app.MapGet("/sync/v1/me/info", (HttpContext http) => Authorized(http, user => Json(200, new JsonObject
        {
            ["guid"] = user.Guid, ["full_name"] = user.FullName, ["is_active"] = user.IsActive, ["role"] = user.Role,
        })));
        app.MapGet("/sync/v1/person/batch", (HttpContext http) => Authorized(http, _ =>
        {
            var items = new JsonArray();
            foreach (var guid in http.Request.Query["o[]"])
                if (guid is not null && Table("person").TryGetValue(guid, out var record)) items.Add(record.DeepClone());
            return Json(200, new JsonObject { ["items"] = items });
        }));
        app.MapGet("/sync/v1/{resource}", (HttpContext http, string resource) => Authorized(http, _ => Feed(http, resource)));
        app.MapGet("/sync/v1/{resource}/{guid}", (HttpContext http, string resource, string guid) => Authorized(http, _ =>
            !Resources.Contains(resource) ? Error(404, "not_found") :
            Table(resource).TryGetValue(guid, out var record) ? Json(200, record.DeepClone()) : Error(404, "not_found")));
        app.MapPost("/sync/v1/{resource}", (HttpContext http, string resource) => Write(http, (user, body) => Save(user, resource, body)));
        app.MapPost("/sync/v1/{resource}/{guid}/{command}", (HttpContext http, string resource, string guid, string command) =>
            Write(http, (user, body) => Command(user, resource, guid, command, body)));
    }

    private async Task<IResult> Token(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        lock (_gate)
        {
            StandInUser? user = form["grant_type"].ToString() switch
            {
                "password" => _users.FirstOrDefault(item => item.Login == form["login"] && item.Password == form["password"]),
                "client_credentials" => _users.FirstOrDefault(item => item.Login == form["api_key"] && item.Password == form["api_secret"]),
                "refresh_token" => _refresh.GetValueOrDefault(form["refresh_token"].ToString()),
                _ => null,
            };
            if (user is null) return Error(401, "invalid_grant");
            var access = NewToken();
            var refresh = NewToken();
            _access[access] = (user, Now() + _tokenTtl);
            _refresh[refresh] = user;
            return Json(200, new JsonObject { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = _tokenTtl });
        }
    }

    private IResult Authorized(HttpContext http, Func<StandInUser, IResult> handler)
    {
        lock (_gate)
        {
            var header = http.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !_access.TryGetValue(header[7..], out var session) || session.Expires <= Now())
                return Error(401, "unauthorized");
            return handler(session.User);
        }
    }

    private async Task<IResult> Write(HttpContext http, Func<StandInUser, JsonObject, (int Status, JsonNode Body)> handler)
    {
        using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        return Authorized(http, user =>
        {
            if (JsonNode.Parse(text) is not JsonObject body) return Error(400, "bad_request");
            var key = http.Request.Headers["Idempotency-Key"].ToString();
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(http.Request.Path + "\n" + text)));
            if (key.Length > 0 && _idempotency.TryGetValue(key, out var earlier))
                return earlier.Hash == hash ? Results.Text(earlier.Body, "application/json", Encoding.UTF8, earlier.Status) : Error(422, "idempotency_key_reuse");
            var (status, result) = handler(user, body);
            var json = result.ToJsonString();
            if (key.Length > 0) _idempotency[key] = (hash, status, json);
            return Results.Text(json, "application/json", Encoding.UTF8, status);
        });
    }

    /// <summary>
    /// Items with a usn above the cursor's, oldest first; the cursor is "u:" and the last usn seen.
    /// </summary>
    private IResult Feed(HttpContext http, string resource)
    {
        if (!Resources.Contains(resource)) return Error(404, "not_found");
        var cursor = http.Request.Query["cursor"].ToString();
        long after = 0;
        if (cursor.Length > 0 && (!cursor.StartsWith("u:", StringComparison.Ordinal) || !long.TryParse(cursor[2..], out after)))
            return Error(400, "cursor_invalid");
        var limit = int.TryParse(http.Request.Query["limit"], out var parsed) && parsed > 0 ? parsed : 100;
        var newer = Table(resource).Values.Where(record => Usn(record) > after).OrderBy(Usn).ToList();
        var page = newer.Take(limit).ToList();
        var last = page.Count > 0 ? Usn(page[^1]) : after;
        return Json(200, new JsonObject
        {
            ["items"] = new JsonArray(page.Select(record => record.DeepClone()).ToArray()),
            ["next_cursor"] = "u:" + last,
            ["has_more"] = newer.Count > page.Count,
        });
    }

    /// <summary>
    /// Creates or updates a record. An update must name the revision it was based on (base_usn);
    /// an older one gets 409 with the current record.
    /// </summary>
    private (int, JsonNode) Save(StandInUser user, string resource, JsonObject body)
    {
        if (!Resources.Contains(resource) || resource == "allocation") return (404, ErrorBody("not_found"));
        var guid = body["guid"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(guid)) return (422, ErrorBody("validation_failed", "guid"));
        var baseUsn = body["base_usn"]?.GetValue<long>();
        body.Remove("base_usn");
        if (Table(resource).TryGetValue(guid, out var current))
        {
            if (baseUsn != Usn(current)) return (409, new JsonObject { ["item"] = current.DeepClone() });
            foreach (var (name, value) in body.ToList()) current[name] = value?.DeepClone();
            return (200, new JsonObject { ["item"] = Store(resource, current, user).DeepClone() });
        }
        return (201, new JsonObject { ["item"] = Store(resource, (JsonObject)body.DeepClone(), user).DeepClone() });
    }

    /// <summary>
    /// The money commands: a payment is posted, cancelled (its allocations go), allocated to a
    /// charge of its payer within both remainders, or released from a charge; an invoice or act is
    /// issued from a draft, an act signed once issued, either cancelled. Anything else is refused.
    /// </summary>
    private (int, JsonNode) Command(StandInUser user, string resource, string guid, string command, JsonObject body)
    {
        if (!Resources.Contains(resource) || !Table(resource).TryGetValue(guid, out var record)) return (404, ErrorBody("not_found"));
        var status = record["status"]?.GetValue<string>() ?? "draft";
        var chargeGuid = body["charge"]?.GetValue<string>();
        var allocations = Table("allocation").Values
            .Where(item => item["payment"]?.GetValue<string>() == guid && item["is_deleted"]?.GetValue<bool>() != true
                && (command == "cancel" || item["charge"]?.GetValue<string>() == chargeGuid)).ToList();
        void Add(JsonObject target, string name, long delta) => target[name] = Long(target, name) + delta;
        void Release()
        {
            foreach (var allocation in allocations)
            {
                var sum = Long(allocation, "sum");
                allocation["is_deleted"] = true;
                Store("allocation", allocation, user);
                Add(record, "allocated_sum", -sum);
                if (Table("charge").TryGetValue(allocation["charge"]!.GetValue<string>(), out var charge))
                {
                    Add(charge, "paid_sum", -sum);
                    Store("charge", charge, user);
                }
            }
        }
        switch (resource, command)
        {
            case ("payment", "post") when status == "draft":
                record["status"] = "posted";
                break;
            case ("payment", "cancel") when status != "cancelled":
                Release();
                record["status"] = "cancelled";
                break;
            case ("payment", "allocate") when status == "posted":
                var amount = body["sum"]?.GetValue<long>() ?? 0;
                var payer = record["credited_party"]?.GetValue<string>() ?? record["customer"]?.GetValue<string>();
                if (chargeGuid is null || !Table("charge").TryGetValue(chargeGuid, out var target) || amount <= 0
                    || amount > Long(record, "unallocated") || amount > Long(target, "outstanding") || target["payer"]?.GetValue<string>() != payer)
                    return (422, ErrorBody("validation_failed", "allocate"));
                Store("allocation", new JsonObject
                {
                    ["guid"] = body["allocation"]?.GetValue<string>() ?? System.Guid.NewGuid().ToString(),
                    ["payment"] = guid, ["charge"] = chargeGuid, ["sum"] = amount, ["note"] = body["note"]?.DeepClone(),
                }, user);
                Add(record, "allocated_sum", amount);
                Add(target, "paid_sum", amount);
                Store("charge", target, user);
                break;
            case ("payment", "release") when allocations.Count > 0:
                Release();
                break;
            case ("invoice" or "act", "issue") when status == "draft":
                record["status"] = "issued";
                break;
            case ("act", "sign") when status == "issued":
                record["status"] = "signed";
                record["signed_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
                break;
            case ("invoice" or "act", "cancel") when status != "cancelled":
                record["status"] = "cancelled";
                break;
            default:
                return (422, ErrorBody("validation_failed", "command " + command));
        }
        return (200, new JsonObject { ["item"] = Store(resource, record, user).DeepClone() });
    }

    private static long Long(JsonObject record, string name) => record[name]?.GetValue<long>() ?? 0;

    /// <summary>
    /// Stamps a record with the next usn and the server-kept fields, and keeps it.
    /// </summary>
    private JsonObject Store(string resource, JsonObject record, StandInUser user)
    {
        var now = Now();
        record["usn"] = ++_usn;
        record["is_deleted"] ??= false;
        record["created"] ??= now;
        record["created_by"] ??= user.Guid;
        record["updated"] = now;
        record["updated_by"] = user.Guid;
        // The server keeps a payment's and a charge's status and remainders.
        if (resource is "payment" or "charge" or "invoice" or "act") record["status"] ??= resource == "charge" ? "active" : "draft";
        if (resource == "payment")
            record["unallocated"] = record["status"]!.GetValue<string>() == "cancelled" ? 0 : Long(record, "sum") - Long(record, "allocated_sum");
        if (resource == "charge") record["outstanding"] = Long(record, "sum") - Long(record, "paid_sum");
        if (resource == "person")
        {
            var name = string.Join(' ', new[] { "last_name", "first_name", "second_name" }
                .Select(key => record[key]?.GetValue<string>()).Where(part => !string.IsNullOrWhiteSpace(part)));
            record["full_name"] = name.Length > 0 ? name : record["public_name"]?.DeepClone() ?? record["full_name"]?.DeepClone();
        }
        foreach (var list in record.Where(pair => pair.Value is JsonArray).Select(pair => (JsonArray)pair.Value!))
            foreach (var row in list.OfType<JsonObject>()) row["guid"] ??= System.Guid.NewGuid().ToString();
        Table(resource)[record["guid"]!.GetValue<string>()] = record;
        return record;
    }

    private Dictionary<string, JsonObject> Table(string resource) =>
        _records.TryGetValue(resource, out var table) ? table : _records[resource] = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

    private static long Usn(JsonObject record) => record["usn"]?.GetValue<long>() ?? 0;
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    private static JsonObject ErrorBody(string code, string? message = null) => new() { ["error"] = code, ["message"] = message };
    private static IResult Error(int status, string code) => Json(status, ErrorBody(code));
    private static IResult Json(int status, JsonNode body) => Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);
}
