/*
 * Feeds 200 ms PCM frames from a capture source into translation sessions, which it opens, pauses,
 * recovers and closes as needed. Callers push frames through Offer or OfferCaptured into a small
 * channel. RunAsync loops over StepAsync, which reads the shared state to decide whether to open a
 * session, forward queued frames, pause on quiet or just wait. ReadEventsAsync passes each
 * session's events to the onEvent callback, tagged with a generation number. Counters and clocks
 * are shared under _sync, and Snapshot derives the reported health from them.
 */
using System.Threading.Channels;
using ElroNix.Core.Audio;
using ElroNix.Core.Protocol;

namespace ElroNix.Core.Translation;

public sealed class LiveTranslationController
{
    private readonly Channel<Frame> _frames;
    private readonly BackendEndpoint _endpoint;
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly Func<LiveStreamEvent, Task> _event;
    private readonly Action<LiveStreamSnapshot>? _progress;
    private readonly LiveStreamOptions _options;
    private readonly TimeProvider _time;
    private readonly PcmActivityDetector _activity = new();
    private readonly Func<bool> _connectionUsable;
    private readonly object _sync = new();
    /// <summary>
    /// Timestamps of recent recoveries, pruned against RecoveryWindow in RecoverAsync to cap how
    /// many happen inside that window.
    /// </summary>
    private readonly Queue<long> _retries = new();
    private TranslationSession? _session;
    private Task? _reader;
    /// <summary>
    /// Set to 1 while frames are accepted and to 0 once RunAsync ends, after which OfferCaptured
    /// returns false.
    /// </summary>
    private int _accepting = 1;
    private LiveStreamState _state;
    /// <summary>
    /// _relayAt and _captionAt are the progress clocks that the delay checks measure against,
    /// falling back to _firstSentAt when no progress has arrived yet.
    /// </summary>
    private long? _captureAt, _soundAt, _relayAt, _captionAt, _firstSentAt;
    /// <summary>
    /// _notBefore is when the current session became ready; _sent, _forwarded and _used hold totals
    /// of closed sessions in ms, and _dropped counts dropped audio in ms.
    /// </summary>
    private long _notBefore, _retryAt, _quietBoundary, _sent, _forwarded, _dropped, _used;
    private int _generation, _connections, _recoveries, _captions, _started;
    private double _rms;
    /// <summary>
    /// Highest ForwardedAudioMs seen in the current session's events, reset to 0 on close.
    /// </summary>
    private long _readerForwarded;

    private sealed record Frame(byte[] Pcm, long At);

    public LiveTranslationController(BackendEndpoint endpoint,
        Func<CancellationToken, Task<string>> accessToken,
        Func<LiveStreamEvent, Task> onEvent, Action<LiveStreamSnapshot>? progress = null,
        LiveStreamOptions? options = null, TimeProvider? time = null,
        Func<bool>? connectionUsable = null)
    {
        _endpoint = endpoint; _accessToken = accessToken; _event = onEvent; _progress = progress;
        _options = options ?? new LiveStreamOptions(); _options.Validate();
        _time = time ?? TimeProvider.System; _connectionUsable = connectionUsable ?? (() => true);
        // Holds at most four frames; when full, the oldest is evicted and its length divided by 32
        // bytes per ms is added to _dropped, so one 6400-byte frame counts as 200 ms.
        _frames = Channel.CreateBounded<Frame>(new BoundedChannelOptions(4)
        { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.DropOldest },
            dropped => Interlocked.Add(ref _dropped, dropped.Pcm.Length / 32));
    }

    /// <summary>
    /// Health takes the first rule that matches: lifecycle states come first, then no recent sound,
    /// then a relay or caption clock older than its warning threshold, then whether any caption has
    /// arrived. Audio totals add the live session's counts to those of closed sessions.
    /// </summary>
    public LiveStreamSnapshot Snapshot { get { lock (_sync)
    {
        var now = _time.GetTimestamp(); bool sound = RecentSound(now);
        double? relay = Age(_relayAt ?? _firstSentAt, now), caption = Age(_captionAt ?? _firstSentAt, now);
        var health = _state == LiveStreamState.Stopped ? StreamHealth.Stopped
            : _state == LiveStreamState.Failed ? StreamHealth.Failed
            : _state == LiveStreamState.Recovering ? StreamHealth.Recovering
            : _state == LiveStreamState.Connecting ? StreamHealth.Connecting
            : !sound ? StreamHealth.WaitingSound
            : _session is null ? StreamHealth.Connecting
            : _session.SentAudioMs > _session.ForwardedAudioMs &&
                relay >= _options.RelayWarningAfter.TotalSeconds ? StreamHealth.RelayDelayed
            : _session.SentAudioMs > 0 && caption >= _options.CaptionWarningAfter.TotalSeconds ? StreamHealth.CaptionDelayed
            : _captionAt is null ? StreamHealth.WaitingCaption : StreamHealth.Receiving;
        return new(_state, health, _generation, _connections, _recoveries,
            _sent + (_session?.SentAudioMs ?? 0), _forwarded + (_session?.ForwardedAudioMs ?? 0),
            Interlocked.Read(ref _dropped), _used, _captions, _rms,
            Age(_captureAt, now), relay, caption);
    }}}

