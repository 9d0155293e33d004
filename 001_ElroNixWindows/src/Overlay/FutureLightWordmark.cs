/*
 * The wordmark drawn over the status light (Assets/ElroNixWordmark.png beside the program): the
 * ink cropped to its visible pixels, and under it a soft dark bed (the ink's blurred alpha with a
 * margin) that keeps the mark readable on any light colour.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElroNix.Windows.Overlay;

internal static class FutureLightWordmark
{
    static readonly Lazy<(BitmapSource Ink, BitmapSource Bed)> Images = new(Load);
    internal static BitmapSource Ink => Images.Value.Ink;
    internal static BitmapSource Bed => Images.Value.Bed;

    /// <summary>Draws the mark centred in a <paramref name="width"/> x <paramref name="height"/> light.</summary>
    internal static void Draw(DrawingContext drawing, double width, double height, double opacity)
    {
        var ink = Ink; var bed = Bed;
        var scale = Math.Min(width * .78 / ink.PixelWidth, height * .62 / ink.PixelHeight);
        double inkWidth = ink.PixelWidth * scale, inkHeight = ink.PixelHeight * scale;
        double bedWidth = bed.PixelWidth * scale, bedHeight = bed.PixelHeight * scale;
        drawing.PushOpacity(Math.Clamp(opacity, 0, 1));
        drawing.DrawImage(bed, new System.Windows.Rect((width - bedWidth) / 2, (height - bedHeight) / 2, bedWidth, bedHeight));
        drawing.DrawImage(ink, new System.Windows.Rect((width - inkWidth) / 2, (height - inkHeight) / 2, inkWidth, inkHeight));
        drawing.Pop();
    }

    static (BitmapSource, BitmapSource) Load()
    {
        var file = new BitmapImage();
        file.BeginInit();
        file.UriSource = new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "ElroNixWordmark.png"));
        file.CacheOption = BitmapCacheOption.OnLoad;
        file.EndInit();
        var source = new FormatConvertedBitmap(file, PixelFormats.Pbgra32, null, 0);
        int w = source.PixelWidth, h = source.PixelHeight;
        var pixels = new byte[w * h * 4];
        source.CopyPixels(pixels, w * 4, 0);
        // Alpha crop: the smallest rectangle holding every visible pixel (the whole image if none).
        int left = w, top = h, right = -1, bottom = -1;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                if (pixels[(y * w + x) * 4 + 3] != 0) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        if (right < 0) (left, top, right, bottom) = (0, 0, w - 1, h - 1);
        int iw = right - left + 1, ih = bottom - top + 1;
        var ink = new byte[iw * ih * 4];
        for (var y = 0; y < ih; y++) Array.Copy(pixels, ((top + y) * w + left) * 4, ink, y * iw * 4, iw * 4);

        // Soft bed: the ink's alpha on a canvas with a margin, blurred twice with a box filter.
        var pad = Math.Max(4, ih / 4);
        int bw = iw + pad * 2, bh = ih + pad * 2;
        var alpha = new float[bw * bh];
        for (var y = 0; y < ih; y++)
            for (var x = 0; x < iw; x++) alpha[(y + pad) * bw + x + pad] = ink[(y * iw + x) * 4 + 3] / 255f;
        var radius = Math.Max(1, pad / 2);
        for (var pass = 0; pass < 2; pass++) { alpha = Blur(alpha, bw, bh, radius, 1, bw); alpha = Blur(alpha, bh, bw, radius, bw, 1); }
        var bed = new byte[bw * bh * 4];
        for (var i = 0; i < alpha.Length; i++)
        {
            var a = Math.Clamp(alpha[i] * .55f, 0, 1);
            (bed[i * 4], bed[i * 4 + 1], bed[i * 4 + 2], bed[i * 4 + 3]) = ((byte)(30 * a), (byte)(22 * a), (byte)(18 * a), (byte)(255 * a));
        }
        return (Frozen(ink, iw, ih), Frozen(bed, bw, bh));
    }

    /// <summary>Box blur along one axis: <paramref name="step"/> walks a line, <paramref name="stride"/> moves to the next one.</summary>
    static float[] Blur(float[] values, int length, int lines, int radius, int step, int stride)
    {
        var result = new float[values.Length];
        for (var line = 0; line < lines; line++)
            for (var i = 0; i < length; i++)
            {
                float sum = 0;
                for (var k = Math.Max(0, i - radius); k <= Math.Min(length - 1, i + radius); k++) sum += values[line * stride + k * step];
                result[line * stride + i * step] = sum / (radius * 2 + 1);
            }
        return result;
    }

    static BitmapSource Frozen(byte[] pixels, int width, int height)
    {
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
        image.Freeze();
        return image;
    }
}
