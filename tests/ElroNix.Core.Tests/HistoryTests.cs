using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;

namespace ElroNix.Core.Tests;

public sealed class HistoryTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "elronix-history-" + Guid.NewGuid().ToString("N"));
    private static readonly string Alice = SubtitleSessionLibrary.OwnerPartition("local-mock-v1/alice");

    public void Dispose() { if (Directory.Exists(_directory)) Directory.Delete(_directory, true); }

    private async Task<SubtitleSessionLibrary> OpenAsync(string? owner)
    {
        var library = new SubtitleSessionLibrary(_directory);
        await library.SwitchOwnerAsync(owner);
        return library;
    }

    [Fact]
    public async Task RecordedRunIsSavedAndExported()
    {
        var library = await OpenAsync(Alice);
        library.Begin(new StartConfiguration("en", "zh", "standard"));
        library.Accept(new CaptionEvent("s1", "1", "你好", false));
        library.Accept(new CaptionEvent("s1", "1", "你好，世界", true, "Hello, world"));
        library.Accept(new CaptionEvent("s1", "1", "迟到的临时字幕", false));
        library.Accept(new CaptionEvent("s2", "1", "重连后的字幕", false));
        Assert.Equal(library.Sessions[0].Id, library.ActiveId);
        library.Finish("finished");
        await library.FlushAsync();

        var session = Assert.Single((await OpenAsync(Alice)).Sessions);
        Assert.Equal(("en", "zh", "finished"), (session.SourceLanguage, session.TargetLanguage, session.Outcome));
        Assert.Equal(["你好，世界", "重连后的字幕"], session.Entries.Select(e => e.Text));
        Assert.Equal("Hello, world", session.Entries[0].SourceText);
        Assert.Equal("[00:00] 你好，世界\n\n[00:00] 【未完成】重连后的字幕\n", session.Export());
        Assert.Null(library.ActiveId);
    }

    [Fact]
    public void ExportFormatsHoursAndLeavesOutTimestamps()
    {
        var start = new DateTimeOffset(2025, 1, 1, 8, 0, 0, TimeSpan.Zero);
        var session = new SavedSubtitleSession(Guid.NewGuid(), "t", start, start, null, "en", "zh", "finished",
            [new("a", "一", "", start.AddSeconds(75), true), new("b", "二", "", start.AddSeconds(3725), true)]);
        Assert.Equal("[01:15] 一\n\n[01:02:05] 二\n", session.Export());
        Assert.Equal("一\n\n二\n", session.Export(timestamps: false));
        Assert.Equal("", (session with { Entries = [] }).Export());
    }

    [Fact]
    public async Task OwnersSeeOnlyTheirPartitionAndSwitchingInterruptsTheRun()
    {
        var library = await OpenAsync(Alice);
        library.Begin(new StartConfiguration());
        library.Accept(new CaptionEvent("s", "1", "字幕", true));
        await library.SwitchOwnerAsync(SubtitleSessionLibrary.OwnerPartition("private-account-v1/x/alice"));
        Assert.Empty(library.Sessions);
        Assert.Null(library.ActiveId);
        await library.SwitchOwnerAsync(null);
        library.Begin(new StartConfiguration());
        Assert.Null(library.ActiveId);
        await library.SwitchOwnerAsync(Alice);
        Assert.Equal("interrupted", Assert.Single(library.Sessions).Outcome);
    }

    [Fact]
    public async Task RunCutOffByAnExitLoadsAsInterrupted()
    {
        var library = await OpenAsync(Alice);
        library.Begin(new StartConfiguration());
        await library.FlushAsync();
        Assert.Equal("interrupted", Assert.Single((await OpenAsync(Alice)).Sessions).Outcome);
    }

    [Fact]
    public async Task RenameKeepsTitlesWithinBounds()
    {
        var library = await OpenAsync(Alice);
        library.Begin(new StartConfiguration());
        library.Finish("failed");
        var id = library.Sessions[0].Id;
        Assert.Throws<ArgumentException>(() => library.Rename(id, "   "));
        Assert.Throws<ArgumentException>(() => library.Rename(id, new string('a', 121)));
        Assert.Throws<ArgumentException>(() => library.Rename(Guid.NewGuid(), "x"));
        library.Rename(id, " " + new string('a', 120) + " ");
        await library.FlushAsync();
        Assert.Equal(new string('a', 120), (await OpenAsync(Alice)).Sessions[0].Title);
    }

    [Fact]
    public async Task DeleteRefusesTheActiveSessionAndRemovesFinishedOnes()
    {
        var library = await OpenAsync(Alice);
        library.Begin(new StartConfiguration());
        library.Finish("finished");
        library.Begin(new StartConfiguration());
        await library.FlushAsync();
        var finished = library.Sessions[1].Id;
        await Assert.ThrowsAsync<InvalidOperationException>(() => library.DeleteAsync(library.ActiveId!.Value));
        await library.DeleteAsync(finished);
        Assert.Equal(library.ActiveId, Assert.Single(library.Sessions).Id);
        Assert.DoesNotContain((await OpenAsync(Alice)).Sessions, s => s.Id == finished);
    }

    [Fact]
    public async Task UnreadableFileIsKeptAndReported()
    {
        var library = await OpenAsync(Alice);
        library.Begin(new StartConfiguration());
        library.Finish("finished");
        await library.FlushAsync();
        Assert.Null(library.Message);
        var broken = Path.Combine(_directory, Alice, "broken.json");
        File.WriteAllText(broken, "{ not json");
        var reopened = await OpenAsync(Alice);
        Assert.Single(reopened.Sessions);
        Assert.NotNull(reopened.Message);
        Assert.Equal("{ not json", File.ReadAllText(broken));
    }

    [Fact]
    public async Task FailedWriteStaysPendingUntilTheNextFlush()
    {
        var library = await OpenAsync(Alice);
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, Alice), "");
        library.Begin(new StartConfiguration());
        library.Finish("finished");
        await library.FlushAsync();
        Assert.NotNull(library.Message);
        File.Delete(Path.Combine(_directory, Alice));
        await library.FlushAsync();
        Assert.Null(library.Message);
        Assert.Single((await OpenAsync(Alice)).Sessions);
    }
}
