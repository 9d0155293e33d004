/*
 * Screen-based recommendations for the overlay: font size, overlay width and status-light size.
 * Screen metrics are the overlay monitor's work size in DIPs and its diagonal in inches. Larger
 * screens are read from farther away and get a larger font and light; the width holds one readable
 * caption line at the font in use, capped to the screen. Restore applies a recommendation in full
 * with the new-user defaults; AutomaticUpdate changes only the values still marked automatic.
 */
namespace ElroNix.Core.Presentation;

public sealed record SubtitleScreenMetrics(double Width, double Height, double Diagonal);

public sealed record SubtitleDisplayRecommendation(double FontSize, double Width, int LightPercent);

public static class SubtitleDisplayRecommendations
{
    private const double TextInset = 44 + 14 + 16; // SubtitleLayoutGeometry: width minus text width.
    private static readonly string ReadableLine = new('字', 36);

    /// <summary>A new user has no preferences file and no earlier profile folder.</summary>
    public static bool ConfirmedNewUser(bool preferencesExist, bool previousProfileExists) =>
        !preferencesExist && !previousProfileExists;

    public static SubtitleDisplayRecommendation Recommend(SubtitleScreenMetrics? screen, double? currentSize,
        Func<string, double, double> measure)
    {
        screen ??= new(1280, 720, 15); // Unknown screen: judged as a small laptop.
        var inches = screen.Diagonal > 0 ? screen.Diagonal : Math.Sqrt(screen.Width * screen.Width + screen.Height * screen.Height) / 96;
        var limit = Math.Clamp(screen.Width * 0.9, 360, 2400);
        // One step per 3 inches above 15", from 20 up to 28; smaller only when a readable line
        // would not fit the screen.
        var font = Math.Clamp(20 + Math.Round((inches - 15) / 3), 20, 28);
        while (font > 14 && measure(ReadableLine, font) + TextInset > limit) font--;
        var width = Math.Clamp(Math.Round(measure(ReadableLine, currentSize ?? font) + TextInset), 360, limit);
        return new(font, width, inches > 24 ? 150 : inches > 17 ? 125 : 100);
    }

    /// <summary>The full recommendation with the new-user defaults; every value becomes automatic.</summary>
    public static SubtitlePreferences Restore(SubtitlePreferences preferences, SubtitleDisplayRecommendation recommendation) =>
        (preferences with
        {
            FutureLightEnabled = true, Rows = 3, Opacity = 0.55, RecommendationsInitialized = true,
            FontAutomatic = true, WidthAutomatic = true, LightAutomatic = true,
            FontSize = recommendation.FontSize, Width = recommendation.Width
        }).WithFutureLightSize(recommendation.LightPercent);

    /// <summary>Applies only the automatic values; returns the same instance when nothing changes.</summary>
    public static SubtitlePreferences AutomaticUpdate(SubtitlePreferences preferences, SubtitleDisplayRecommendation recommendation)
    {
        var updated = preferences;
        if (preferences.FontAutomatic && preferences.FontSize != recommendation.FontSize)
            updated = updated with { FontSize = recommendation.FontSize };
        if (preferences.WidthAutomatic && preferences.Width != recommendation.Width)
            updated = updated with { Width = recommendation.Width };
        if (preferences.LightAutomatic && preferences.FutureLightSizePercent != recommendation.LightPercent)
            updated = updated.WithFutureLightSize(recommendation.LightPercent);
        return updated;
    }
}
