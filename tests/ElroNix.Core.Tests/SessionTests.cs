/* TranslationSession against the stand-in mock service: the fixed-sample run as the program feeds it,
 * and the ways a session fails to open. */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ElroNix.Core.Audio;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;

namespace ElroNix.Core.Tests;

public sealed class SessionTests(MockService mock) : IClassFixture<MockService>
{
    [Fact]
    public async Task FixedSampleIsCaptionedAndItsAudioCharged()
    {
        var account = await mock.SignInAsync("sample@example.test");
        var usedBefore = (await account.UpdateMeAsync()).UsedMs;
        var cursor = new PcmPlaybackCursor(PcmWaveFile.Read(FixturePath()), TimeSpan.FromSeconds(3));
        var session = new TranslationSession(mock.Backend.Endpoint);
        var ready = await session.ConnectAsync(await account.GetAccessTokenAsync(), new StartConfiguration("en", "zh"));
        Assert.Equal(SessionState.Streaming, session.State);
        var events = ReadAllAsync(session);

        await cursor.FeedAsync(chunk => session.SendAudioAsync(chunk), CancellationToken.None);
        var stopped = await session.StopAsync();
        await session.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        await session.DisposeAsync();

        // A settled session stays Paused after disposal and answers a repeated stop with the same usage.
        Assert.Equal(SessionState.Paused, session.State);
        Assert.Equal(stopped, await session.StopAsync());
        Assert.Equal((3000, 3000, 3000), (session.SentAudioMs, session.ForwardedAudioMs, stopped.UsedMs));
        var captions = (await events).OfType<CaptionEvent>().ToList();
        Assert.All(captions, caption => Assert.Equal(ready.SessionId, caption.SessionId));
        Assert.Contains(captions, caption => !caption.IsFinal);
        // The sample's first 3 s are one utterance; the stub measures it (it cannot recognise it).
        Assert.Matches(new Regex(@"^\[语音 3\.0 秒 · 电平 -\d+ dBFS\]$"), Assert.Single(captions, caption => caption.IsFinal).Text);
        Assert.Equal(usedBefore + stopped.UsedMs, (await account.UpdateMeAsync()).UsedMs);
        Assert.Equal(stopped.RemainingMs, account.Snapshot.Balance!.RemainingMs);
    }

    [Fact]
    public async Task RefusedTokenOversizedMessageAndUnreachableServiceEndInError()
    {
        async Task<string> Refusal(TranslationSession session, string token)
        {
            var failure = await Assert.ThrowsAsync<BackendException>(() => session.ConnectAsync(token, new StartConfiguration()));
            Assert.Equal(SessionState.Error, session.State);
            Assert.Equal(failure.Code, (await Assert.ThrowsAsync<BackendException>(() => session.Completion)).Code);
            await session.DisposeAsync();
            return failure.Code;
        }

        Assert.Equal("unauthorized", await Refusal(new TranslationSession(mock.Backend.Endpoint), "acc-unknown"));
        var account = await mock.SignInAsync("limits@example.test");
        Assert.Equal("message_too_large", await Refusal(
            new TranslationSession(mock.Backend.Endpoint, new TranslationSessionOptions { MaximumMessageBytes = 32 }),
            await account.GetAccessTokenAsync()));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.Equal("connection_unavailable", await Refusal(new TranslationSession(BackendEndpoint.Loopback(port)), "acc-any"));
    }

    private static async Task<List<TranslationEvent>> ReadAllAsync(TranslationSession session)
    {
        List<TranslationEvent> events = [];
        await foreach (var item in session.Events.ReadAllAsync()) events.Add(item);
        return events;
    }

    internal static string FixturePath()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, "001_ElroNixWindows", "Fixtures", "english-16k.wav");
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("english-16k.wav not found above the test output.");
    }
}
