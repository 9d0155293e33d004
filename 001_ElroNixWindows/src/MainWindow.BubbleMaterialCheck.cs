using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using ElroNix.Core.Accounts;
using ElroNix.Core.Audio;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Development;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private LiveTranslationController _live;
    private LiveStreamSnapshot _lastLive;
    private int _liveGeneration;
    private Func<LiveTranslationController, CancellationToken, Task> _validationLiveSource;
    private string _maintenanceValidationOutput;
    private SubtitlePreferenceFile _preferenceFile;
    private SubtitleSessionLibrary _historyLibrary;
    private bool _preferencesReady;
    private bool _applyingRecommendation;
    private SubtitleScreenMetrics _recommendationScreen;
    private DispatcherTimer _preferenceSave;
    private bool _privateMode;
    private bool _backendModeReady;
    private bool _publicMode;
    private PublicBackendConnection _publicConnection;
    private AccountClient _mockAccount;
    private PrivateTranslationConnection _privateConnection;
    private CancellationTokenSource _privateConnectCancellation;
    private Task _privateConnectTask;
    private DispatcherTimer _privateWatch;
    private BackendEndpoint _validationPrivateEndpoint;
    private bool _validationPrivateUsable;
    private PrivateAccountWindow _privateWindow;
    private StartupRegistration _startupRegistration;
    private SystemTrayIcon _tray;
    private bool _exitRequested;
    private bool _validateTrayClose;
    private OverlayController _overlay;
    private GlobalHotkeys _hotkeys;
    private PcmPlaybackCursor _fixedCursor;
    private bool _paused;
    private bool _pauseRequested;
    private bool _commandBusy;
    private bool _stopping;
    private long _sentBeforeRun;
    private long _forwardedBeforeRun;
    private OverlayState _overlayState;
    private LocalMockBackend _backend;
    private AccountClient _account;
    private CredentialTokenStore _tokenStore;
    private bool _restored;
    private bool _restoreRotated;
    private int _activations;
    private TranslationSession _session;
    private CancellationTokenSource _feedCancellation;
    private Task _run;
    private Task _startup;
    private bool _busy;
    private bool _closing;
    private bool _canClose;
    private int _captionEvents;
    private bool _refreshingDevices;
    private long _lastSentAudioMs;
    private TaskCompletionSource _audioStarted;
    private readonly AccountLoginWindow _loginWindow;
    private bool _codeSent;

