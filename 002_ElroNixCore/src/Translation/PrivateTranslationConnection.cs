/*
 * The private backend reached through the owned SSH tunnel: reads the connection metadata saved in
 * the private account directory, starts the tunnel to the loopback port and restores the account
 * whose refresh token is kept under the tunnel settings' credential profile. Validation profiles
 * are refused before any file, credential or network is touched.
 */
using ElroNix.Core.Accounts;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Translation;

public sealed class PrivateTranslationConnection : IAsyncDisposable
{
    private readonly OwnedSshTunnel _tunnel;
    private readonly HttpClient _http;
    private bool _disposed, _disposing;

    private PrivateTranslationConnection(OwnedSshTunnel tunnel, PrivateTunnelSettings settings, Func<string, ITokenStore> storeForProfile)
    {
        _tunnel = tunnel;
        Endpoint = BackendEndpoint.Loopback(PrivateTunnelSettings.LocalPort);
        CredentialProfile = settings.CredentialProfile;
        _http = new HttpClient(new AccountOnlyHttpHandler(Endpoint, BackendTransport.CreateHandler(), () => IsUsable))
        { Timeout = TimeSpan.FromSeconds(12) };
        Account = new AccountClient(Endpoint, _http, storeForProfile(CredentialProfile));
    }

    public BackendEndpoint Endpoint { get; }
    public AccountClient Account { get; }
    public string CredentialProfile { get; }
    public bool IsUsable => !_disposed && _tunnel.IsUsable;

    public static async Task<PrivateTranslationConnection> ConnectAsync(string accountDirectory, bool validation,
        Func<string, ITokenStore> storeForProfile, CancellationToken cancellation = default)
    {
        if (validation) throw new BackendException("private_validation_blocked");
        var settings = new PrivateConnectionFile(Path.Combine(accountDirectory, "connection.json")).Load()
            ?? throw new BackendException("private_configuration_required");
        var tunnel = await OwnedSshTunnel.StartAsync(settings, cancellation);
        PrivateTranslationConnection? connection = null;
        try
        {
            connection = new PrivateTranslationConnection(tunnel, settings, storeForProfile);
            try { await connection.Account.RestoreAsync(cancellation); }
            catch (BackendException ex) when (ex.Code == "unauthorized" && !connection.Account.Snapshot.HasSession) { }
            cancellation.ThrowIfCancellationRequested();
            return connection;
        }
        catch
        {
            if (connection is not null) await connection.DisposeAsync();
            else await tunnel.DisposeAsync();
            throw;
        }
    }

    /// <summary>An access token, refused once the tunnel is gone (also when it went during the refresh).</summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellation)
    {
        if (!IsUsable) throw new BackendException("private_connection_lost");
        var token = await Account.GetAccessTokenAsync(cancellation);
        return IsUsable ? token : throw new BackendException("private_connection_lost");
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed || _disposing) return;
        _disposing = true;
        try { await Account.CompletePendingRefreshAsync(); }
        catch (Exception)
        {
            // The tunnel and the HTTP client are released regardless.
        }
        finally
        {
            _disposed = true;
            _http.Dispose();
            await _tunnel.DisposeAsync();
        }
    }
}
