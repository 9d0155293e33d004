/* Shared test fixture: the stand-in mock service (stubs/livesubd, built with the tests) started
 * through LocalMockBackend as the program starts it, and an e-mail-code sign-in against it. Use as
 * IClassFixture<MockService> or as a collection fixture. */
using System.Reflection;
using ElroNix.Core.Accounts;
using ElroNix.Core.Development;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Tests;

public sealed class MockService : IAsyncLifetime
{
    /// <summary>The mock service's build output (livesubd.dll), recorded by the test project.</summary>
    public static string StubPath { get; } = typeof(MockService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "LiveSubd").Value!;

    public LocalMockBackend Backend { get; private set; } = null!;
    public HttpClient Http { get; } = new(BackendTransport.CreateHandler()) { Timeout = TimeSpan.FromSeconds(15) };

    public async Task InitializeAsync() => Backend = await LocalMockBackend.StartAsync(StubPath);

    public async Task DisposeAsync()
    {
        await Backend.DisposeAsync();
        Http.Dispose();
    }

    /// <summary>Requests a code for <paramref name="email"/> and signs in with the code the mock hands back.</summary>
    public async Task<AccountClient> SignInAsync(string email, ITokenStore? store = null)
    {
        var account = new AccountClient(Backend.Endpoint, Http, store ?? new MemoryTokenStore());
        var code = await account.RequestCodeAsync(email);
        await account.VerifyAsync(email, code.DevCode ?? throw new InvalidOperationException("The mock sent no dev_code."));
        return account;
    }
}
