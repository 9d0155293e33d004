namespace ElroNix.Core.Protocol;

/// <summary>
/// The origin of one backend: an HTTPS public service or a loopback service (the local mock or the
/// private tunnel). API paths are resolved against it.
/// </summary>
public sealed class BackendEndpoint
{
    private BackendEndpoint(Uri baseUri, bool isPublic)
    {
        BaseUri = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/");
        IsPublic = isPublic;
    }

    public Uri BaseUri { get; }
    public bool IsPublic { get; }

    /// <summary>The per-origin key under which the refresh token of this service is stored.</summary>
    public string PublicCredentialProfile => "public:" + BaseUri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();

    /// <summary>An HTTPS domain root, without account, path, query or fragment.</summary>
    public static BackendEndpoint PublicHttps(Uri address)
    {
        if (!address.IsAbsoluteUri || address.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(address.UserInfo))
            throw new ArgumentException("A public backend must be an HTTPS address without an account.", nameof(address));
        if (address.AbsolutePath != "/" || !string.IsNullOrEmpty(address.Query) || !string.IsNullOrEmpty(address.Fragment))
            throw new ArgumentException("A public backend must be a domain root.", nameof(address));
        return new BackendEndpoint(address, true);
    }

    /// <summary>A plain HTTP service on this machine's loopback interface.</summary>
    public static BackendEndpoint Loopback(int port)
    {
        if (port is <= 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        return new BackendEndpoint(new Uri($"http://127.0.0.1:{port}/"), false);
    }

    public Uri Resolve(string path)
    {
        if (!path.StartsWith('/')) throw new ArgumentException("API paths start with '/'.", nameof(path));
        return new Uri(BaseUri, path);
    }

    /// <summary>The WebSocket address of an API path on this origin.</summary>
    public Uri ResolveWebSocket(string path)
    {
        var builder = new UriBuilder(Resolve(path)) { Scheme = IsPublic ? "wss" : "ws" };
        return builder.Uri;
    }
}
