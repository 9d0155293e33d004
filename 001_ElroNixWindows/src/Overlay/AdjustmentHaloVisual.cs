/*
 * Draws an animated glow around a rounded rectangle inset 28 DIPs inside the element. BuildField
 * runs once per size and DPI and lists every device pixel in a band around the outline, with its
 * place along the perimeter and two falloff weights. OnRender samples 128 colors along the
 * perimeter through Sample and blends them into a premultiplied bitmap. A 30 Hz timer advances
 * Phase and eases Intensity, and Active starts or stops that timer and resets state; the timer
 * runs only while system animation is on and high contrast is off.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ElroNix.Windows.Overlay;

internal sealed class AdjustmentHaloVisual : FrameworkElement, IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly Color[] _tones = new Color[ToneCount];
    private WriteableBitmap? _bitmap;
    private byte[] _pixels = [];
    /// <summary>
    /// Pixels not listed here keep zero bytes and stay fully transparent.
    /// </summary>
    private EdgePixel[] _edge = [];
    private double _width, _height, _scaleX, _scaleY, _last = FutureLightVisual.Now;

    internal double Phase { get; private set; }

    internal bool Dragging { get; set; }

    internal bool ClockRunning => _timer.IsEnabled;

    internal BitmapSource? Frame => _bitmap;

    internal double Intensity { get; private set; } = .35;

    internal AdjustmentHaloVisual()
    {
        IsHitTestVisible = false;
        _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1.0 / 30) };
        _timer.Tick += (_, _) =>
        {
            var now = FutureLightVisual.Now;
            // Each step is capped at 80 ms so a stalled dispatcher or clock jump cannot skip the
            // animation ahead, and a backward step adds nothing.
            var seconds = Math.Clamp(now - _last, 0, .08);
            _last = now;
            // Phase wraps at 6 and Sample maps it to one full 2π turn, so the colors loop every 6
            // s of undragged time without a jump.
            if (!Dragging) Phase = (Phase + seconds) % 6;
            var target = .35 * (Dragging ? .76 : 1);
            // Eases toward 0.35, or 0.266 while dragging, with a 0.16 s time constant; at 30 Hz
            // one tick closes about 19 percent of the gap, so the first dragging tick lowers
            // Intensity by about 0.016.
            Intensity += (target - Intensity) * (1 - Math.Exp(-seconds / .16));
            InvalidateVisual();
            // Once stopped here, only Active restarts the timer, on a visibility change or a
            // system setting change.
            if (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast) _timer.Stop();
        };
        SystemParameters.StaticPropertyChanged += SystemChanged;
    }

    /// <summary>
    /// Marshals onto this element's dispatcher and reapplies the current visibility, so toggling
    /// animation or high contrast starts or stops the clock.
    /// </summary>
    private void SystemChanged(object? sender, PropertyChangedEventArgs args) =>
        Dispatcher.InvokeAsync(() => Active(IsVisible));

    internal void Active(bool active)
    {
        // Resetting the tick time keeps the first tick after a restart from counting the idle gap.
        _last = FutureLightVisual.Now;
        if (active && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast)
            _timer.Start();
        else _timer.Stop();
        if (!active)
        {
            Phase = 0;
            Intensity = .35;
            Dragging = false;
            // The next visible render rebuilds the buffers because _bitmap is null.
            ReleaseFrame();
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Returns the color at a position from 0 to 1 along the perimeter: a weighted average of a dim
    /// base tone (weight 0.22) and five drifting Gaussian lobes, with alpha from a moving
    /// brightness wave scaled by Intensity.
    /// </summary>
    private Color Sample(double position)
    {
        var phase = 2 * Math.PI * Phase / 6;
        var red = 29.26;
        var green = 29.48;
        var blue = 46.42;
        var denominator = .22;
        foreach (var lobe in Lobes)
        {
            var center = lobe.At +
                lobe.Drift * Math.Sin(phase + lobe.Phase) +
                lobe.Drift * .22 * Math.Sin(2 * phase - lobe.Phase);
            var delta = position - center;
            // Wraps the distance into -0.5 to 0.5 so lobes near 0 or 1 reach across the seam.
            delta -= Math.Round(delta);
            var sway = .74 + .26 * Math.Sin(phase + lobe.Phase * 1.83);
            var accumulated = 0.0;
            // Adding the neighbouring copies keeps colors continuous where the perimeter closes,
            // so tone 127 blends into tone 0.
            for (var copy = -1; copy <= 1; copy++)
            {
                var normalized = (delta + copy) / lobe.Width;
                accumulated += Math.Exp(-normalized * normalized / 2) * sway;
            }

            red += lobe.R * accumulated;
            green += lobe.G * accumulated;
            blue += lobe.B * accumulated;
            denominator += accumulated;
        }

        var brightness = Math.Clamp(
            .5 +
            .29 * Math.Sin(2 * Math.PI * position * 2 - phase + .4) +
            .16 * Math.Sin(2 * Math.PI * position * 3 + 2 * phase - .6), 0, 1);
        var flow = brightness * brightness * (3 - 2 * brightness);
        // Maps Intensity to 0.472 to 1; at the resting 0.35 it gives 0.571, so full flow yields
        // alpha (byte)(0.571 * 255) = 145.
        var intensity = .34 + Math.Clamp(Intensity, .2, 1) * .66;
        return Color.FromArgb(
            (byte)(intensity * (.26 + .74 * flow) * 255),
            (byte)(red / denominator),
            (byte)(green / denominator),
            (byte)(blue / denominator));
    }

    private void BuildField(double scaleX, double scaleY)
    {
        _width = ActualWidth;
        _height = ActualHeight;
        _scaleX = scaleX;
        _scaleY = scaleY;
        var width = (int)Math.Ceiling(_width * scaleX);
        var height = (int)Math.Ceiling(_height * scaleY);
        // 96 × scale DPI makes one bitmap pixel cover one device pixel when drawn at ActualWidth
        // by ActualHeight.
        _bitmap = new(width, height, 96 * scaleX, 96 * scaleY, PixelFormats.Pbgra32, null);
        _pixels = new byte[width * height * 4];
        var field = new List<EdgePixel>();
        var panelWidth = _width - 56;
        var panelHeight = _height - 56;
        var horizontal = panelWidth - 24;
        var vertical = panelHeight - 24;
        const double corner = Math.PI * 6;
        // Straight edges plus four quarter arcs of radius 12; a 400 by 300 element gives 320, 220
        // and arcs of about 18.85, so a perimeter of about 1155.4.
        var perimeter = 2 * horizontal + 2 * vertical + 4 * corner;
        for (var py = 0; py < height; py++)
        {
            var y = (py + .5) / scaleY - 28;
            for (var px = 0; px < width; px++)
            {
                var x = (px + .5) / scaleX - 28;
                var centeredX = x - panelWidth / 2;
                var centeredY = y - panelHeight / 2;
                var dx = Math.Abs(centeredX) - (panelWidth / 2 - 12);
                var dy = Math.Abs(centeredY) - (panelHeight / 2 - 12);
                // Signed distance to the rounded rectangle: negative inside, zero on the outline.
                var distance = Math.Sqrt(Math.Pow(Math.Max(dx, 0), 2) + Math.Pow(Math.Max(dy, 0), 2)) +
                    Math.Min(Math.Max(dx, dy), 0) - 12;
                // Keeps only a band from 6 DIPs inside to 28 outside.
                if (distance < -6 || distance > 28) continue;
                double along;
                // along is the clockwise arc length from the top edge's start at x = 12, through
                // each edge and corner arc in turn, ending at perimeter; this branch handles the
                // corners.
                if (dx >= 0 && dy >= 0)
                {
                    var angle = Math.Atan2(dy, dx);
                    along = centeredX >= 0
                        ? (centeredY < 0 ? horizontal + 12 * (Math.PI / 2 - angle)
                            : horizontal + corner + vertical + 12 * angle)
                        : (centeredY >= 0 ? horizontal * 2 + corner * 2 + vertical + 12 * (Math.PI / 2 - angle)
                            : horizontal * 2 + corner * 3 + vertical * 2 + 12 * angle);
                }
                else if (dx > dy)
                {
                    // Closer to a left or right edge, so along follows that vertical edge.
                    along = centeredX >= 0
                        ? horizontal + corner + Math.Clamp(y - 12, 0, vertical)
                        : horizontal * 2 + corner * 3 + vertical + Math.Clamp(panelHeight - 12 - y, 0, vertical);
                }
                else
                {
                    along = centeredY < 0
                        ? Math.Clamp(x - 12, 0, horizontal)
                        : horizontal + corner * 2 + vertical + Math.Clamp(panelWidth - 12 - x, 0, horizontal);
                }

                // The integer part wraps so along equal to perimeter maps to tone 0; the fraction
                // drives interpolation between neighbouring tones.
                var tone = along / perimeter * ToneCount;
                var outer = distance < 0 ? 1.7 : 7.5;
                // Smoothstep from distance 22 to 28 brings the wide glow to zero at the band's
                // outer cut.
                var fade = Math.Clamp((28 - distance) / 6, 0, 1);
                fade = fade * fade * (3 - 2 * fade);
                var soft = .65 * Math.Exp(-distance * distance / (2 * outer * outer)) * fade;
                var core = .8 * Math.Exp(-distance * distance / (2 * .8 * .8));
                field.Add(new(((py * width) + px) * 4, (int)tone % ToneCount,
                    (float)(tone - Math.Floor(tone)), (float)soft, (float)core));
            }
        }

        _edge = [.. field];
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!IsVisible || ActualWidth < 116 || ActualHeight < 116) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Rebuilds only when size or DPI changes; otherwise the cached field is reused.
        if (_bitmap is null || _width != ActualWidth || _height != ActualHeight ||
            _scaleX != dpi.DpiScaleX || _scaleY != dpi.DpiScaleY)
            BuildField(dpi.DpiScaleX, dpi.DpiScaleY);
        // Resampled every render because Phase and Intensity change each tick.
        for (var index = 0; index < ToneCount; index++)
            _tones[index] = Sample(index / (double)ToneCount);
        foreach (var pixel in _edge)
        {
            double Mix(byte first, byte second)
            {
                return first + (second - first) * pixel.Mix;
            }

            var left = _tones[pixel.Tone];
            var right = _tones[(pixel.Tone + 1) % ToneCount];
            var alpha = Mix(left.A, right.A) / 255;
            var fill = Math.Min(1, alpha * (pixel.Soft + pixel.Core));
            var highlight = .09 * pixel.Core;
            var final = Math.Min(1, fill + highlight);
            var offset = pixel.Offset;
            // Each channel is capped at alpha × 255 because Pbgra32 is premultiplied and a channel
            // must not exceed alpha; 242, 244 and 250 add a near-white highlight on the core line.
            _pixels[offset] = (byte)Math.Clamp(Mix(left.B, right.B) * fill + 242 * highlight, 0, final * 255);
            _pixels[offset + 1] = (byte)Math.Clamp(Mix(left.G, right.G) * fill + 244 * highlight, 0, final * 255);
            _pixels[offset + 2] = (byte)Math.Clamp(Mix(left.R, right.R) * fill + 250 * highlight, 0, final * 255);
            _pixels[offset + 3] = (byte)(final * 255);
        }

        _bitmap.WritePixels(new(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight), _pixels, _bitmap.PixelWidth * 4, 0);
        dc.DrawImage(_bitmap, new(0, 0, ActualWidth, ActualHeight));
    }

    private void ReleaseFrame()
    {
        _bitmap = null;
        _pixels = [];
        _edge = [];
    }

    public void Dispose()
    {
        _timer.Stop();
        ReleaseFrame();
        // Unsubscribing from the static event releases the reference it holds to this instance.
        SystemParameters.StaticPropertyChanged -= SystemChanged;
    }

    /// <summary>
    /// At is the lobe center as a fraction of the perimeter, Drift its swing, Width its Gaussian
    /// spread in the same units.
    /// </summary>
    private sealed record Lobe(
        double At, double Drift, double Phase, double Width, double R, double G, double B);

    private readonly record struct
        EdgePixel(int Offset, int Tone, float Mix, float Soft, float Core);

    private static readonly Lobe[] Lobes =
    [
        new(.055, .13, .15, .085, 242, 153, 218),
        new(.28, .11, 2.6, .095, 150, 151, 251),
        new(.47, .10, 4.1, .09, 102, 213, 245),
        new(.70, .15, 1.55, .115, 134, 131, 255),
        new(.925, .09, 4.85, .075, 208, 158, 243)
    ];

    private const int ToneCount = 128;
}
