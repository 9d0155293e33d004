namespace ElroNix.Core.Accounts;

/// <summary>A token store that keeps the refresh token in memory only, for fixtures and tests.</summary>
public sealed class MemoryTokenStore : ITokenStore
{
    private volatile string? _token;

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
