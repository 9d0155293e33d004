using ElroNix.Core.Presentation;

namespace ElroNix.Core.Tests;

public class MotionTests
{
    static double Run(FutureLightMotion motion, double from, double to)
    {
        for (var t = from; t < to; t += 1.0 / 30) motion.Advance(t, false);
        motion.Advance(to, false);
        return to;
    }

    [Fact]
    public void RingGlidesToItsStateAndSnapsWhenReduced()
    {
        var ring = new SubtitleRingMotion();
        ring.Retarget(SubtitleActivityState.Receiving);
        ring.Advance(0.05);
        Assert.InRange(ring.Sample.Length, 62.5, SubtitleRingMotion.Circumference - 0.5);
        for (var i = 0; i < 30; i++) ring.Advance(1.0 / 30);
        Assert.Equal(62, ring.Sample.Length, 3);
        Assert.Equal(360 / 3.2, ring.Sample.Omega, 2);
        Assert.True(ring.Phase > 17);
        ring.SetReduced(true);
        ring.Retarget(SubtitleActivityState.Failed);
        var phase = ring.Phase;
        ring.Advance(1);
        Assert.Equal((SubtitleRingMotion.Circumference, 0.0, phase), (ring.Sample.Length, ring.Sample.Omega, ring.Phase));
        Assert.Equal(new System.Numerics.Vector3(1, 0x7A / 255f, 0x88 / 255f), ring.Sample.Rgb);
        ring.SetReduced(false);
        ring.Retarget(SubtitleActivityState.Restricted);
        for (var i = 0; i < 30; i++) ring.Advance(1.0 / 30);
        Assert.Equal(360 / 4.2, ring.Sample.Omega, 2);
    }

    [Fact]
    public void LightGlidesToTheModePresetAndSettlesOnlyAtRest()
    {
        var light = new FutureLightMotion(0, null);
        Assert.True(light.SettledIdle);
        Assert.Equal((FutureLightMode.Logo, 1.0), (light.Mode, light.Sample.LogoOpacity));
        light.SetMode(FutureLightMode.Waiting);
        light.Advance(0.1, false);
        Assert.False(light.SettledIdle);
        Assert.InRange(light.Sample.Amp, 0.08, 0.93);
        var phase = light.Sample.Phase;
        var now = Run(light, 0.1, 3);
        Assert.Equal((0.94, 0.0), (light.Sample.Amp, light.Sample.Logo));
        Assert.True(light.Sample.Phase > phase);
        Assert.False(light.SettledIdle);
        light.SetMode(FutureLightMode.Off);
        now = Run(light, now, now + 3);
        Assert.True(light.SettledIdle);
        phase = light.Sample.Phase;
        light.Advance(now + 100, false);
        Assert.Equal(phase, light.Sample.Phase);
    }

    [Fact]
    public void ReceiptsOfTheSessionBumpTheLightAndColourItOnlyWhileListening()
    {
        var light = new FutureLightMotion(0, FutureLightMode.Idle);
        light.BeginSession("a");
        light.Subtitle(new FutureLightReceipt("b", 1, "别的会话", 0));
        Assert.Equal(0, light.Received);
        Assert.True(light.SettledIdle);
        light.Subtitle(new FutureLightReceipt("a", 1, "字幕", 0));
        Assert.Equal((1, 1.0), (light.Received, light.Sample.PeakA));
        Assert.False(light.SettledIdle);
        var now = Run(light, 0, 6);
        Assert.True(light.SettledIdle);
        light.SetMode(FutureLightMode.Listening);
        light.Subtitle(new FutureLightReceipt("a", 2, "字幕", now));
        Assert.Equal(-1.0, light.Sample.PeakB);
        Run(light, now, now + 1);
        Assert.True(light.Sample.RedBlue > 0.9);
        light.SetMode(FutureLightMode.Paused);
        Assert.Equal((0.0, 0.0), (light.Sample.VioletCyan, light.Sample.RedBlue));
        light.BeginSession("c");
        Assert.Equal(0, light.Received);
    }

    [Fact]
    public void ReducedMotionShowsTheStillPresetAndNoBump()
    {
        var light = new FutureLightMotion(0, null);
        light.Advance(1, true);
        light.SetMode(FutureLightMode.Error);
        var phase = light.Sample.Phase;
        Assert.Equal(FutureLightSample.Preset(FutureLightMode.Error) with { Logo = 0, Phase = phase }, light.Sample);
        light.BeginSession("s");
        light.Subtitle(new FutureLightReceipt("s", 1, "字幕", 1));
        light.Advance(2, true);
        Assert.Equal(1, light.Received);
        Assert.Equal(FutureLightSample.Preset(FutureLightMode.Error) with { Logo = 0, Phase = phase }, light.Sample);
    }

    [Fact]
    public void LightMarkerSitsTwoAboveTheCaptionAndScales()
    {
        foreach (var size in new[] { 100, 150 })
        {
            var g = SubtitleLayoutGeometry.Calculate(720, 200, 30, 2, 300, true, size);
            Assert.Equal((200 - 14 - 68.0, 316.0, 44 * size / 100.0), (g.CaptionY, g.BubbleWidth, g.MarkerWidth));
            Assert.Equal(2, g.CaptionY - g.MarkerY - g.MarkerHeight, 9);
        }
        var ring = SubtitleLayoutGeometry.Calculate(400, 60, 30, 3, 5000, false);
        Assert.Equal((36.0, 400 - 74 + 16.0, 24.0), (ring.CaptionY, ring.BubbleWidth, ring.MarkerWidth));
    }
}
