/*
 * An authenticated HTTP client for the sync/v1 server API that keeps a Bearer token current and
 * turns HTTP responses into sync records or SyncException values. Every public fetch or write
 * first calls AuthorizeIfNeededAsync, which reuses the stored access token or gets a new one
 * through RequestTokensAsync using the refresh_token or the credentials. GetAsync and PostAsync
 * send through the injected transport, and after a 401 they clear the token, authorize again and
 * retry once. Token state lives in the shared ISyncTokenStore, so other users of that store see
 * every refresh. The MapError overloads, ErrorText and ExtractItem turn error bodies into typed
 * exceptions and readable messages.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using EvvaTro.Core.Sync;

namespace EvvaTro.Soltedex;

/// <summary>
/// Авторизованный HTTP-клиент к serverapi: получение и обновление Bearer-токена, повтор при 401, общая схема ошибок.
/// </summary>
public sealed class SyncHttpClient
{
    /// <summary>Заголовок ключа идемпотентности записей sync/v1.</summary>
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>Страница курсора sync/v1 по умолчанию.</summary>
    public const int DefaultPageLimit = 100;

    /// <summary>
    /// A token counts as expiring this many seconds before its stored expiry, so a request does not
    /// start with a token that lapses in transit.
    /// </summary>
    private const int ExpiryMargin = 60;

    private readonly Uri _baseUrl;
    private readonly SyncCredentials _credentials;
    private readonly ISyncTokenStore _tokens;
    private readonly ISyncTransport _transport;
    private readonly Func<long> _now;

    /// <summary>Адрес сервера без хвостового »/« — для логов и сообщений об ошибках.</summary>
    public string ServerUrl => _baseUrl.AbsoluteUri.TrimEnd('/');

    /// <summary>
    /// Создание клиента. <paramref name="server"/> — корень сервера, учётные данные
    /// и хранилище токенов приходят из профиля настроек. <paramref name="transport"/>
    /// и <paramref name="now"/> — точки внедрения: транспорт — хост, часы — модульные тесты.
    /// </summary>
    public SyncHttpClient(
        string server,
        SyncCredentials credentials,
        ISyncTokenStore tokens,
        ISyncTransport? transport = null,
        Func<long>? now = null)
    {
        var normalized = SyncWorkspaceStore.NormalizeServerUrl(server)
            ?? throw SyncException.Authentication("не задан адрес сервера");
        // The trailing slash makes the last path segment of the server URL act as a directory, so
        // relative paths such as "token" resolve beneath it instead of replacing it.
        _baseUrl = new Uri(normalized.TrimEnd('/') + "/");
        _credentials = credentials;
        _tokens = tokens;
        _transport = transport ?? new HttpClientSyncTransport(null);
        // The clock returns Unix seconds, and every expiry value in the token store is compared in
        // that same unit.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Приводит access_token в порядок до следующего запроса: берёт сохранённый
    /// токен или обновляет его по refresh_token (либо получает новый по учётным
    /// данным, если обновления нет). Отвергнутый сервером refresh_token
    /// сбрасывается, и клиент идёт тем же путём, что и при первом входе.
    /// </summary>
    public async Task AuthorizeIfNeededAsync(CancellationToken cancellationToken = default)
    {
        // A token with no stored expiry counts as expiring, so it is never reused without a new
        // token request.
        if (!string.IsNullOrEmpty(_tokens.AccessToken) && !IsAccessTokenExpiring)
            return;
        // A retryable failure of the refresh grant is not caught here and propagates, so the
        // refresh token stays stored for the next attempt.
        if (!string.IsNullOrEmpty(_tokens.RefreshToken))
        {
            try
            {
                await RequestTokensAsync(
                    new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = _tokens.RefreshToken!,
                    },
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (SyncException ex) when (!ex.IsRetryable)
            {
                // A non-retryable failure of the refresh grant drops the refresh token, so the next
                // attempt goes through the credentials and a rejected token is not sent again.
                _tokens.RefreshToken = null;
            }
        }
        // Reached when there is no refresh token or its grant was rejected; with no credentials
        // there is no way to get a token at all.
        if (_credentials.IsEmpty)
            throw SyncException.Authentication("не заданы учётные данные (" + _credentials.KindDescription + ")");
        await RequestTokensAsync(_credentials.TokenRequestForm, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Получение страницы курсора sync/v1 по ресурсу (ответ 400 — <c>cursor_invalid</c>).</summary>
    public async Task<SyncPage> FetchPageAsync(
        SyncResource resource,
        string? cursor,
        int limit = DefaultPageLimit,
        CancellationToken cancellationToken = default)
    {
        // The query parts are escaped here, and BuildUrl joins them without further encoding, for
        // example "limit=100&cursor=abc".
        var query = new List<string> { "limit=" + limit.ToString(CultureInfo.InvariantCulture) };
        // A null or empty cursor leaves the parameter out, which requests the first page.
        if (!string.IsNullOrEmpty(cursor))
            query.Add("cursor=" + Uri.EscapeDataString(cursor));
        // cursorRequest: true makes a 400 map to CursorInvalid instead of BadRequest.
        var data = await GetAsync(
            SyncResourcesCatalog.ApiPath(resource), query, cursorRequest: true, cancellationToken)
            .ConfigureAwait(false);
        // The flag is true only for MonitoringTrack, the same rule FetchItemAsync uses.
        return SyncPage.Decode(data, resource == SyncResource.MonitoringTrack);
    }

    /// <summary>Чтение записей персон по GUID: один GET <c>person/batch</c> на каждые 50 GUID.</summary>
    public async Task<IReadOnlyList<SyncItem>> FetchPersonsAsync(
        IReadOnlyList<string> guids,
        CancellationToken cancellationToken = default)
    {
        var collected = new List<SyncItem>();
        // GUIDs go in chunks of 50: 120 GUIDs make three requests of 50, 50 and 20, and an empty
        // list sends none and returns an empty list.
        for (var offset = 0; offset < guids.Count; offset += 50)
        {
            var query = guids.Skip(offset).Take(50)
                .Select(guid => "o[]=" + Uri.EscapeDataString(guid))
                .ToList();
            var data = await GetAsync("/sync/v1/person/batch", query, cursorRequest: false, cancellationToken)
                .ConfigureAwait(false);
            var payload = SyncJson.Parse(data);
            // The server may answer with a bare array or with an object that wraps the array in
            // items, and both forms are accepted.
            if (payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("items", out var items))
            {
                payload = items;
            }
            // An object that has no items property stays an object and is rejected here.
            if (payload.ValueKind != JsonValueKind.Array)
                throw SyncException.Malformed("В ответе person/batch ожидался массив записей или объект с массивом items.");
            collected.AddRange(payload.EnumerateArray().Select(SyncItem.Decode));
        }
        return collected;
    }

    /// <summary>Чтение одного объекта по GUID: <c>null</c> — нет доступа или плохой GUID.</summary>
    public async Task<SyncItem?> FetchItemAsync(SyncResource resource, string guid, CancellationToken cancellationToken = default)
    {
        try
        {
            var data = await GetAsync(
                SyncResourcesCatalog.ApiPath(resource) + "/" + guid,
                Array.Empty<string>(),
                cursorRequest: false,
                cancellationToken).ConfigureAwait(false);
            var root = SyncJson.Parse(data);
            // A JSON body that is not an object yields null rather than an exception.
            return root.ValueKind == JsonValueKind.Object
                ? SyncItem.Decode(root, resource == SyncResource.MonitoringTrack)
                : null;
        }
        catch (SyncException ex) when (ex.Kind is SyncErrorKind.AccessDenied or SyncErrorKind.BadRequest)
        {
            // Объект недоступен текущему пользователю либо GUID некорректен.
            return null;
        }
    }

    /// <summary>GET <c>me/info</c>: учётная запись текущего пользователя на сервере.</summary>
    public async Task<SyncAccountInfo> FetchAccountInfoAsync(CancellationToken cancellationToken = default)
    {
        var data = await GetAsync(
            "/sync/v1/me/info",
            Array.Empty<string>(),
            cursorRequest: false,
            cancellationToken).ConfigureAwait(false);
        var root = SyncJson.Parse(data);
        var guid = SyncJson.String(root, "guid");
        // The account GUID is the one field that must be present; a missing value or one that is
        // only whitespace is treated as a malformed response.
        if (string.IsNullOrWhiteSpace(guid))
            throw SyncException.Malformed("в ответе me/info нет guid");
        // IsActive is false only when is_active is present and SyncJson.AsBool yields false; an
        // absent field or any other value counts as active.
        return new SyncAccountInfo
        {
            Guid = guid,
            FullName = SyncJson.String(root, "full_name") ?? string.Empty,
            IsActive = !root.TryGetProperty("is_active", out var active) || SyncJson.AsBool(active) != false,
            Role = SyncJson.String(root, "role"),
        };
    }

    /// <summary>POST <c>{ресурс}</c>: <c>operationId</c> уходит в Idempotency-Key; 200/201 — статус и запись, 409 с записью — статус конфликта и запись сервера.</summary>
    public Task<(int Status, IReadOnlyDictionary<string, object?>? Item)> SaveAsync(
        SyncResource resource,
        IReadOnlyDictionary<string, object?> body,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        return PostAsync(SyncResourcesCatalog.ApiPath(resource), body, operationId, cancellationToken);
    }

    /// <summary>POST <c>{ресурс}/{guid}/{команда}</c>; тот же контракт Idempotency-Key, что и у <see cref="SaveAsync"/>.</summary>
    public Task<(int Status, IReadOnlyDictionary<string, object?>? Item)> RunAsync(
        string command,
        SyncResource resource,
        string guid,
        IReadOnlyDictionary<string, object?> body,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        // The command goes last in the path, for example "{resource path}/{guid}/release", which
        // PostAsync recognises by its suffix.
        return PostAsync($"{SyncResourcesCatalog.ApiPath(resource)}/{guid}/{command}", body, operationId, cancellationToken);
    }

    /// <summary>Тело формы x-www-form-urlencoded: пары в переданном порядке, UTF-8, application/x-www-form-urlencoded.</summary>
    internal static byte[] FormBody(IReadOnlyDictionary<string, string> form)
    {
        // EscapeDataString writes a space as %20, so
        // {"grant_type":"refresh_token","refresh_token":"a b"} becomes
        // "grant_type=refresh_token&refresh_token=a%20b".
        var pairs = form.Select(pair =>
            Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
        return Encoding.UTF8.GetBytes(string.Join("&", pairs));
    }

    private bool IsAccessTokenExpiring
    {
        get
        {
            // With an expiry of 1000 the token counts as expiring once the clock reaches 940.
            if (_tokens.AccessTokenExpiresAt is { } expiresAt)
                return expiresAt - ExpiryMargin <= _now();
            return true;
        }
    }

    private async Task RequestTokensAsync(
        IReadOnlyDictionary<string, string> form,
        CancellationToken cancellationToken)
    {
        var request = new SyncHttpRequest
        {
            Method = "POST",
            Url = new Uri(_baseUrl, "token"),
            Body = FormBody(form),
        };
        request.Headers["Content-Type"] = "application/x-www-form-urlencoded";
        var response = await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 5xx goes through MapError so that it is reported as a server failure and not as
        // rejected credentials.
        if (response.StatusCode is >= 500 and <= 599)
            throw MapError(response, cursorRequest: false);
        // Every other status that is not 200 is an authentication failure with a readable message.
        if (response.StatusCode != 200)
            throw SyncException.Authentication(AuthenticationErrorText(response));
        var root = SyncJson.Parse(response.Body);
        var accessToken = SyncJson.String(root, "access_token");
        if (string.IsNullOrWhiteSpace(accessToken))
            throw SyncException.Authentication("в ответе нет access_token");
        _tokens.AccessToken = accessToken;
        // A response without a refresh_token keeps the one already stored.
        _tokens.RefreshToken = SyncJson.String(root, "refresh_token") ?? _tokens.RefreshToken;
        // A missing or non-integer expires_in falls back to 86400 seconds; with the clock at 1000
        // and expires_in 3600, the expiry becomes 4600 and the token counts as expiring from 4540.
        _tokens.AccessTokenExpiresAt = _now() + (
            root.TryGetProperty("expires_in", out var expiresIn)
                ? SyncJson.AsInt(expiresIn) ?? 86400
                : 86400);
    }

    /// <summary>GET с повтором при 401 после обновления токена; прочие статусы переводятся в <see cref="SyncException"/>.</summary>
    private async Task<byte[]> GetAsync(
        string path,
        IReadOnlyList<string> query,
        bool cursorRequest,
        CancellationToken cancellationToken)
    {
        await AuthorizeIfNeededAsync(cancellationToken).ConfigureAwait(false);
        // Allows a single reauthorization per call; a second 401 falls through to MapError as an
        // authentication error.
        var attemptedReauth = false;
        while (true)
        {
            // The request is rebuilt on every pass so that a retry after a 401 carries the new
            // token.
            var response = await _transport.SendAsync(AuthorizedGet(path, query), cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == 200)
                return response.Body;
            if (response.StatusCode == 401 && !attemptedReauth)
            {
                attemptedReauth = true;
                // Clearing the access token forces AuthorizeIfNeededAsync to fetch a new one,
                // through the refresh token if one is stored and otherwise through the
                // credentials.
                _tokens.AccessToken = null;
                await AuthorizeIfNeededAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }
            throw MapError(response, cursorRequest);
        }
    }

    /// <summary>POST с JSON-телом: Idempotency-Key несёт ключ операции, 401 обрабатывается как в <see cref="GetAsync"/>.</summary>
    private async Task<(int Status, IReadOnlyDictionary<string, object?>? Item)> PostAsync(
        string path,
        IReadOnlyDictionary<string, object?> body,
        string operationId,
        CancellationToken cancellationToken)
    {
        await AuthorizeIfNeededAsync(cancellationToken).ConfigureAwait(false);
        var attemptedReauth = false;
        while (true)
        {
            // The body is serialized again on each pass, and the same operationId goes in the
            // Idempotency-Key, so the server can recognise a retry after a 401 as the same
            // operation.
            var request = new SyncHttpRequest
            {
                Method = "POST",
                Url = BuildUrl(path, Array.Empty<string>()),
                Body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, SyncJson.Options)),
            };
            request.Headers["Content-Type"] = "application/json";
            request.Headers["Accept"] = "application/json";
            request.Headers[IdempotencyHeader] = operationId;
            if (!string.IsNullOrEmpty(_tokens.AccessToken))
                request.Headers["Authorization"] = "Bearer " + _tokens.AccessToken;

            var response = await _transport.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A body that is not a JSON object becomes null, which ExtractItem turns into a null
            // item.
            var parsed = TryParseObject(response.Body);
            switch (response.StatusCode)
            {
                case 200 or 201:
                    // For release commands the whole response object is returned, even when it has
                    // no guid or item.
                    if (path.EndsWith("/release", StringComparison.Ordinal) && parsed is { } res)
                        return (response.StatusCode, SyncJson.ToDictionary(res));
                    return (response.StatusCode, ExtractItem(parsed));
                // A 409 without a record in the body falls to the default branch, where
                // MapConflict can still report an operation_in_progress or an empty conflict.
                case 409 when ExtractItem(parsed) is { } item:
                    return (409, item);
                case 401 when !attemptedReauth:
                    attemptedReauth = true;
                    _tokens.AccessToken = null;
                    await AuthorizeIfNeededAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                default:
                    throw MapError(response, cursorRequest: false);
            }
        }
    }

    /// <summary>
    /// The Authorization header is read from the token store each time this is called, so it uses
    /// whatever token is current at that moment.
    /// </summary>
    private SyncHttpRequest AuthorizedGet(string path, IReadOnlyList<string> query)
    {
        var request = new SyncHttpRequest
        {
            Method = "GET",
            Url = BuildUrl(path, query),
        };
        request.Headers["Accept"] = "application/json";
        if (!string.IsNullOrEmpty(_tokens.AccessToken))
            request.Headers["Authorization"] = "Bearer " + _tokens.AccessToken;
        return request;
    }

    private Uri BuildUrl(string path, IReadOnlyList<string> query)
    {
        var relative = path.StartsWith('/') ? path[1..] : path;
        var url = new Uri(_baseUrl, relative);
        if (query.Count == 0)
            return url;
        // Query parts are joined as given; the callers have already escaped them.
        var builder = new UriBuilder(url) { Query = string.Join("&", query) };
        return builder.Uri;
    }

    private string AuthenticationErrorText(SyncHttpResponse response)
    {
        var text = ErrorText(response.Body, response.StatusCode);
        // A message that is only the fallback "HTTP <status>" also counts as an authentication
        // error; a body such as {"error":"invalid_grant","message":"x"} gives "invalid_grant: x",
        // which matches no entry and is returned unchanged.
        var looksAuthentication = text == "HTTP " + response.StatusCode
            || (new[]
                {
                    "bad credentials", "bad_credentials", "invalid credentials",
                    "invalid_credentials", "invalid login", "invalid_login",
                    "invalid password", "invalid_password", "invalid_grant",
                    "unauthorized",
                }).Contains(text.ToLowerInvariant());
        var badStatus = response.StatusCode is 400 or 401;
        if (badStatus && looksAuthentication)
        {
            // Password credentials get an email-or-password message, and any other kind gets an
            // API-key-or-secret message.
            return _credentials is SyncCredentials.Password
                ? "неверная почта или пароль"
                : "неверный ключ API или секрет";
        }
        return text;
    }

    private static SyncException MapError(SyncHttpResponse response, bool cursorRequest)
    {
        var error = MapError(response.StatusCode, response.Body, cursorRequest);
        // Header names are compared without regard to case, and the first match wins.
        var retryAfter = response.Headers
            .FirstOrDefault(pair => string.Equals(pair.Key, "Retry-After", StringComparison.OrdinalIgnoreCase))
            .Value;
        if (error.IsRetryable && !string.IsNullOrWhiteSpace(retryAfter))
        {
            // NumberStyles.None accepts only plain digits, so "120" gives 120 seconds, and text
            // that is not digits is tried as a date next.
            if (int.TryParse(retryAfter, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
                && seconds >= 0)
            {
                error.RetryAfterSeconds = seconds;
            }
            else if (DateTimeOffset.TryParse(retryAfter, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var retryAt))
            {
                // A date gives the whole seconds left until that moment, rounded up; a date
                // already past gives 0.
                error.RetryAfterSeconds = (int)Math.Clamp(
                    Math.Ceiling((retryAt - DateTimeOffset.UtcNow).TotalSeconds),
                    0,
                    int.MaxValue);
            }
        }
        return error;
    }

    /// <summary>
    /// 400 depends on whether the request used a cursor, 422 and 409 look at the body, and any
    /// status not listed, such as 404, becomes BadRequest with text like "404: HTTP 404".
    /// </summary>
    internal static SyncException MapError(int status, byte[] data, bool cursorRequest)
    {
        var text = ErrorText(data, status);
        return status switch
        {
            >= 500 and <= 599 => SyncException.Temporary($"сервер ответил {status}: {text}"),
            400 => cursorRequest ? SyncException.CursorInvalid(text) : SyncException.BadRequest(text),
            401 => SyncException.Authentication(text),
            403 => SyncException.AccessDenied(text),
            409 => MapConflict(data, text),
            422 => MapUnprocessable(data, text),
            429 => SyncException.Temporary("сервер ограничил частоту запросов"),
            _ => SyncException.BadRequest($"{status}: {text}"),
        };
    }

    private static SyncException MapConflict(byte[] data, string text)
    {
        // A server record in the body takes precedence, so the caller gets the server's version of
        // the object.
        if (TryParseObject(data) is { } root && ExtractItem(root) is { } item)
            return SyncException.Conflict(item);
        // The error code operation_in_progress means the same Idempotency-Key is still being
        // processed, so it is reported as temporary instead of as a conflict.
        if (TryParseObject(data) is { } root2
            && root2.TryGetProperty("error", out var code)
            && code.GetString() == "operation_in_progress")
        {
            return SyncException.Temporary("операция с этим ключом ещё выполняется");
        }
        // With neither a record nor that code, the conflict carries an empty record.
        return SyncException.Conflict(new Dictionary<string, object?>());
    }

    private static SyncException MapUnprocessable(byte[] data, string text)
    {
        var root = TryParseObject(data);
        var code = root is { } r && r.TryGetProperty("error", out var c) ? c.GetString() : null;
        // A missing body, a missing error field or any unlisted code falls to DependencyMissing.
        return code switch
        {
            "allocation_rejected" or "validation_failed" => SyncException.OperationRejected(text),
            "idempotency_key_reuse" => SyncException.BadRequest(text),
            _ => SyncException.DependencyMissing(text),
        };
    }

    /// <summary>Человекочитаемый текст server-side JSON-ошибки: <c>error</c> и <c>fields</c>/<c>message</c>/<c>detail</c>; без JSON — сырой текст ответа и HTTP-код.</summary>
    internal static string ErrorText(byte[] data, int status)
    {
        // For example {"error":"validation_failed","fields":["name",""]} gives "validation_failed:
        // name", because blank field names are dropped.
        if (TryParseObject(data) is { } root)
        {
            var name = SyncJson.String(root, "error");
            var fields = root.TryGetProperty("fields", out var failed) && failed.ValueKind == JsonValueKind.Array
                ? string.Join(", ", failed.EnumerateArray().Select(item => item.GetString()).Where(text => !string.IsNullOrWhiteSpace(text)))
                : null;
            // message or detail, as SyncJson.String finds them, is preferred over the field list.
            var detail = SyncJson.String(root, "message", "detail") ?? (string.IsNullOrWhiteSpace(fields) ? null : fields);
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(detail))
                return $"{name}: {detail}";
            if (!string.IsNullOrEmpty(name))
                return name!;
            if (!string.IsNullOrEmpty(detail))
                return detail!;
            return "HTTP " + status;
        }
        // A body that is not a JSON object is shown as raw text cut to 200 characters, and an
        // empty or whitespace-only body becomes, for example, "HTTP 502".
        var raw = Encoding.UTF8.GetString(data);
        return string.IsNullOrWhiteSpace(raw) ? "HTTP " + status : raw[..Math.Min(200, raw.Length)];
    }

    /// <summary>
    /// Parses a body and returns it only if it is a JSON object; other JSON values and a
    /// JsonException both yield null, so error handling does not throw on a body that cannot be
    /// read.
    /// </summary>
    private static JsonElement? TryParseObject(byte[] data)
    {
        try
        {
            var root = SyncJson.Parse(data);
            return root.ValueKind == JsonValueKind.Object ? root : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Запись из ответа: вложенный объект <c>item</c> либо сам корень, если в нём есть <c>guid</c>.</summary>
    private static IReadOnlyDictionary<string, object?>? ExtractItem(JsonElement? root)
    {
        if (root is not { } r)
            return null;
        // A nested item object is preferred over the root; a root without item or guid does not
        // count as a record.
        if (r.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object)
            return SyncJson.ToDictionary(item);
        if (SyncJson.String(r, "guid") is not null)
            return SyncJson.ToDictionary(r);
        return null;
    }
}
