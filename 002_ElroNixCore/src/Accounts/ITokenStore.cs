namespace ElroNix.Core.Accounts;

/// <summary>Keeps the refresh token of one account origin between runs.</summary>
public interface ITokenStore
{
    ValueTask<string?> LoadAsync(CancellationToken cancellationToken = default);
    ValueTask SaveAsync(string refreshToken, CancellationToken cancellationToken = default);
    ValueTask ClearAsync(CancellationToken cancellationToken = default);
}
