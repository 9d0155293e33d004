/*
 * Computes a whole-pixel buffer size for a drawable area scaled into device pixels, keeping the
 * sub-pixel part of the origin so drawn content can be shifted onto the pixel grid.
 */
namespace ElroNix.Core.Presentation;

public readonly record struct FutureLightPixelGrid(
    int Width,
    int Height,
    double PresentationWidth,
    double PresentationHeight,
    double FractionX,
    double FractionY,
    double OffsetX,
    double OffsetY,
    double ScaleX,
    double ScaleY)
{
    public static FutureLightPixelGrid Calculate(
        double width,
        double height,
        double scaleX,
        double scaleY,
        double originX = 0,
        double originY = 0)
    {
        if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) ||
            scaleX <= 0 || scaleY <= 0 ||
            !double.IsFinite(originX) || !double.IsFinite(originY) ||
            width <= 0 || height <= 0)
        {
            throw new ArgumentException("Finite positive drawable geometry required.");
        }

        // The fraction is the part of the origin past its floor, so it lies in [0, 1); an origin
        // of -1.25 gives 0.75.
        var fractionX = originX - Math.Floor(originX);
        var fractionY = originY - Math.Floor(originY);
        // Pixel counts round up after adding the fraction so the shifted area still fits: width
        // 100, scale 1.5 and origin 2.25 give 151 pixels, and OffsetX is -0.25 / 1.5 ≈ -0.167, the
        // shift in unscaled units.
        return new FutureLightPixelGrid(
            (int)Math.Ceiling(width * scaleX + fractionX),
            (int)Math.Ceiling(height * scaleY + fractionY),
            width * scaleX,
            height * scaleY,
            fractionX,
            fractionY,
            -fractionX / scaleX,
            -fractionY / scaleY,
            scaleX,
            scaleY);
    }
}
