// Part of the stand-in for the local mock service (see Program.cs): the caption stream on
// GET /v1/stream (WebSocket; protocol in 002_ElroNixCore/src/Translation/TranslationSession.cs).
// It cannot recognise speech: it cuts the received audio into utterances by level (RMS of each
// frame) and captions each with its length and level — interim while it goes on, final once
// 400 ms of quiet end it (or at stop). Sentence ids start with "mock-". The audio received is
// charged to the account when the stream ends, however it ends.
//
// Test hook: POST /v1/stream/drop with a bearer token drops that account's open streams abruptly
// (no stopped event, no close handshake), as a lost connection would.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;

namespace LiveSubd;

public static class CaptionStream
{
    private static readonly ConcurrentDictionary<HttpContext, MockAccount> Open = new();

    public static void Map(WebApplication app)
    {
        var book = app.Services.GetRequiredService<AccountBook>();

        app.Map("/v1/stream", async (HttpContext context) =>
        {
            if (book.Authorize(context.Request.Headers.Authorization) is not { } account)
            {
                await Results.Json(new { error = new { code = "unauthorized" } }, statusCode: 401).ExecuteAsync(context);
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await Results.Json(new { error = new { code = "protocol_error" } }, statusCode: 400).ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            Open[context] = account;
            try { await new Stream(socket, book, account).RunAsync(context.RequestAborted); }
            finally { Open.TryRemove(context, out _); }
        });

        app.MapPost("/v1/stream/drop", (HttpRequest request) =>
        {
            if (book.Authorize(request.Headers.Authorization) is not { } account)
                return Results.Json(new { error = new { code = "unauthorized" } }, statusCode: 401);
            var dropped = 0;
            foreach (var (context, owner) in Open)
                if (owner == account) { context.Abort(); dropped++; }
            return Results.Json(new { dropped });
        });
    }

    /// <summary>One stream: reads the start, the audio frames and the stop, and answers them.</summary>
    private sealed class Stream(WebSocket socket, AccountBook book, MockAccount account)
    {
        private const double SpeechDbfs = -42;  // a frame at or above this level is speech
        private const int EndingFrames = 2;      // this many quieter frames end an utterance
        private readonly string _id = "mock-" + Guid.NewGuid().ToString("N")[..12];
        private long _receivedMs, _limitMs;
        private int _utterances, _speechFrames, _quietFrames;
        private long _samples;
        private double _energy;
        private bool _settled;

        public async Task RunAsync(CancellationToken aborted)
        {
            var buffer = new byte[64 * 1024];
            try
            {
                var started = false;
                while (true)
                {
                    var (type, length) = await ReceiveAsync(buffer, aborted);
                    if (type == WebSocketMessageType.Close) return;
                    if (type == WebSocketMessageType.Binary)
                    {
                        if (!started || length is 0 or > 6400 || length % 32 != 0) { await ErrorAsync("protocol_error", aborted); return; }
                        _receivedMs += length / 32;
                        if (_receivedMs > _limitMs) { await ErrorAsync("quota_exhausted", aborted); return; }
                        await SendAsync(new { type = "relay_progress", forwarded_audio_ms = _receivedMs }, aborted);
                        await ObserveAsync(buffer.AsSpan(0, length).ToArray(), aborted);
                        continue;
                    }
                    var message = Read(buffer.AsSpan(0, length));
                    if (!started && Text(message, "type") == "start")
                    {
                        if (Text(message, "source_language") is null || Text(message, "target_language") is null ||
                            Text(message, "model") is not ("standard" or "advanced")) { await ErrorAsync("invalid_start", aborted); return; }
                        _limitMs = account.RemainingMs;
                        if (_limitMs <= 0) { await ErrorAsync("quota_exhausted", aborted); return; }
                        await SendAsync(new { type = "ready", session_id = _id, remaining_ms = _limitMs }, aborted);
                        started = true;
                    }
                    else if (started && Text(message, "type") == "stop")
                    {
                        await FinishUtteranceAsync(aborted);
                        var used = Settle();
                        await SendAsync(new { type = "stopped", used_ms = used, remaining_ms = account.RemainingMs }, aborted);
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, aborted);
                        return;
                    }
                    else { await ErrorAsync("protocol_error", aborted); return; }
                }
            }
            catch (Exception failure) when (failure is WebSocketException or OperationCanceledException or IOException) { }
            finally { Settle(); }
        }

        /// <summary>Charges the audio received, once; returns the ms charged.</summary>
        private long Settle()
        {
            if (_settled) return 0;
            _settled = true;
            return _receivedMs > 0 ? book.Charge(account, _receivedMs) : 0;
        }

        /// <summary>Follows the level of one frame: speech extends the utterance (interim caption), quiet ends it.</summary>
        private async Task ObserveAsync(byte[] pcm, CancellationToken aborted)
        {
            double sum = 0;
            for (var i = 0; i < pcm.Length; i += 2)
            {
                double sample = BitConverter.ToInt16(pcm, i) / 32768d;
                sum += sample * sample;
            }
            var samples = pcm.Length / 2;
            if (Dbfs(sum / samples) >= SpeechDbfs)
            {
                if (_speechFrames == 0) { _utterances++; _samples = 0; _energy = 0; }
                _speechFrames++; _quietFrames = 0;
                _samples += samples; _energy += sum;
                await CaptionAsync(false, aborted);
            }
            else if (_speechFrames > 0 && ++_quietFrames >= EndingFrames) await FinishUtteranceAsync(aborted);
        }

        private async Task FinishUtteranceAsync(CancellationToken aborted)
        {
            if (_speechFrames == 0) return;
            await CaptionAsync(true, aborted);
            _speechFrames = _quietFrames = 0;
        }

        private Task CaptionAsync(bool final, CancellationToken aborted)
        {
            var seconds = (_samples / 16000d).ToString("0.0", CultureInfo.InvariantCulture);
            var level = Dbfs(_energy / _samples).ToString("0", CultureInfo.InvariantCulture);
            return SendAsync(new
            {
                type = "caption", session_id = _id, sentence_id = $"mock-{_utterances}",
                text = $"[语音 {seconds} 秒 · 电平 {level} dBFS]", is_final = final,
                source_text = $"[speech {seconds} s · level {level} dBFS]", speaker_id = (int?)null
            }, aborted);
        }

        private static double Dbfs(double meanSquare) => 10 * Math.Log10(Math.Max(meanSquare, 1e-12));

        private async Task ErrorAsync(string code, CancellationToken aborted)
        {
            await SendAsync(new { type = "error", code }, aborted);
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, code, aborted);
        }

        private Task SendAsync<T>(T message, CancellationToken aborted) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, aborted);

        private async Task<(WebSocketMessageType Type, int Length)> ReceiveAsync(byte[] buffer, CancellationToken aborted)
        {
            var length = 0;
            while (true)
            {
                if (length == buffer.Length) return (WebSocketMessageType.Text, 0); // too long: read as malformed text
                var result = await socket.ReceiveAsync(buffer.AsMemory(length), aborted);
                length += result.Count;
                if (result.EndOfMessage) return (result.MessageType, length);
            }
        }

        private static JsonElement Read(ReadOnlySpan<byte> json)
        {
            try
            {
                using var document = JsonDocument.Parse(json.ToArray());
                return document.RootElement.Clone();
            }
            catch (JsonException) { return default; }
        }

        private static string? Text(JsonElement message, string name) =>
            message.ValueKind == JsonValueKind.Object && message.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
