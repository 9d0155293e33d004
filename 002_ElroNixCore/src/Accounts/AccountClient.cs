using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Accounts;

/// <summary>
/// Client of one backend's e-mail-code account API: request a code, verify it, renew or restore the
/// session through the rotating refresh token kept in an <see cref="ITokenStore"/>, read the balance,
/// log out, and hand out access tokens for the caption stream. A refresh is single-flight and runs
/// to its end even when the caller that started it gives up, so a rotated refresh token is never
/// lost halfway; <see cref="CompletePendingRefreshAsync"/> waits for it before the transport goes.
/// </summary>
public sealed class AccountClient(BackendEndpoint endpoint, HttpClient http, ITokenStore store)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly object _sync = new();
    private Session? _session;
    private Task<Session>? _refreshing;
    private int _generation; // Moves on sign-in and sign-out, so late replies of an older session are dropped.
    private AccountSnapshot _snapshot = AccountSnapshot.SignedOut;

    public AccountSnapshot Snapshot => Volatile.Read(ref _snapshot);

    /// <summary>Signs in again with the stored refresh token, if there is one.</summary>
    public async Task RestoreAsync(CancellationToken cancellation = default)
    {
        var refresh = await store.LoadAsync(cancellation);
        if (refresh is null) return;
        await RefreshAsync(refresh, cancellation);
        await UpdateMeAsync(cancellation);
    }

    public async Task<CodeRequestResult> RequestCodeAsync(string email, CancellationToken cancellation = default)
    {
        var reply = await SendAsync<CodeReply>(HttpMethod.Post, "/v1/auth/request-code", new { email = CheckEmail(email) }, null, cancellation);
        return new CodeRequestResult(reply.Ok, reply.DevCode);
    }

    /// <summary>Signs in with the e-mailed code, keeps the refresh token and loads the balance.</summary>
    public async Task VerifyAsync(string email, string code, CancellationToken cancellation = default)
    {
        var reply = await SendAsync<TokenReply>(HttpMethod.Post, "/v1/auth/verify-code", new { email = CheckEmail(email), code = code.Trim() }, null, cancellation);
        await AdoptAsync(reply, null);
        await UpdateMeAsync(cancellation);
    }

    /// <summary>Exchanges the refresh token for new tokens; the rotated refresh token is stored.</summary>
    public async Task RenewAsync(CancellationToken cancellation = default)
    {
        Session? session;
        lock (_sync) session = _session;
        if (session is null) throw new BackendException("unauthorized");
        await RefreshAsync(session.Refresh, cancellation);
    }

    /// <summary>
    /// Reads the account and its quota. Mapping: UsedMs = charged_ms (audio the service charged; the
    /// program compares it with the audio it sent), UsableMs = available_ms (what can be used now,
    /// the remaining quota less what running streams hold; shown in minutes), RemainingMs =
    /// remaining_ms (quota left; its drop is what a run cost).
    /// </summary>
    public async Task<AccountBalance> UpdateMeAsync(CancellationToken cancellation = default)
    {
        int generation;
        lock (_sync) generation = _generation;
        var access = await GetAccessTokenAsync(cancellation);
        var me = await SendAsync<MeReply>(HttpMethod.Get, "/v1/me", null, access, cancellation);
        var balance = new AccountBalance(me.Quota.ChargedMs, me.Quota.AvailableMs, me.Quota.RemainingMs);
        lock (_sync)
            if (_session is not null && _generation == generation)
                Volatile.Write(ref _snapshot, new AccountSnapshot(true, new AccountUser(me.User.Id, me.User.Email), balance));
        return balance;
    }

    /// <summary>
    /// Asks the service to end the session, then forgets it here and clears the stored token even
    /// when the service could not confirm. Returns whether the service confirmed. A cancelled call
    /// keeps the session.
    /// </summary>
    public async Task<bool> LogoutAsync(CancellationToken cancellation = default)
    {
        var confirmed = false;
        try
        {
            var access = await GetAccessTokenAsync(cancellation);
            await SendAsync<JsonElement>(HttpMethod.Post, "/v1/auth/logout", null, access, cancellation);
            confirmed = true;
        }
        catch (BackendException)
        {
            // Not confirmed (offline, or the session had already ended); the local sign-out goes on.
        }
        await CompletePendingRefreshAsync();
        SignOut();
        await store.ClearAsync(CancellationToken.None);
        return confirmed;
    }

    /// <summary>A live access token, refreshed first when it is about to expire.</summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellation = default)
    {
        Session? session;
        lock (_sync) session = _session;
        if (session is null) throw new BackendException("unauthorized");
        if (DateTimeOffset.UtcNow < session.RenewAt) return session.Access;
        return (await RefreshAsync(session.Refresh, cancellation)).Access;
    }

    /// <summary>Waits for a refresh in flight to end (its outcome went to the caller that started it).</summary>
    public async Task CompletePendingRefreshAsync()
    {
        Task? pending;
        lock (_sync) pending = _refreshing;
        if (pending is not null) await pending.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }

    private Task<Session> RefreshAsync(string refresh, CancellationToken cancellation)
    {
        Task<Session> task;
        lock (_sync)
        {
            var generation = _generation;
            // Task.Run: the refresh never completes inside this lock, so it always finds itself to clear.
            task = _refreshing ??= Task.Run(() => RefreshCoreAsync(refresh, generation));
        }
        return task.WaitAsync(cancellation);
    }

    private async Task<Session> RefreshCoreAsync(string refresh, int generation)
    {
        try
        {
            var reply = await SendAsync<TokenReply>(HttpMethod.Post, "/v1/auth/refresh", new { refresh_token = refresh }, null, CancellationToken.None);
            return await AdoptAsync(reply, generation);
        }
        catch (BackendException ex) when (ex.Code == "unauthorized")
        {
            // The refresh token is no longer valid: this session is over here too.
            bool current;
            lock (_sync) current = _generation == generation;
            if (current)
            {
                SignOut();
                await store.ClearAsync(CancellationToken.None);
            }
            throw;
        }
        finally
        {
            lock (_sync) _refreshing = null;
        }
    }

    /// <summary>Takes new tokens: a new session when <paramref name="generation"/> is null, else a refresh of that one.</summary>
    private async Task<Session> AdoptAsync(TokenReply reply, int? generation)
    {
        var lifetime = TimeSpan.FromSeconds(Math.Max(0, reply.ExpiresIn));
        var margin = TimeSpan.FromSeconds(Math.Min(30, lifetime.TotalSeconds / 2));
        var session = new Session(reply.AccessToken, reply.RefreshToken, DateTimeOffset.UtcNow + lifetime - margin);
        lock (_sync)
        {
            if (generation is { } expected && expected != _generation) throw new BackendException("unauthorized");
            if (generation is null) _generation++;
            _session = session;
            var balance = generation is null ? null : _snapshot.Balance;
            Volatile.Write(ref _snapshot, new AccountSnapshot(true, new AccountUser(reply.User.Id, reply.User.Email), balance));
        }
        await store.SaveAsync(session.Refresh, CancellationToken.None);
        return session;
    }

    private void SignOut()
    {
        lock (_sync)
        {
            _generation++;
            _session = null;
            Volatile.Write(ref _snapshot, AccountSnapshot.SignedOut);
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? bearer, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(method, endpoint.Resolve(path));
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try
        {
            using var response = await http.SendAsync(request, cancellation);
            var text = await response.Content.ReadAsStringAsync(cancellation);
            if (!response.IsSuccessStatusCode)
                throw new BackendException(ErrorCode(text) ?? response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "unauthorized",
                    >= HttpStatusCode.InternalServerError => "service_unavailable",
                    _ => "protocol_error"
                });
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new BackendException("protocol_error");
        }
        catch (JsonException) { throw new BackendException("protocol_error"); }
        catch (HttpRequestException) { throw new BackendException("connection_unavailable"); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new BackendException("connection_unavailable"); }
    }

    /// <summary>The code of an <c>{"error":{"code":…}}</c> reply, or null.</summary>
    private static string? ErrorCode(string text)
    {
        try
        {
            using var json = JsonDocument.Parse(text);
            return json.RootElement.ValueKind == JsonValueKind.Object &&
                json.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>A plain local check (one '@', a dotted domain, no spaces) before any request.</summary>
    private static string CheckEmail(string email)
    {
        email = email.Trim();
        var at = email.IndexOf('@');
        var domain = at < 0 ? "" : email[(at + 1)..];
        if (email.Length > 254 || at < 1 || domain.Contains('@') || domain.StartsWith('.') || domain.EndsWith('.') ||
            !domain.Contains('.') || email.Any(char.IsWhiteSpace))
            throw new BackendException("invalid_email");
        return email;
    }

    private sealed record Session(string Access, string Refresh, DateTimeOffset RenewAt);
    private sealed record UserReply(string Id, string Email);
    private sealed record CodeReply(bool Ok, string? DevCode = null);
    private sealed record TokenReply(string AccessToken, string RefreshToken, long ExpiresIn, UserReply User);
    private sealed record QuotaReply(long RemainingMs, long AvailableMs, long ChargedMs);
    private sealed record MeReply(UserReply User, QuotaReply Quota);
}