    public bool Offer(ReadOnlyMemory<byte> pcm) => OfferCaptured(pcm, _time.GetTimestamp());
    public bool OfferCaptured(ReadOnlyMemory<byte> pcm, long capturedAt)
    {
        // 6400 bytes is 200 ms of 16 kHz mono audio at 2 bytes per sample, which gives the 32
        // bytes per ms used in the drop counts.
        if (pcm.Length != 6400)
            throw new ArgumentException("Live frames must be 200 ms PCM16/16k/mono.");
        if (Volatile.Read(ref _accepting) == 0) return false;
        var now = _time.GetTimestamp();
        if (capturedAt > now) throw new ArgumentOutOfRangeException(nameof(capturedAt));
        // A frame older than MaximumFrameAge is counted as 200 ms dropped and never queued.
        if (_time.GetElapsedTime(capturedAt, now) > _options.MaximumFrameAge)
        { Interlocked.Add(ref _dropped, 200); return false; }
        var rms = AudioActivity.Rms(pcm.Span);
        lock (_sync)
        {
            _captureAt = capturedAt; _rms = rms;
            // Sound is dated to the frame's end, capturedAt plus 0.2 s, capped at now; a frame
            // captured 50 ms ago is therefore dated now rather than 150 ms in the future.
            if (_activity.ObserveFrame(pcm.Span, _session?.State == SessionState.Streaming))
                _soundAt = Math.Min(now, capturedAt + (long)(0.2 * _time.TimestampFrequency));
        }
        // The bytes are copied so the queued frame does not depend on the caller's buffer.
        return _frames.Writer.TryWrite(new Frame(pcm.ToArray(), capturedAt));
    }

    /// <summary>
    /// This reaches a session that is still connecting too, because _session is set before
    /// ConnectAsync.
    /// </summary>
    public void Abort() { lock (_sync) _session?.Abort(); }

