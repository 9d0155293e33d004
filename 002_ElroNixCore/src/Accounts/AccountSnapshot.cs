namespace ElroNix.Core.Accounts;

public sealed record AccountUser(string Id, string Email);

/// <summary>Quota in milliseconds of audio: what was used, what can be used now, what is left.</summary>
public sealed record AccountBalance(long UsedMs, long UsableMs, long RemainingMs);

public sealed record CodeRequestResult(bool Sent, string? DevCode);

/// <summary>Immutable view of the signed-in account.</summary>
public sealed record AccountSnapshot(bool HasSession, AccountUser? User, AccountBalance? Balance)
{
    public static AccountSnapshot SignedOut { get; } = new(false, null, null);
}
