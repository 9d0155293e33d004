/*
 * Nested helpers let the window's sign-in flow run against in-process HTTP handlers instead of a
 * network. CustomerFixtureHandler answers the account API paths and shares one mutable
 * CustomerAccountFixture with its caller, who flips the flags and reads the counters.
 * PrivateFixtureCodeHandler wraps another handler, pins requests to one authority and keeps the
 * last dev_code it sees. PrivateFixtureStore keeps a single refresh token in memory. The two scope
 * classes close a window when disposed.
 */
using ElroNix.Core.Accounts;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;

#pragma warning disable WPF0001
namespace ElroNix.Windows;
public partial class MainWindow : Window
{
    private sealed class CustomerAccountFixture
    {
        /// <summary>
        /// When set, every request throws HttpRequestException, but an unauthenticated probe is
        /// counted first.
        /// </summary>
        internal bool Offline;
        /// <summary>
        /// Counts /v1/me calls sent without an Authorization header, including ones that later fail
        /// or are cancelled.
        /// </summary>
        internal int Probes;
        /// <summary>
        /// Rises only after a request-code reply is produced, so held or cancelled requests are not
        /// counted.
        /// </summary>
        internal int Codes;
        internal int Refreshes;
        /// <summary>
        /// A held request waits until its token is cancelled and then throws instead of replying.
        /// </summary>
        internal bool HoldProbe;
        internal bool HoldCode;
    }

    private sealed class CustomerFixtureHandler(CustomerAccountFixture state) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (request.RequestUri?.Host != "customer.fixture.test") throw new InvalidOperationException("Unexpected fixture origin.");
            var path = request.RequestUri.AbsolutePath;
            // The same path with an Authorization header is not a probe and gets the quota reply
            // further down.
            var probe = path == "/v1/me" && request.Headers.Authorization is null;
            if (probe) state.Probes++;
            if (state.Offline) throw new HttpRequestException("Owned offline fixture.");
            // This check runs after the offline check, so Offline wins over a hold.
            if ((probe && state.HoldProbe) || (path == "/v1/auth/request-code" && state.HoldCode)) await Task.Delay(Timeout.Infinite, token);
            // Every answered request waits 20 ms, and cancelling during that wait throws.
            await Task.Delay(20, token);
            if (probe) return Json(new { error = new { code = "unauthorized" } }, HttpStatusCode.Unauthorized);
            if (path == "/v1/auth/request-code") { state.Codes++; return Json(new { ok = true, expires_in = 300 }); }
            if (path == "/v1/auth/verify-code")
            {
                // The body must be JSON with a "code" property; otherwise Parse or GetProperty
                // throws.
                using var document = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token));
                if (document.RootElement.GetProperty("code").GetString() != "123456") return Json(new { error = new { code = "invalid_code" } }, HttpStatusCode.BadRequest);
            }
            // Reached by verify-code only when the code matched, and by refresh with no check at
            // all.
            if (path is "/v1/auth/verify-code" or "/v1/auth/refresh")
            {
                // Both paths share one reply, so the suffix test decides whether the refresh
                // counter moves.
                if (path.EndsWith("refresh", StringComparison.Ordinal)) state.Refreshes++;
                return Json(new
                {
                    access_token = "synthetic-customer-access",
                    refresh_token = "synthetic-customer-refresh",
                    token_type = "Bearer",
                    expires_in = 900,
                    user = new { id = "customer-ui-fixture", email = "preview@example.test" }
                });
            }
            if (path == "/v1/me") return Json(new { user = new { id = "customer-ui-fixture", email = "preview@example.test" }, quota = new { remaining_ms = 7200000, reserved_ms = 0, available_ms = 7200000, charged_ms = 7200000, used_requests = 0 } });
            if (path == "/v1/auth/logout") return Json(new { ok = true });
            // Any other path fails loudly rather than returning an empty success.
            throw new InvalidOperationException("Unexpected fixture request: " + path);
        }
        private static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
            new(status) { Content = JsonContent.Create(value, options: null) };
    }
    private sealed class OperatorWindowScope(Window window) : IDisposable
    {
        internal Window Window => window;
        /// <summary>
        /// Closes the window whether or not it is still shown.
        /// </summary>
        public void Dispose() => Window.Close();
    }

    private sealed class PrivateFixtureStore : ITokenStore
    {
        /// <summary>
        /// Save overwrites, Clear resets to null, and Load returns whatever is held.
        /// </summary>
        private string? _token;
        public ValueTask<string?> LoadAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(_token);
        public ValueTask SaveAsync(string refreshToken, CancellationToken cancellationToken = default)
        {
            _token = refreshToken;
            return ValueTask.CompletedTask;
        }
        public ValueTask ClearAsync(CancellationToken cancellationToken = default)
        {
            _token = null;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class PrivateFixtureCodeHandler : DelegatingHandler
    {
        internal PrivateFixtureCodeHandler(Uri allowedUri) : base(ElroNix.Core.Protocol.BackendTransport.CreateHandler()) => AllowedUri = allowedUri;
        /// <summary>
        /// Must be set before the first send, since the guard below dereferences it.
        /// </summary>
        internal Uri AllowedUri { get; init; } = null!;
        internal string? FixtureCode { get; private set; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only scheme, host and port are compared, so any path on that origin passes.
            if (request.RequestUri?.GetLeftPart(UriPartial.Authority) != AllowedUri.GetLeftPart(UriPartial.Authority))
                throw new InvalidOperationException("Fixture transport must be this process's owned mock.");
            // Needs InnerHandler to be set, or DelegatingHandler throws here.
            var response = await base.SendAsync(request, cancellationToken);
            if (request.RequestUri!.AbsolutePath == "/v1/auth/request-code")
            {
                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                // Holds the latest request-code reply and stays null until one arrives; that reply
                // must contain dev_code or GetProperty throws.
                FixtureCode = body.RootElement.GetProperty("dev_code").GetString();
            }
            return response;
        }
    }
    private sealed class WindowPreviewScope(Window window) : IDisposable
    {
        internal Window Window => window;
        /// <summary>
        /// Closes only a window that is visible, unlike OperatorWindowScope.
        /// </summary>
        public void Dispose() { if (Window.IsVisible) Window.Close(); }
    }
}