    /// <summary>
    /// Runs the stream until cancelled. It takes the offered frames; listens until there is sound, then opens a
    /// session (at once without PauseOnSilence) and sends the frames captured after it is ready; closes it gracefully after
    /// SilenceAfter of quiet (Paused, still listening) and opens a new one when sound returns; recovers from the
    /// failures <see cref="Recoverable"/> names, at most MaximumRecoveries times within RecoveryWindow, after
    /// RetryDelay (Recovering). Cancellation stops the session gracefully (Stopped); any other failure ends the
    /// run in Failed and is thrown ("recovery_exhausted" once recoveries are used up).
    /// </summary>
    public async Task RunAsync(CancellationToken cancellation)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("A live stream runs once.");
        SetState(LiveStreamState.Listening);
        try
        {
            var reported = _time.GetTimestamp();
            while (true)
            {
                // A recoverable BackendException closes the session and schedules a retry; any
                // other exception leaves the loop.
                try { await StepAsync(cancellation).ConfigureAwait(false); }
                catch (BackendException failure) when (Recoverable(failure.Code))
                { await RecoverAsync(cancellation).ConfigureAwait(false); }
                // Between state changes, progress is reported at most about once per TickInterval.
                if (_time.GetElapsedTime(reported) >= _options.TickInterval)
                {
                    reported = _time.GetTimestamp();
                    _progress?.Invoke(Snapshot);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Accepting stops first, then the queue is emptied, so the graceful stop sends no
            // further audio.
            Volatile.Write(ref _accepting, 0);
            DiscardQueued();
            try { await CloseSessionAsync(graceful: true).ConfigureAwait(false); }
            catch { SetState(LiveStreamState.Failed); throw; }
            SetState(LiveStreamState.Stopped);
        }
        catch
        {
            Volatile.Write(ref _accepting, 0);
            try { await CloseSessionAsync(graceful: false).ConfigureAwait(false); } catch { } // the run's failure is what counts
            DiscardQueued();
            SetState(LiveStreamState.Failed);
            throw;
        }
    }

    private async Task StepAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        TranslationSession? session; LiveStreamState state; bool sound;
        var now = _time.GetTimestamp();
        lock (_sync) { session = _session; state = _state; sound = RecentSound(now); }
        // While Recovering, queued audio is discarded until _retryAt, so the reconnect does not
        // send stale frames.
        if (state == LiveStreamState.Recovering)
        {
            DiscardQueued();
            if (now < _retryAt) { await WaitAsync(null, cancellation).ConfigureAwait(false); return; }
        }
        if (session is null)
        {
            // A session opens when retrying, when sound was heard in the last 600 ms, or always
            // when PauseOnSilence is off.
            if (state == LiveStreamState.Recovering || sound || !_options.PauseOnSilence)
            {
                await OpenSessionAsync(cancellation).ConfigureAwait(false);
                // The silence timer starts when the session became ready, so a new session gets a
                // full SilenceAfter before it can pause.
                lock (_sync) _quietBoundary = _notBefore;
                return;
            }
            while (_frames.Reader.TryRead(out _)) { } // listening: quiet audio is not sent
            await WaitAsync(null, cancellation).ConfigureAwait(false);
            return;
        }
        EnsureConnectionUsable();
        // A finished session is rethrown as its own BackendException or else as connection_closed,
        // which RunAsync treats as recoverable.
        if (session.Completion.IsCompleted)
            throw session.Completion.Exception?.InnerException as BackendException ?? new BackendException("connection_closed");
        while (_frames.Reader.TryRead(out var frame))
        {
            // Frames captured before the session became ready are counted as dropped.
            if (frame.At < _notBefore) { Interlocked.Add(ref _dropped, frame.Pcm.Length / 32); continue; }
            // With everything sent already forwarded the relay was idle, not late (a device that plays nothing
            // delivers no frames): its progress clock starts again with this frame.
            lock (_sync) if (session.SentAudioMs == session.ForwardedAudioMs) _relayAt = _time.GetTimestamp();
            // Not cancelled mid-write: a cancelled WebSocket write would drop the connection before the graceful stop.
            await session.SendAudioAsync(frame.Pcm, CancellationToken.None).ConfigureAwait(false);
            lock (_sync) _firstSentAt ??= _time.GetTimestamp();
        }
        now = _time.GetTimestamp();
        bool stalled, quiet;
        lock (_sync)
        {
            // Newer sound moves the quiet boundary forward, and it never moves back.
            if (_soundAt > _quietBoundary) _quietBoundary = _soundAt.Value;
            // The relay counts as stalled when sent audio exceeds forwarded audio and the last
            // forward progress, or else the first send, is at least RelayFailureAfter old.
            stalled = session.SentAudioMs > session.ForwardedAudioMs &&
                Age(_relayAt ?? _firstSentAt, now) >= _options.RelayFailureAfter.TotalSeconds;
            quiet = _options.PauseOnSilence && _time.GetElapsedTime(_quietBoundary, now) >= _options.SilenceAfter;
        }
        if (stalled) throw new BackendException("relay_stalled");
        if (quiet)
        {
            await CloseSessionAsync(graceful: true).ConfigureAwait(false);
            SetState(LiveStreamState.Paused);
            return;
        }
        await WaitAsync(session, cancellation).ConfigureAwait(false);
    }

    /// <summary>Waits for a frame, the end of the session or one tick.</summary>
    private async Task WaitAsync(TranslationSession? session, CancellationToken cancellation)
    {
        // The linked source cancels whichever waits did not finish; without a session, the tick is
        // passed twice to WhenAny.
        using var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var tick = Task.Delay(_options.TickInterval, _time, wake.Token);
        var frame = _frames.Reader.WaitToReadAsync(wake.Token).AsTask();
        await Task.WhenAny(tick, frame, session?.Completion ?? tick).ConfigureAwait(false);
        wake.Cancel();
        cancellation.ThrowIfCancellationRequested();
    }

    private async Task RecoverAsync(CancellationToken cancellation)
    {
        await CloseSessionAsync(graceful: false).ConfigureAwait(false);
        DiscardQueued();
        cancellation.ThrowIfCancellationRequested();
        var now = _time.GetTimestamp();
        lock (_sync)
        {
            while (_retries.TryPeek(out var at) && _time.GetElapsedTime(at, now) >= _options.RecoveryWindow) _retries.Dequeue();
            if (_retries.Count >= _options.MaximumRecoveries) throw new BackendException("recovery_exhausted");
            _retries.Enqueue(now);
            _recoveries++;
            // RetryDelay is converted to timestamp ticks through TimestampFrequency.
            _retryAt = now + (long)(_options.RetryDelay.TotalSeconds * _time.TimestampFrequency);
        }
        SetState(LiveStreamState.Recovering);
    }

