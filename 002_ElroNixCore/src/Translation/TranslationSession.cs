using System.Threading.Channels;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Translation;

/// <summary>SKELETON: one WebSocket translation session.</summary>
public sealed class TranslationSession : IAsyncDisposable
{
    public TranslationSession(BackendEndpoint endpoint, TranslationSessionOptions? options = null, HttpMessageHandler? transport = null) { }
    public SessionState State { get; private set; }
    public long SentAudioMs { get; private set; }
    public long ForwardedAudioMs { get; private set; }
    public ChannelReader<TranslationEvent> Events => throw new NotImplementedException();
    public Task Completion => throw new NotImplementedException();
    public Task<ReadyEvent> ConnectAsync(string accessToken, StartConfiguration configuration, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<StoppedEvent> StopAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void Abort() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
