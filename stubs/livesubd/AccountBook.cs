// Part of the stand-in for the local mock service (see Program.cs): the accounts it knows.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveSubd;

/// <summary>One e-mail account of the mock service with its audio quota in milliseconds.</summary>
public sealed class MockAccount(string id, string email, long quotaMs)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public long QuotaMs { get; } = quotaMs;
    public long UsedMs;
    public long RemainingMs => Math.Max(0, QuotaMs - Interlocked.Read(ref UsedMs));
    public long Requests;
}

/// <summary>
/// Accounts, pending e-mail codes and issued tokens. Access tokens are what the caption stream
/// checks; audio a stream used is charged here. With a state file, the accounts and their refresh
/// tokens outlive a restart of the service, as a login saved by the program does.
/// </summary>
public sealed class AccountBook(long quotaMs, string? stateFile = null)
{
    private sealed record SavedAccount(string Id, string Email, long UsedMs, long Requests, string[] RefreshTokens);

    private readonly ConcurrentDictionary<string, MockAccount> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string Code, DateTimeOffset Expires)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (MockAccount Account, DateTimeOffset Expires)> _access = new();
    private readonly ConcurrentDictionary<string, MockAccount> _refresh = new();

    public TimeSpan AccessLifetime { get; } = TimeSpan.FromMinutes(15);

    public MockAccount AccountFor(string email) =>
        _byEmail.GetOrAdd(email, e => new MockAccount("u-" + Token(6), e, quotaMs));

    /// <summary>Reads the state file, if there is one.</summary>
    public void Load()
    {
        if (stateFile is null || !File.Exists(stateFile)) return;
        foreach (var saved in JsonSerializer.Deserialize<SavedAccount[]>(File.ReadAllText(stateFile)) ?? [])
        {
            var account = _byEmail[saved.Email] = new MockAccount(saved.Id, saved.Email, quotaMs) { UsedMs = saved.UsedMs, Requests = saved.Requests };
            foreach (var refresh in saved.RefreshTokens) _refresh[refresh] = account;
        }
    }

    private void Save()
    {
        if (stateFile is null) return;
        lock (_byEmail)
        {
            var state = _byEmail.Values.Select(a => new SavedAccount(a.Id, a.Email, Interlocked.Read(ref a.UsedMs), Interlocked.Read(ref a.Requests),
                _refresh.Where(p => p.Value == a).Select(p => p.Key).ToArray())).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(stateFile))!);
            File.WriteAllText(stateFile + ".tmp", JsonSerializer.Serialize(state));
            File.Move(stateFile + ".tmp", stateFile, true);
        }
    }

    /// <summary>Issues a six-digit code for the address; the mock hands it back as dev_code.</summary>
    public string IssueCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codes[email] = (code, DateTimeOffset.UtcNow.AddMinutes(5));
        return code;
    }

    /// <summary>Consumes a matching, unexpired code.</summary>
    public bool TakeCode(string email, string code) =>
        _codes.TryGetValue(email, out var pending) && pending.Expires > DateTimeOffset.UtcNow &&
        CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(pending.Code), System.Text.Encoding.UTF8.GetBytes(code)) &&
        _codes.TryRemove(email, out _);

    public (string Access, string Refresh) IssueTokens(MockAccount account)
    {
        var access = "acc-" + Token(24);
        var refresh = "ref-" + Token(24);
        _access[access] = (account, DateTimeOffset.UtcNow + AccessLifetime);
        _refresh[refresh] = account;
        Save();
        return (access, refresh);
    }

    /// <summary>Rotates a refresh token: the old one stops working.</summary>
    public MockAccount? TakeRefresh(string refresh)
    {
        if (!_refresh.TryRemove(refresh, out var account)) return null;
        Save();
        return account;
    }

    /// <summary>The account of a live access token from an "Authorization: Bearer …" value.</summary>
    public MockAccount? Authorize(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return _access.TryGetValue(authorization[7..].Trim(), out var entry) && entry.Expires > DateTimeOffset.UtcNow
            ? entry.Account : null;
    }

    /// <summary>Revokes one access token and every refresh token of its account.</summary>
    public void Revoke(string authorization)
    {
        if (!_access.TryRemove(authorization[7..].Trim(), out var entry)) return;
        foreach (var pair in _refresh.Where(p => p.Value == entry.Account).ToArray()) _refresh.TryRemove(pair.Key, out _);
        Save();
    }

    /// <summary>Charges audio used by a stream; returns the ms actually charged (never past the quota).</summary>
    public long Charge(MockAccount account, long ms)
    {
        long charged;
        lock (account)
        {
            charged = Math.Min(ms, account.RemainingMs);
            account.UsedMs += charged;
            account.Requests++;
        }
        Save();
        return charged;
    }

    private static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
