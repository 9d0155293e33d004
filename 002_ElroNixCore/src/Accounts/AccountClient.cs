using ElroNix.Core.Protocol;

namespace ElroNix.Core.Accounts;

/// <summary>SKELETON: the e-mail-code account API client. Members to be implemented.</summary>
public sealed class AccountClient
{
    public AccountClient(BackendEndpoint endpoint, HttpClient http, ITokenStore store) { }
    public AccountSnapshot Snapshot { get; private set; } = AccountSnapshot.SignedOut;
    public Task RestoreAsync(CancellationToken cancellation = default) => throw new NotImplementedException();
    public Task<CodeRequestResult> RequestCodeAsync(string email, CancellationToken cancellation = default) => throw new NotImplementedException();
    public Task VerifyAsync(string email, string code, CancellationToken cancellation = default) => throw new NotImplementedException();
    public Task RenewAsync(CancellationToken cancellation = default) => throw new NotImplementedException();
    public Task<AccountBalance> UpdateMeAsync(CancellationToken cancellation = default) => throw new NotImplementedException();
    public Task<bool> LogoutAsync(CancellationToken cancellation = default) => throw new NotImplementedException();
    public Task<string> GetAccessTokenAsync(CancellationToken cancellation = default) => throw new NotImplementedException();
    public Task CompletePendingRefreshAsync() => throw new NotImplementedException();
}
