using System.Diagnostics;
using System.Net;
using ElroNix.Core.Accounts;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Development;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Tests;

public sealed class AccountTests(MockService mock) : IClassFixture<MockService>
{
    [Fact]
    public async Task SignInRenewAndLogOutAgainstTheMockService()
    {
        var store = new MemoryTokenStore();
        var account = await mock.SignInAsync("renew@example.test", store);
        Assert.True(account.Snapshot.HasSession);
        Assert.Equal("renew@example.test", account.Snapshot.User!.Email);
        Assert.Equal(new AccountBalance(0, 7_200_000, 7_200_000), account.Snapshot.Balance);

        var signedIn = await store.LoadAsync();
        var access = await account.GetAccessTokenAsync();
        await account.RenewAsync();
        Assert.NotEqual(signedIn, await store.LoadAsync());
        Assert.NotEqual(access, await account.GetAccessTokenAsync());

        Assert.True(await account.LogoutAsync());
        Assert.False(account.Snapshot.HasSession);
        Assert.Null(await store.LoadAsync());
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<BackendException>(() => account.GetAccessTokenAsync())).Code);
    }

    [Fact]
    public async Task MalformedEmailAndWrongCodeAreRefused()
    {
        var account = new AccountClient(mock.Backend.Endpoint, mock.Http, new MemoryTokenStore());
        Assert.Equal("invalid_email", (await Assert.ThrowsAsync<BackendException>(() => account.RequestCodeAsync("invalid"))).Code);

        var code = (await account.RequestCodeAsync("wrong-code@example.test")).DevCode!;
        var failure = await Assert.ThrowsAsync<BackendException>(() => account.VerifyAsync("wrong-code@example.test", code == "000000" ? "111111" : "000000"));
        Assert.Equal("invalid_code", failure.Code);
        Assert.Equal(BackendException.Describe("invalid_code"), failure.Message);
        Assert.False(account.Snapshot.HasSession);
        await account.VerifyAsync("wrong-code@example.test", code);
        Assert.True(account.Snapshot.HasSession);
    }

    [Fact]
    public async Task RestoresFromTheStoredRefreshTokenWhichRotates()
    {
        var store = new MemoryTokenStore();
        var first = await mock.SignInAsync("restore@example.test", store);
        var saved = (await store.LoadAsync())!;

        var restored = new AccountClient(mock.Backend.Endpoint, mock.Http, store);
        await restored.RestoreAsync();
        Assert.Equal(first.Snapshot.User, restored.Snapshot.User);
        Assert.NotNull(restored.Snapshot.Balance);

        var stale = new MemoryTokenStore();
        await stale.SaveAsync(saved);
        var refused = new AccountClient(mock.Backend.Endpoint, mock.Http, stale);
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<BackendException>(() => refused.RestoreAsync())).Code);
        Assert.False(refused.Snapshot.HasSession);
        Assert.Null(await stale.LoadAsync());
    }

    [Fact]
    public async Task AccessTokensAreRefreshedWhenExpiredOnceAtATime()
    {
        int refreshes = 0;
        var gate = new TaskCompletionSource();
        gate.SetResult();
        var store = new MemoryTokenStore();
        var account = new AccountClient(Fixture, new HttpClient(new Answer(async request =>
        {
            switch (request.RequestUri!.AbsolutePath)
            {
                case "/v1/auth/verify-code": return Json(HttpStatusCode.OK, Tokens(0, 0));
                case "/v1/auth/refresh":
                    var n = Interlocked.Increment(ref refreshes);
                    await gate.Task;
                    return Json(HttpStatusCode.OK, Tokens(n, 900));
                default:
                    return Json(HttpStatusCode.OK, """{"user":{"id":"u1","email":"a@example.test"},"quota":{"remaining_ms":60000,"reserved_ms":0,"available_ms":60000,"charged_ms":0,"used_requests":0}}""");
            }
        })), store);

        await account.VerifyAsync("a@example.test", "123456"); // access-0 is born expired
        Assert.Equal(1, refreshes);

        gate = new TaskCompletionSource();
        var renewals = new[] { account.RenewAsync(), account.RenewAsync() };
        using var gaveUp = new CancellationTokenSource();
        var abandoned = account.RenewAsync(gaveUp.Token);
        gaveUp.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned);
        var drained = account.CompletePendingRefreshAsync();
        Assert.False(drained.IsCompleted);
        gate.SetResult();
        await Task.WhenAll(renewals);
        await drained;
        Assert.Equal(2, refreshes);
        Assert.Equal("refresh-2", await store.LoadAsync());
    }

    [Fact]
    public async Task AccountOnlyHandlerRefusesOtherPathsOriginsAndAnUnusableConnection()
    {
        var usable = true;
        var sent = 0;
        using var http = new HttpClient(new AccountOnlyHttpHandler(Fixture, new Answer(_ =>
        {
            sent++;
            return Task.FromResult(Json(HttpStatusCode.OK, "{}"));
        }), () => usable));

        await http.GetAsync(Fixture.Resolve("/v1/me"));
        await http.PostAsync(Fixture.Resolve("/v1/auth/refresh"), null);
        foreach (var refused in new[] { Fixture.Resolve("/v1/stream"), new Uri("https://other.fixture.test/v1/me") })
            Assert.Equal("connection_unavailable", (await Assert.ThrowsAsync<BackendException>(() => http.GetAsync(refused))).Code);
        usable = false;
        Assert.Equal("connection_unavailable", (await Assert.ThrowsAsync<BackendException>(() => http.GetAsync(Fixture.Resolve("/v1/me")))).Code);
        Assert.Equal(2, sent);
    }

    [Fact]
    public async Task PublicConnectionAcceptsAnUnauthorizedProbeAndDropsAStaleLogin()
    {
        var store = new MemoryTokenStore();
        await store.SaveAsync("stale");
        string? profile = null;
        await using var connection = await PublicBackendConnection.ConnectAsync(Fixture, origin => { profile = origin; return store; },
            transport: new Answer(_ => Task.FromResult(Json(HttpStatusCode.Unauthorized, """{"error":{"code":"unauthorized"}}"""))));
        Assert.Equal(Fixture.PublicCredentialProfile, profile);
        Assert.False(connection.Account!.Snapshot.HasSession);
        Assert.Null(await store.LoadAsync());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"ok":true}""", "connection_unavailable")]
    [InlineData(HttpStatusCode.Unauthorized, "<html>", "protocol_error")]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":{"code":"forbidden"}}""", "protocol_error")]
    public async Task PublicConnectionRefusesAProbeThatIsNotTheAccountService(HttpStatusCode status, string body, string code)
    {
        var stores = 0;
        var failure = await Assert.ThrowsAsync<BackendException>(() => PublicBackendConnection.ConnectAsync(Fixture,
            _ => { stores++; return new MemoryTokenStore(); }, transport: new Answer(_ => Task.FromResult(Json(status, body)))));
        Assert.Equal(code, failure.Code);
        Assert.Equal(0, stores);
    }

    [Fact]
    public async Task MockServiceKeepsASavedLoginAcrossARestartEndsOnDisposeAndReportsAFailedStart()
    {
        var state = Path.Combine(Path.GetTempPath(), "livesubd-" + Guid.NewGuid().ToString("N"), "state.json");
        var store = new MemoryTokenStore();
        await using var backend = await LocalMockBackend.StartAsync(MockService.StubPath, state); // disposed below; again only if a check fails first
        var account = new AccountClient(backend.Endpoint, mock.Http, store);
        await account.VerifyAsync("kept@example.test", (await account.RequestCodeAsync("kept@example.test")).DevCode!);
        using var process = Process.GetProcessById(backend.ProcessId);
        await backend.DisposeAsync();
        Assert.True(process.HasExited);

        await using (var restarted = await LocalMockBackend.StartAsync(MockService.StubPath, state))
        {
            var restored = new AccountClient(restarted.Endpoint, mock.Http, store);
            await restored.RestoreAsync();
            Assert.Equal("kept@example.test", restored.Snapshot.User!.Email);
        }
        Directory.Delete(Path.GetDirectoryName(state)!, true);

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => LocalMockBackend.StartAsync(typeof(AccountClient).Assembly.Location));
        Assert.Contains("未能启动", failure.Message);
    }

    private static readonly BackendEndpoint Fixture = BackendEndpoint.PublicHttps(new Uri("https://account.fixture.test"));

    private static string Tokens(int n, int expiresIn) =>
        $$$"""{"access_token":"access-{{{n}}}","refresh_token":"refresh-{{{n}}}","token_type":"Bearer","expires_in":{{{expiresIn}}},"user":{"id":"u1","email":"a@example.test"}}""";

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    private sealed class Answer(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
    }
}
