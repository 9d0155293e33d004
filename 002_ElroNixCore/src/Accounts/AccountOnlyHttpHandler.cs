using ElroNix.Core.Protocol;

namespace ElroNix.Core.Accounts;

/// <summary>
/// Sits in front of a connection's HTTP transport and lets through only account-API requests
/// (<c>/v1/auth/…</c>, <c>/v1/me</c>) to that connection's own origin, and only while the connection
/// is usable. Anything else is refused with <c>connection_unavailable</c> before it leaves the machine.
/// </summary>
public sealed class AccountOnlyHttpHandler(BackendEndpoint endpoint, HttpMessageHandler inner, Func<bool> usable)
    : DelegatingHandler(inner)
{
    private readonly string _origin = endpoint.BaseUri.GetLeftPart(UriPartial.Authority);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri;
        if (!usable() || uri is null || !uri.IsAbsoluteUri ||
            !string.Equals(uri.GetLeftPart(UriPartial.Authority), _origin, StringComparison.OrdinalIgnoreCase) ||
            !(uri.AbsolutePath == "/v1/me" || uri.AbsolutePath.StartsWith("/v1/auth/", StringComparison.Ordinal)))
            throw new BackendException("connection_unavailable");
        return base.SendAsync(request, cancellationToken);
    }
}
