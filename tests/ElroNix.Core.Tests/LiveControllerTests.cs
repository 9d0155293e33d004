/* LiveTranslationController against the stand-in mock service, fed 200 ms frames in real time as the
 * capture does: the silence pause and reopening, recovery after a dropped stream, and failure. */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using ElroNix.Core.Accounts;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;

namespace ElroNix.Core.Tests;

public sealed class LiveControllerTests(MockService mock) : IClassFixture<MockService>
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task PausesAfterSilenceAndOpensANewSessionWhenSoundReturns()
    {
        var account = await mock.SignInAsync("live-pause@example.test");
        ConcurrentQueue<LiveStreamEvent> events = new();
        var live = new LiveTranslationController(mock.Backend.Endpoint, account.GetAccessTokenAsync,
            item => { events.Enqueue(item); return Task.CompletedTask; },
            options: new LiveStreamOptions { SilenceAfter = TimeSpan.FromMilliseconds(600), TickInterval = TimeSpan.FromMilliseconds(50) });
        var sound = false;
        using var stop = new CancellationTokenSource();
        var run = live.RunAsync(stop.Token);
        var feed = FeedAsync(live, () => sound, stop.Token);

        await Task.Delay(600);
        Assert.Equal((0, LiveStreamState.Listening, StreamHealth.WaitingSound), (live.Snapshot.Connections, live.Snapshot.State, live.Snapshot.Health));
        sound = true;
        await Until(() => live.Snapshot is { Connections: 1, State: LiveStreamState.Streaming, CaptionEvents: > 0 });
        sound = false;
        await Until(() => live.Snapshot.State == LiveStreamState.Paused);
        var paused = live.Snapshot;
        Assert.True(paused.SentMs > 0 && paused.ConfirmedUsedMs == paused.SentMs);
        Assert.Contains(events, item => item is { Generation: 1, Event: CaptionEvent { IsFinal: true } });
        await Task.Delay(400);
        Assert.Equal(paused.SentMs, live.Snapshot.SentMs);

        sound = true;
        await Until(() => live.Snapshot is { Generation: 2, Connections: 2 } &&
            events.Any(item => item is { Generation: 2, Event: CaptionEvent }));
        stop.Cancel();
        await run.WaitAsync(Limit);
        await feed;
        var end = live.Snapshot;
        Assert.Equal((LiveStreamState.Stopped, 0), (end.State, end.Recoveries));
        Assert.Equal(end.SentMs, end.ConfirmedUsedMs);
        Assert.Equal(end.ConfirmedUsedMs, (await account.UpdateMeAsync()).UsedMs);
        Assert.False(live.Offer(Frame(true)));
    }

    [Fact]
    public async Task RecoversFromADroppedStreamUntilRecoveriesAreUsedUp()
    {
        var account = await mock.SignInAsync("live-drop@example.test");
        var live = new LiveTranslationController(mock.Backend.Endpoint, account.GetAccessTokenAsync, _ => Task.CompletedTask,
            options: new LiveStreamOptions
            {
                PauseOnSilence = false, MaximumRecoveries = 1,
                RetryDelay = TimeSpan.FromMilliseconds(500), TickInterval = TimeSpan.FromMilliseconds(50)
            });
        using var stop = new CancellationTokenSource();
        var run = live.RunAsync(stop.Token);
        var feed = FeedAsync(live, () => true, stop.Token);

        await Until(() => live.Snapshot is { Connections: 1, SentMs: >= 400 });
        Assert.Equal(1, await DropAsync(account));
        await Until(() => live.Snapshot is { Recoveries: 1, Connections: 2, Generation: 2, State: LiveStreamState.Streaming });
        Assert.True(live.Snapshot.DroppedMs > 0); // audio captured while recovering is not sent late
        await DropAsync(account);
        var failure = await Assert.ThrowsAsync<BackendException>(() => run.WaitAsync(Limit));
        Assert.Equal("recovery_exhausted", failure.Code);
        Assert.Equal((LiveStreamState.Failed, 1), (live.Snapshot.State, live.Snapshot.Recoveries));
        Assert.False(live.Offer(Frame(true)));
        stop.Cancel();
        await feed;
    }

    [Fact]
    public async Task AGapInTheOfferedAudioIsNoRelayStall()
    {
        var account = await mock.SignInAsync("live-gap@example.test");
        var live = new LiveTranslationController(mock.Backend.Endpoint, account.GetAccessTokenAsync, _ => Task.CompletedTask,
            options: new LiveStreamOptions
            {
                PauseOnSilence = false, TickInterval = TimeSpan.FromMilliseconds(50),
                RelayWarningAfter = TimeSpan.FromMilliseconds(300), RelayFailureAfter = TimeSpan.FromMilliseconds(600)
            });
        using var stop = new CancellationTokenSource();
        var run = live.RunAsync(stop.Token);
        await Until(() => live.Snapshot.Connections == 1);
        for (var i = 0; i < 6; i++)
        {
            if (i == 3) await Task.Delay(1000); // a loopback device that plays nothing delivers no frames
            live.Offer(Frame(true));
            await Task.Delay(200);
        }
        await Until(() => live.Snapshot.SentMs >= 1200 || live.Snapshot.Recoveries > 0);
        Assert.Equal((1, 0, 1200L), (live.Snapshot.Connections, live.Snapshot.Recoveries, live.Snapshot.SentMs));
        stop.Cancel();
        await run.WaitAsync(Limit);
    }

    [Fact]
    public async Task RefusedTokenFailsTheRunWithoutRecovery()
    {
        var live = new LiveTranslationController(mock.Backend.Endpoint, _ => Task.FromResult("acc-refused"),
            _ => Task.CompletedTask, options: new LiveStreamOptions { PauseOnSilence = false });
        var failure = await Assert.ThrowsAsync<BackendException>(() => live.RunAsync(CancellationToken.None).WaitAsync(Limit));
        Assert.Equal("unauthorized", failure.Code);
        Assert.Equal((LiveStreamState.Failed, StreamHealth.Failed, 0, 0),
            (live.Snapshot.State, live.Snapshot.Health, live.Snapshot.Connections, live.Snapshot.Recoveries));
    }

    /// <summary>
    /// Offers a 200 ms frame every 200 ms, a 440 Hz tone while <paramref name="sound"/> says so, else silence. It runs
    /// on the thread pool as the capture does, not on the test framework's few test threads, where other tests' work
    /// could hold a frame back long enough to count as silence.
    /// </summary>
    private static async Task FeedAsync(LiveTranslationController live, Func<bool> sound, CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        try { while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false)) live.Offer(Frame(sound())); }
        catch (OperationCanceledException) { }
    }

    private static byte[] Frame(bool sound)
    {
        var pcm = new byte[6400];
        for (var i = 0; sound && i < 3200; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(6000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)));
        return pcm;
    }

    /// <summary>The stub's test hook: drops the account's open streams as a lost connection would.</summary>
    private async Task<int> DropAsync(AccountClient account)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, mock.Backend.Endpoint.Resolve("/v1/stream/drop"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await account.GetAccessTokenAsync());
        using var response = await mock.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("dropped").GetInt32();
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Limit;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The live stream did not reach the expected state.");
            await Task.Delay(20);
        }
    }
}
