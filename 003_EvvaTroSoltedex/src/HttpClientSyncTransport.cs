/*
 * Turns a SyncHttpRequest into an HttpRequestMessage and copies the response's status, body and
 * headers back into a SyncHttpResponse. Error statuses are returned as they are, not thrown; only
 * transport failures and timeouts become SyncException.
 */
using System.Net.Http.Headers;

namespace EvvaTro.Soltedex;

/// <summary>
/// Sends sync requests through HttpClient. A network failure becomes a temporary sync error, so
/// the exchange stops and can be repeated.
/// </summary>
public sealed class HttpClientSyncTransport : ISyncTransport
{
    /// <summary>
    /// Used whenever no client is injected, so every such instance shares one client with a
    /// 100-second timeout.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(100) };
    private readonly HttpClient _client;

    public HttpClientSyncTransport(HttpClient? client) => _client = client ?? Shared;

    public async Task<SyncHttpResponse> SendAsync(SyncHttpRequest request, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
        if (request.Body is not null) message.Content = new ByteArrayContent(request.Body);
        foreach (var (name, value) in request.Headers)
        {
            // Content-Type belongs in the content headers. A request without a body gets empty
            // content so that it has somewhere to carry the header.
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                message.Content ??= new ByteArrayContent([]);
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
            }
            else message.Headers.TryAddWithoutValidation(name, value);
        }
        try
        {
            using var response = await _client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // Request and content headers are merged, and a header with several values becomes one
            // string joined by ", ".
            var headers = response.Headers.Concat(response.Content.Headers)
                .Select(header => new KeyValuePair<string, string>(header.Key, string.Join(", ", header.Value))).ToList();
            return new SyncHttpResponse { StatusCode = (int)response.StatusCode, Body = body, Headers = headers };
        }
        catch (HttpRequestException ex)
        {
            throw SyncException.Temporary("нет связи с сервером: " + ex.Message);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw SyncException.Temporary("сервер не ответил вовремя: " + ex.Message);
        }
    }
}
