using ElroNix.Core.Translation;

namespace ElroNix.Core.Tests;

public class CaptionTests
{
    sealed class ManualTime : TimeProvider
    {
        public long Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Ticks;
        public void Advance(double seconds) => Ticks += TimeSpan.FromSeconds(seconds).Ticks;
    }

    static string[] Texts(IEnumerable<CaptionEvent> captions) => captions.Select(c => c.Text).ToArray();

    [Fact]
    public void CaptionStoreRevisesInPlaceAndKeepsFinals()
    {
        var store = new CaptionStore();
        Assert.True(store.Accept(new("s", "1", "你", false)));
        Assert.True(store.Accept(new("s", "2", "第二句", false)));
        Assert.True(store.Accept(new("s", "1", "你好", true)));
        Assert.False(store.Accept(new("s", "1", "你好", true)));
        Assert.False(store.Accept(new("s", "1", "晚到的局部", false)));
        Assert.False(store.Accept(new("s", "3", " ", false)));
        Assert.Equal(["你好", "第二句"], Texts(store.Entries));
    }

    [Fact]
    public void TimelineTakesOnlyItsSessionAndNeverReplacesAFinal()
    {
        var timeline = new SubtitleTimeline();
        Assert.False(timeline.Accept(new("a", "1", "开始前", true)));
        timeline.BeginSession("a");
        Assert.False(timeline.Accept(new("old", "1", "旧会话", true)));
        Assert.True(timeline.Accept(new("a", "1", "局部", false)));
        Assert.True(timeline.Accept(new("a", "1", "最终", true)));
        Assert.False(timeline.Accept(new("a", "1", "更晚的局部", false)));
        Assert.True(timeline.Accept(new("a", "2", "未完成", false)));
        timeline.BeginSession("b", preserveFinals: true);
        Assert.Equal(["最终"], Texts(timeline.Captions));
        timeline.Clear();
        Assert.Empty(timeline.Captions);
        Assert.False(timeline.Accept(new("b", "3", "清除后", true)));
    }

    [Fact]
    public void TimelineRetainsTheNewestAndRefusesPastItsCapacity()
    {
        var timeline = new SubtitleTimeline(retainedCaptions: 2, maximumSentenceIds: 3);
        timeline.BeginSession("s");
        foreach (var id in new[] { "1", "2", "3" }) Assert.True(timeline.Accept(new("s", id, "句" + id, true)));
        Assert.Equal(["句2", "句3"], Texts(timeline.Captions));
        Assert.False(timeline.Accept(new("s", "1", "被挤出的句子", true)));
        Assert.Throws<SubtitleCapacityException>(() => timeline.Accept(new("s", "4", "第四句", true)));
    }

    [Fact]
    public void DisplayTimelineExpiresFiveSecondsAfterTheLastChange()
    {
        var time = new ManualTime();
        var display = new CaptionDisplayTimeline(time);
        display.BeginSession("s");
        var first = new CaptionEvent("s", "1", "第一句", true);
        Assert.True(display.Accept(first));
        time.Advance(3);
        Assert.True(display.Accept(new("s", "2", "第二句", false)));
        time.Advance(4.9);
        Assert.False(display.Expire());
        Assert.Equal(2, display.Captions.Count);
        time.Advance(0.1);
        Assert.True(display.Expire());
        Assert.Empty(display.Captions);
        Assert.False(display.Expire());
        // A repeat of an expired caption stays hidden; a new revision or sentence shows again.
        Assert.False(display.Accept(first));
        Assert.Empty(display.Captions);
        Assert.True(display.Accept(new("s", "2", "第二句完成", true)));
        Assert.Equal(["第二句完成"], Texts(display.Captions));
        display.BeginSession("t", preserveFinals: true);
        Assert.Equal(["第二句完成"], Texts(display.Captions));
        display.BeginSession("u");
        Assert.Empty(display.Captions);
    }
}
