/*
 * Opens an account connection to a public HTTPS backend only after probing it. ConnectAsync sends
 * an unauthenticated GET to /v1/me and requires a 401 reply whose small JSON body has error.code
 * "unauthorized". Only then does it create the AccountClient, with a token store chosen by the
 * credential profile, and try to restore a session. Any failure disposes the connection and turns
 * JSON, transport and timeout errors into BackendException codes. DisposeAsync waits for a pending
 * refresh, then marks the connection unusable and disposes the HTTP client.
 */
using System.Net;
using System.Text.Json;
using ElroNix.Core.Accounts;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Connectivity;

/// <summary>
/// Startup-validated public HTTPS account entry.
/// </summary>
public sealed class PublicBackendConnection : IAsyncDisposable
{
    public const string DefaultAddress = "https://api.backend.example";
    private readonly HttpClient _http;
    private bool _disposed;

    public BackendEndpoint Endpoint { get; }
    public AccountClient? Account { get; private set; }
    public bool IsUsable => !_disposed;

    private PublicBackendConnection(BackendEndpoint endpoint, HttpMessageHandler? transport)
    {
        if (!endpoint.IsPublic) throw new ArgumentException("Public connection requires HTTPS.", nameof(endpoint));
        Endpoint = endpoint;
        // The handler gets a callback reporting IsUsable, so it can see when the connection has
        // been disposed.
        _http = new HttpClient(new AccountOnlyHttpHandler(endpoint, transport ?? BackendTransport.CreateHandler(), () => IsUsable))
        { Timeout = TimeSpan.FromSeconds(12) };
    }

    public static async Task<PublicBackendConnection> ConnectAsync(
        BackendEndpoint endpoint,
        Func<string, ITokenStore> storeForOrigin,
        CancellationToken cancellation = default,
        HttpMessageHandler? transport = null)
    {
        var connection = new PublicBackendConnection(endpoint, transport);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The linked source ends the probe after 12 seconds even if the caller's token never
            // fires.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            using var response = await connection._http.GetAsync(endpoint.Resolve("/v1/me"), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.StatusCode is not HttpStatusCode.Unauthorized)throw new BackendException("connection_unavailable");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            // The buffer is one byte larger than the limit, so reading 4,097 bytes proves the body
            // is over 4,096.
            var buffer = new byte[4097]; int total = 0;
            while (total < buffer.Length) { int n = await input.ReadAsync(buffer.AsMemory(total), timeout.Token); if (n == 0) break; total += n; }
            if (total > 4096) throw new BackendException("message_too_large");
            using var json = JsonDocument.Parse(buffer.AsMemory(0, total));
            if (json.RootElement.ValueKind != JsonValueKind.Object ||
                !json.RootElement.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object ||
                !error.TryGetProperty("code", out var code) || code.ValueKind != JsonValueKind.String ||
                code.GetString() != "unauthorized") throw new BackendException("protocol_error");

            cancellation.ThrowIfCancellationRequested();
            // The caller's token is checked just before this step, so a canceled connect never
            // creates an account client.
            connection.Account = new AccountClient(endpoint, connection._http, storeForOrigin(endpoint.PublicCredentialProfile));
            try { await connection.Account.RestoreAsync(cancellation); }
            catch (BackendException ex) when (ex.Code == "unauthorized" && !connection.Account.Snapshot.HasSession) { }
            cancellation.ThrowIfCancellationRequested();
            return connection;
        }
        catch (Exception ex)
        {
            await connection.DisposeAsync();
            if (ex is JsonException) throw new BackendException("protocol_error");
            // A cancellation the caller did not ask for comes from the 12-second timeout and is
            // reported as connection_unavailable. A cancellation by the caller is rethrown as is.
            if (ex is HttpRequestException || (ex is OperationCanceledException && !cancellation.IsCancellationRequested)) throw new BackendException("connection_unavailable");
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns at once.
        if (_disposed) return;
        try
        {
            if (Account is not null) await Account.CompletePendingRefreshAsync();
        }
        catch (Exception)
        {
            // Dispose must still release the HTTP client.
        }
        finally
        {
            // This is set in finally, so a failed refresh wait still leaves the connection
            // disposed.
            _disposed = true;
            _http.Dispose();
        }
    }
}
