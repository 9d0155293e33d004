namespace ElroNix.Core.Protocol;

/// <summary>The HTTP transport the account clients use when no test transport is handed in.</summary>
public static class BackendTransport
{
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };
}
