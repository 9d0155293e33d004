/*
 * One caption-stream session over a WebSocket to a backend. The protocol (JSON texts with snake_case
 * names, audio as binary messages), spoken by the service and by the local mock (stubs/livesubd):
 *
 *   GET ws(s)://<origin>/v1/stream  with  Authorization: Bearer <access token>  (401 if refused)
 *   client {"type":"start","source_language":"auto","target_language":"zh","model":"standard"}
 *   server {"type":"ready","session_id":"…","remaining_ms":N}
 *   client binary PCM16 / 16 kHz / mono, whole milliseconds, at most 200 ms (6,400 bytes) a message
 *   server {"type":"relay_progress","forwarded_audio_ms":N}
 *   server {"type":"caption","session_id","sentence_id","text","is_final","source_text","speaker_id"}
 *   client {"type":"stop"}
 *   server {"type":"stopped","used_ms":N,"remaining_ms":N}, then closes
 *   server {"type":"error","code":"…"} at any time, then closes
 *
 * States: Created → Connecting → Streaming → Stopping → Paused. Paused is a session that ended with a
 * confirmed stop: its audio is settled, a resume goes on in a new session, and StopAsync returns the
 * same result again. Any other end (error event, lost connection, timeout, Abort, disposal while
 * open) is Error, and Completion then faults with a BackendException carrying the code.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Translation;

public sealed class TranslationSession : IAsyncDisposable
{
    private readonly BackendEndpoint _endpoint;
    private readonly TranslationSessionOptions _options;
    private readonly HttpMessageHandler? _transport;
    private readonly ClientWebSocket _socket = new();
    private readonly Channel<TranslationEvent> _events = Channel.CreateUnbounded<TranslationEvent>();
    private readonly TaskCompletionSource<ReadyEvent> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<StoppedEvent> _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly object _sync = new();
    private SessionState _state;
    private BackendException? _failure;
    private Task? _receiver;
    private long _sentMs, _forwardedMs;

    public TranslationSession(BackendEndpoint endpoint, TranslationSessionOptions? options = null, HttpMessageHandler? transport = null)
    {
        _endpoint = endpoint; _options = options ?? new TranslationSessionOptions(); _transport = transport;
    }

    public SessionState State { get { lock (_sync) return _state; } }
    public long SentAudioMs => Interlocked.Read(ref _sentMs);
    public long ForwardedAudioMs => Interlocked.Read(ref _forwardedMs);
    public ChannelReader<TranslationEvent> Events => _events.Reader;
    public Task Completion => _completion.Task;

    public async Task<ReadyEvent> ConnectAsync(string accessToken, StartConfiguration configuration, CancellationToken cancellationToken = default)
    {
        configuration.Validate();
        lock (_sync)
        {
            if (_state != SessionState.Created) throw new InvalidOperationException("A session connects only once.");
            _state = SessionState.Connecting;
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_options.ReadyTimeout);
        try
        {
            _socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
            _socket.Options.CollectHttpResponseDetails = true;
            using (var invoker = _transport is null ? null : new HttpMessageInvoker(_transport, false))
                try { await _socket.ConnectAsync(_endpoint.ResolveWebSocket("/v1/stream"), invoker, timeout.Token).ConfigureAwait(false); }
                catch (Exception failure) when (failure is WebSocketException or HttpRequestException or OperationCanceledException)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new BackendException(timeout.IsCancellationRequested ? "connection_timeout"
                        : _socket.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "unauthorized"
                        : "connection_unavailable");
                }
            _receiver = ReceiveAsync();
            await SendTextAsync(JsonSerializer.SerializeToUtf8Bytes(new
            {
                type = "start", source_language = configuration.SourceLanguage,
                target_language = configuration.TargetLanguage, model = configuration.Model
            }), timeout.Token).ConfigureAwait(false);
            var ready = await _ready.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            lock (_sync) if (_state == SessionState.Connecting) _state = SessionState.Streaming;
            EnsureStreaming();
            return ready;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw Fail(new("connection_timeout")); }
        catch (WebSocketException) { throw Fail(new("connection_closed")); }
        catch (BackendException failure) { throw Fail(failure); }
        catch (Exception) { Fail(new("connection_closed")); throw; }
    }

    /// <summary>Sends one PCM16/16 kHz/mono frame: whole milliseconds, at most 200 ms (6,400 bytes).</summary>
    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken = default)
    {
        if (pcm.Length is 0 or > 6400 || pcm.Length % 32 != 0)
            throw new ArgumentException("Audio frames are whole milliseconds of PCM16/16k/mono, at most 200 ms.", nameof(pcm));
        EnsureStreaming();
        await _send.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureStreaming();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(_options.WriteTimeout);
            try { await _socket.SendAsync(pcm, WebSocketMessageType.Binary, true, timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw Fail(new("audio_write_timeout")); }
            catch (Exception failure) when (failure is WebSocketException or IOException or ObjectDisposedException)
            { throw Fail(new("connection_closed")); }
            Interlocked.Add(ref _sentMs, pcm.Length / 32);
        }
        finally { _send.Release(); }
    }

    /// <summary>Asks the service to settle the session; returns its usage once it confirms (within StopTimeout).</summary>
    public async Task<StoppedEvent> StopAsync(CancellationToken cancellationToken = default)
    {
        bool send;
        lock (_sync)
        {
            send = _state == SessionState.Streaming;
            if (send) _state = SessionState.Stopping;
        }
        if (!send && State is not (SessionState.Stopping or SessionState.Paused)) EnsureStreaming();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_options.StopTimeout);
        try
        {
            if (send)
            {
                await _send.WaitAsync(timeout.Token).ConfigureAwait(false);
                try { await SendTextAsync("{\"type\":\"stop\"}"u8.ToArray(), timeout.Token).ConfigureAwait(false); }
                finally { _send.Release(); }
            }
            return await _stopped.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw Fail(new("connection_timeout")); }
        catch (Exception failure) when (failure is WebSocketException or IOException or ObjectDisposedException)
        { throw Fail(new("connection_closed")); }
    }

    /// <summary>Drops the connection at once; an unsettled session ends in Error ("connection_closed").</summary>
    public void Abort()
    {
        Fail(new("connection_closed"));
        _socket.Abort();
    }

    public async ValueTask DisposeAsync()
    {
        if (State != SessionState.Paused) Abort();
        if (_receiver is not null)
            try { await _receiver.WaitAsync(_options.StopTimeout).ConfigureAwait(false); }
            catch (TimeoutException) { _socket.Abort(); await _receiver.ConfigureAwait(false); }
        _socket.Dispose();
    }

    private async Task SendTextAsync(byte[] json, CancellationToken cancellationToken) =>
        await _socket.SendAsync(json, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);

    private async Task ReceiveAsync()
    {
        var buffer = new byte[_options.MaximumMessageBytes + 1];
        BackendException? failure = null;
        try
        {
            while (true)
            {
                var length = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None).ConfigureAwait(false);
                    length += result.Count;
                    if (length > _options.MaximumMessageBytes) throw new BackendException("message_too_large");
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (State == SessionState.Paused)
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                    break;
                }
                if (result.MessageType != WebSocketMessageType.Text) throw new BackendException("protocol_error");
                Handle(Parse(buffer.AsSpan(0, length)));
            }
        }
        catch (BackendException exception) { failure = exception; }
        catch (Exception) { }
        lock (_sync)
            if (_state == SessionState.Paused)
            {
                _events.Writer.TryComplete();
                _completion.TrySetResult();
                return;
            }
        Fail(failure ?? new("connection_closed"));
    }

    private void Handle(TranslationEvent item)
    {
        switch (item)
        {
            case ReadyEvent ready:
                if (State != SessionState.Connecting || _ready.Task.IsCompleted) throw new BackendException("protocol_error");
                _events.Writer.TryWrite(ready);
                _ready.TrySetResult(ready);
                break;
            case StoppedEvent stopped:
                lock (_sync)
                {
                    if (_state is not (SessionState.Streaming or SessionState.Stopping)) throw new BackendException("protocol_error");
                    _state = SessionState.Paused;
                }
                _events.Writer.TryWrite(stopped);
                _stopped.TrySetResult(stopped);
                break;
            case ErrorEvent error:
                _events.Writer.TryWrite(error);
                throw new BackendException(error.Code);
            case RelayProgressEvent progress:
                Interlocked.Exchange(ref _forwardedMs, Math.Max(ForwardedAudioMs, progress.ForwardedAudioMs));
                _events.Writer.TryWrite(progress);
                break;
            default:
                _events.Writer.TryWrite(item);
                break;
        }
    }

    private static TranslationEvent Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            using var document = JsonDocument.Parse(json.ToArray());
            var message = document.RootElement;
            string Text(string name) => message.GetProperty(name).GetString() ?? throw new FormatException(name);
            long Number(string name) => message.GetProperty(name).GetInt64();
            string? Optional(string name) =>
                message.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.GetString() : null;
            return Text("type") switch
            {
                "ready" => new ReadyEvent(Text("session_id"), Number("remaining_ms")),
                "caption" => new CaptionEvent(Text("session_id"), Text("sentence_id"), Text("text"),
                    message.GetProperty("is_final").GetBoolean(), Optional("source_text"),
                    message.TryGetProperty("speaker_id", out var speaker) && speaker.ValueKind != JsonValueKind.Null
                        ? speaker.GetInt32() : null),
                "relay_progress" => new RelayProgressEvent(Number("forwarded_audio_ms")),
                "stopped" => new StoppedEvent(Number("used_ms"), Number("remaining_ms")),
                "error" => new ErrorEvent(Text("code")),
                _ => throw new FormatException("type")
            };
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException
                                              or FormatException or ArgumentException)
        {
            throw new BackendException("protocol_error");
        }
    }

    private void EnsureStreaming()
    {
        lock (_sync)
        {
            if (_state == SessionState.Streaming) return;
            if (_failure is not null) throw new BackendException(_failure.Code);
        }
        throw new InvalidOperationException("The session is not streaming.");
    }

    /// <summary>Ends an unsettled session in Error with <paramref name="failure"/>; returns the failure it ended with.</summary>
    private BackendException Fail(BackendException failure)
    {
        lock (_sync)
        {
            if (_failure is not null) return _failure;
            if (_state == SessionState.Paused) return failure;
            _state = SessionState.Error;
            _failure = failure;
        }
        _socket.Abort();
        _ready.TrySetException(failure);
        _stopped.TrySetException(failure);
        _completion.TrySetException(failure);
        // Nobody may wait for these; reading Exception marks the failure observed.
        _ = _ready.Task.Exception; _ = _stopped.Task.Exception; _ = _completion.Task.Exception;
        _events.Writer.TryComplete();
        return failure;
    }
}
