using ElroNix.Core.Presentation;

namespace ElroNix.Core.Tests;

public sealed class RecommendationTests
{
    // Full-width glyphs are about one em wide, as the overlay's typography measures them.
    private static double Measure(string text, double size) => text.Length * size;
    private static readonly SubtitleScreenMetrics Compact = new(1024, 700, 12), Large = new(2560, 1440, 27);

    private static SubtitleDisplayRecommendation For(SubtitleScreenMetrics screen, double? manual = null) =>
        SubtitleDisplayRecommendations.Recommend(screen, manual, Measure);

    [Fact]
    public void NewUserGetsDefaultsAndScreensTheirAutomaticValues()
    {
        var restored = SubtitleDisplayRecommendations.Restore(new SubtitlePreferences(), For(Compact));
        Assert.True(restored is { FutureLightEnabled: true, Rows: 3, Opacity: 0.55, FontAutomatic: true, WidthAutomatic: true, LightAutomatic: true, RecommendationsInitialized: true });
        Assert.Equal((20, 100), (restored.FontSize, restored.FutureLightSizePercent));
        var large = SubtitleDisplayRecommendations.AutomaticUpdate(restored, For(Large));
        Assert.Equal((24, 150), (large.FontSize, large.FutureLightSizePercent));
        Assert.True(large.Width <= 1100 && large.Width > restored.Width);
        var back = SubtitleDisplayRecommendations.AutomaticUpdate(large, For(Compact));
        Assert.Equal((20, 100, restored.Width), (back.FontSize, back.FutureLightSizePercent, back.Width));
    }

    [Fact]
    public void ManualValuesSurviveScreenChangesAndUnchangedResultsAreTheSameInstance()
    {
        var manual = (SubtitleDisplayRecommendations.Restore(new SubtitlePreferences(), For(Large))
            with { FontAutomatic = false, WidthAutomatic = false, LightAutomatic = false, FontSize = 17, Width = 1000 })
            .WithFutureLightSize(125);
        Assert.Same(manual, SubtitleDisplayRecommendations.AutomaticUpdate(manual, For(Compact, manual.FontSize)));
        var settled = SubtitleDisplayRecommendations.Restore(new SubtitlePreferences(), For(Large));
        Assert.Same(settled, SubtitleDisplayRecommendations.AutomaticUpdate(settled, For(Large)));
    }

    [Fact]
    public void WidthFollowsAManualFontAndSmallScreensShrinkTheFont()
    {
        Assert.True(For(Large, 30).Width > For(Large).Width);
        var small = For(new SubtitleScreenMetrics(800, 600, 10));
        Assert.True(small.FontSize < 20 && small.Width <= 720);
        Assert.Equal(20, SubtitleDisplayRecommendations.Recommend(null, null, Measure).FontSize);
    }
}
