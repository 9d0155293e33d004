/*
 * Physical-pixel rectangles and the overlay's placement policy: the first place of the caption
 * overlay (its 720 x 200 DIP design size, centred near the bottom of the work area) and keeping a
 * placed overlay wholly inside a work area.
 */
namespace ElroNix.Windows.Overlay;

internal readonly record struct PixelBounds(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
}

internal static class OverlayPlacement
{
    const double DesignWidth = 720, DesignHeight = 200, BottomMargin = 48;

    internal static PixelBounds Default(PixelBounds workArea, double scale)
    {
        var width = Math.Min(workArea.Width, (int)Math.Round(DesignWidth * scale));
        var height = Math.Min(workArea.Height, (int)Math.Round(DesignHeight * scale));
        var y = Math.Max(workArea.Y, workArea.Y + workArea.Height - height - (int)Math.Round(BottomMargin * scale));
        return new(workArea.X + (workArea.Width - width) / 2, y, width, height);
    }

    /// <summary>The bounds moved (and, if larger, shrunk) so that they lie inside the work area.</summary>
    internal static PixelBounds Clamp(PixelBounds bounds, PixelBounds workArea)
    {
        var width = Math.Min(bounds.Width, workArea.Width);
        var height = Math.Min(bounds.Height, workArea.Height);
        return new(Math.Clamp(bounds.X, workArea.X, workArea.Right - width),
            Math.Clamp(bounds.Y, workArea.Y, workArea.Y + workArea.Height - height), width, height);
    }
}
