using ElroNix.Core.Protocol;

namespace ElroNix.Core.Development;

/// <summary>SKELETON: the local mock service process (mock-backend/livesubd.exe).</summary>
public sealed class LocalMockBackend : IAsyncDisposable
{
    private LocalMockBackend(BackendEndpoint endpoint, int processId) { Endpoint = endpoint; ProcessId = processId; }
    public BackendEndpoint Endpoint { get; }
    public int ProcessId { get; }
    public static Task<LocalMockBackend> StartAsync(string path, CancellationToken cancellation = default) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