    private async Task OpenSessionAsync(CancellationToken cancellationToken)
    {
        SetState(LiveStreamState.Connecting);
        var token = await _accessToken(cancellationToken).ConfigureAwait(false);
        EnsureConnectionUsable();
        TranslationSession session = new(_endpoint, _options.Session);
        // The session is published before connecting so Abort and Snapshot can see it, and the new
        // generation tags all of its events.
        lock (_sync) { _session = session; _generation++; }
        var ready = await session.ConnectAsync(
                token, _options.Configuration, cancellationToken)
            .ConfigureAwait(false);
        lock (_sync)
        {
            // The ready time bounds which frames are sent and restarts the relay and caption
            // clocks, so delays from earlier sessions do not carry over.
            _notBefore = _time.GetTimestamp();
            _relayAt = _captionAt = _firstSentAt = null;
            _connections++;
            _state = LiveStreamState.Streaming;
        }
        await _event(new(_generation, ready)).ConfigureAwait(false);
        // Not awaited here; CloseSessionAsync awaits it after disposing the session.
        _reader = ReadEventsAsync(session, _generation);
        _progress?.Invoke(Snapshot);
    }

    private async Task ReadEventsAsync(TranslationSession session, int generation)
    {
        await foreach (var ev in session.Events.ReadAllAsync().ConfigureAwait(false))
        {
            if (ev is ReadyEvent) continue;
            lock (_sync)
            {
                // An event from a session that has been replaced or closed ends this reader.
                if (!ReferenceEquals(_session, session)) return;
                // Only a growing forwarded count moves the relay clock, so repeated progress
                // events cannot hide a stall.
                if (ev is RelayProgressEvent progress && progress.ForwardedAudioMs > 0 &&
                    progress.ForwardedAudioMs > _readerForwarded)
                { _relayAt = _time.GetTimestamp(); _readerForwarded = progress.ForwardedAudioMs; }
                if (ev is CaptionEvent) { _captionAt = _time.GetTimestamp(); _captions++; }
            }
            await _event(new(generation, ev)).ConfigureAwait(false);
        }
    }

    private async Task CloseSessionAsync(bool graceful)
    {
        var session = _session;
        if (session is null) return;
        Exception? failure = null;
        try
        {
            // Only a streaming session is stopped gracefully, and its used ms are added to _used.
            if (graceful && session.State == SessionState.Streaming)
            {
                var stopped = await session.StopAsync().ConfigureAwait(false);
                lock (_sync) _used += stopped.UsedMs;
            }
        }
        catch (Exception exception) { failure = exception; }
        try
        {
            // Disposal and the reader wait run even if the stop failed, and the reader's
            // BackendException is swallowed.
            await session.DisposeAsync().ConfigureAwait(false);
            if (_reader is not null) try { await _reader.ConfigureAwait(false); } catch (BackendException) { }
        }
        finally
        {
                lock (_sync)
                {
                // The session's totals go into the cumulative counters, and the slot is cleared
                // even if disposal threw.
                _sent += session.SentAudioMs; _forwarded += session.ForwardedAudioMs;
                _session = null; _reader = null; _readerForwarded = 0;
                }
        }
        // The stop failure is rethrown with its original stack only after cleanup.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void DiscardQueued()
    {
        while (_frames.Reader.TryRead(out var frame))
            Interlocked.Add(ref _dropped, frame.Pcm.Length / 32);
    }

    /// <summary>
    /// Sound counts as recent for 600 ms after its dated end.
    /// </summary>
    private bool RecentSound(long now) =>
        _soundAt is { } at && _time.GetElapsedTime(at, now) < TimeSpan.FromMilliseconds(600);

    private void EnsureConnectionUsable()
    {
        if (!_connectionUsable())
            throw new BackendException("private_connection_lost");
    }

    /// <summary>
    /// Seconds since at, clamped to zero, or null when at is unset.
    /// </summary>
    private double? Age(long? at, long now) =>
        at is { } value ? Math.Max(0, _time.GetElapsedTime(value, now).TotalSeconds) : null;

    private void SetState(LiveStreamState state)
    {
        lock (_sync) _state = state;
        // The callback gets a fresh snapshot after every state change.
        _progress?.Invoke(Snapshot);
    }

    /// <summary>
    /// Any other code, such as private_connection_lost or recovery_exhausted, ends the run in
    /// Failed.
    /// </summary>
    public static bool Recoverable(string code) => code is "connection_closed" or "connection_unavailable"
        or "connection_timeout" or "service_unavailable" or "audio_write_timeout" or "relay_stalled";
}