private async Task BubbleMaterialValidationAsync(string output)
{
        if (!IsValidation)
    {
        throw new InvalidOperationException("An isolated bubble profile is required.");
    }

        var before = Argument("--bubble-material-phase") == "before";
    var checks = new List<string>();

    void Check(bool passed, string name)
    {
        checks.Add(passed ? name : throw new Exception("Bubble material check failed: " + name));
    }

    _overlay.Hide();
    _overlay.Preferences(new SubtitlePreferences
    {
        FontSize = 20,
        Width = 900,
        Height = 230,
        Rows = 3,
        Opacity = .55,
        FutureLightEnabled = true
    }.WithFutureLightSize(125));

    _overlay.Show();
    _overlay.State(OverlayState.Stopped, false, false);
    string[] lines =
    {
        "正常字幕：文字后方更深，外围自然变浅。",
        "短行保留原有留白。",
        "Windows 字体、行距和宽度逻辑保持不变。"
    };
    _overlay.PreviewCaptions(lines.Select((text, i) => new CaptionEvent(
        "bubble-material",
        i.ToString(),
        text,
        true)).ToArray());

    await Task.Delay(2_000);
    _overlay.Display.UpdateLayout();
    var overlay = _overlay.Display;
    var bubble = overlay.Bubble;

    Check(overlay.VisibleLines.Count == 3 && overlay.VisibleLines.Select(x => x.Text).SequenceEqual(lines),
        "same_three_original_lines");
    Check(overlay.SubtitleFontSize == 20 && overlay.Width == 900 && !overlay.IsEditing,
        "normal_windows_font_width_and_mode");

    var dpi = VisualTreeHelper.GetDpi(overlay);
    var field = bubble.ContrastSnapshot;
    var pixels = new byte[field.PixelWidth * field.PixelHeight * 4];
    field.CopyPixels(pixels, field.PixelWidth * 4, 0);
    byte Alpha(double dipX, double dipY)
    {
        var x = (int)Math.Round(dipX * dpi.DpiScaleX);
        var y = (int)Math.Round(dipY * dpi.DpiScaleY);
        return pixels[((y * field.PixelWidth) + x) * 4 + 3];
    }

    var outer = Alpha(20, 45);
    var peak = Alpha(55, 45);
    if (!before)
    {
        Check(outer > 0 && outer < peak,
            "blur_is_present_outside_row_field_and_deepens_toward_text");
    }

    if (!before)
    {
    // Native 1x/1.25x/1.5x/2x proof of the eleven-DIP falloff.
    foreach (var scale in new[] { 1.0, 1.25, 1.5, 2.0 })
    {
        var mapping = SubtitleBubbleVisual.CreateContrast(new[] { 240.0 }, 100, scale, scale);
        var scaledPixels = new byte[mapping.PixelWidth * mapping.PixelHeight * 4];
        mapping.CopyPixels(scaledPixels, mapping.PixelWidth * 4, 0);
        var tail = scaledPixels[(((int)(84 * scale) * mapping.PixelWidth) + (int)(10 * scale)) * 4 + 3];
        Check(tail is > 10 and < 40,
            "eleven_dip_gaussian_tail_at_dpi_" + (96 * scale).ToString());
    }
    using var transparent = new SubtitleBubbleVisual();
    transparent.Configure(402, 92, new[] { 380.0, 180.0, 386.0 }, 28, 0);
        transparent.Measure(new Size(402, 92));
        transparent.Arrange(new Rect(0, 0, 402, 92));
    var transparentTarget = new RenderTargetBitmap(402, 92, 96, 96, PixelFormats.Pbgra32);
        transparentTarget.Render(transparent);
    var transparentPixels = new byte[402 * 92 * 4];
    transparentTarget.CopyPixels(transparentPixels, 402 * 4, 0);
    Check(Enumerable.Range(0, transparentPixels.Length / 4).All(i => transparentPixels[i * 4 + 3] == 0),
        "zero_opacity_removes_all_material_including_upper_highlight");
    }

    // Checkerboard is a fixed owned background, not a desktop capture.
    var canvas = new DrawingVisual();
    using (var drawing = canvas.RenderOpen())
    {
        for (var y = 0; y < overlay.ActualHeight; y += 24)
        for (var x = 0; x < overlay.ActualWidth; x += 24)
        {
            drawing.DrawRectangle(
                new SolidColorBrush(((x / 24) + (y / 24)) % 2 == 0
                    ? Color.FromRgb(157, 183, 190)
                    : Color.FromRgb(111, 145, 156)),
                null,
                new Rect(x, y, 24, 24));
        }

        drawing.DrawRectangle(
                new VisualBrush((Visual)overlay.Content),
            null,
            new Rect(0, 0, overlay.ActualWidth, overlay.ActualHeight));
    }

    var target = new RenderTargetBitmap(
        (int)Math.Ceiling(overlay.ActualWidth * dpi.DpiScaleX),
        (int)Math.Ceiling(overlay.ActualHeight * dpi.DpiScaleY),
        dpi.PixelsPerInchX,
        dpi.PixelsPerInchY,
        PixelFormats.Pbgra32);
    target.Render(canvas);
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(target));
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
    using (var stream = File.Create(output))
    {
        encoder.Save(stream);
    }

    var text = (FrameworkElement)overlay.FindName("LinesControl");
    var foregroundOpacity = text.Opacity;
    Check(foregroundOpacity == 1,
        "background_transparency_never_fades_text_container");

    var geometry = overlay.Geometry;
    var geometrySummary = new
    {
        passed = true,
        version = ProductBrand.Version,
        phase = before ? "before" : "after",
        checks,
        lines,
        fontFamily = overlay.FontFamily.Source,
        fontSize = overlay.SubtitleFontSize,
        lineHeight = overlay.SubtitleLineHeight,
        width = overlay.Width,
        geometry,
        lineWidths = overlay.VisibleLines.Select(x => x.CaptureWidth).ToArray(),
        probeY = 45,
        referenceRatio = 0.763888888888889,
        foregroundOpacity,
        dpi = dpi.PixelsPerInchX,
        method = "actual WPF overlay visual composited over fixed owned checkerboard at native DPI",
        outerAlpha = outer,
        peakAlpha = peak,
        errorCount = 0,
        warningCount = 0
    };
    File.WriteAllText(output + ".bubble.json",
        JsonSerializer.Serialize(geometrySummary, new JsonSerializerOptions { WriteIndented = true }));
    File.WriteAllText(output + ".passed", "Native normal bubble material validation passed.");
    Close();
}

    private static void SaveBitmap(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }
    }

    private static void SaveBackgroundSheet(List<(string Label, BitmapSource Image)> images, string path)
    {
        var sheet = new DrawingVisual();
        using (var drawing = sheet.RenderOpen())
        {
            for (var row = 0; row < images.Count; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    var x = column * 180;
                    var y = row * 75;
                    SolidColorBrush background = column switch
                    {
                        0 => Brushes.White,
                        1 => new SolidColorBrush(Color.FromRgb(9, 14, 19)),
                        _ => new SolidColorBrush(Color.FromRgb(122, 156, 163))
                    };
                    drawing.DrawRectangle(background, null, new Rect(x, y, 180, 75));
                    if (column == 2)
                    {
                        for (var stripe = 0; stripe < 180; stripe += 24)
                        {
                            drawing.DrawLine(
                                new Pen(new SolidColorBrush(Color.FromRgb(196, 179, 148)), 5),
                                new Point(x + stripe, y),
                                new Point(x + stripe + 30, y + 75));
                        }
                    }

                    var label = new FormattedText(
                        images[row].Label,
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"),
                        10,
                        column == 1 ? Brushes.White : Brushes.Black,
                        1);
                    drawing.DrawText(label, new Point(x + 5, y + 3));
                    var image = images[row].Image;
                    drawing.DrawImage(image, new Rect(x + 18, y + 17, image.PixelWidth, image.PixelHeight));
                }
            }
        }

        var bitmap = new RenderTargetBitmap(540, 75 * images.Count, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(sheet);
        SaveBitmap(bitmap, path);
    }
}
