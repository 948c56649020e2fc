namespace EvvaTro.Core.Sync;

/// <summary>Addresses of Soltedex files (avatars), which the server may give relative to itself.</summary>
public static class SoltedexAssetUrl
{
    /// <summary>An absolute http(s) address as it is; a relative one against the server; otherwise null.</summary>
    public static Uri? Resolve(string? url, Uri? baseUri)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out var absolute) && !absolute.IsFile)
            return absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps ? absolute : null;
        return baseUri is not null && Uri.TryCreate(baseUri, url.Trim().TrimStart('/'), out var relative) ? relative : null;
    }
}
