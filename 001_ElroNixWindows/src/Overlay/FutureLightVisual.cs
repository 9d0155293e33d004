using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ElroNix.Windows.Overlay;

/// <summary>
/// Optimized single visual bridge composited inside the existing Overlay.
/// WPF never measures the generated effect; model geometry is its exact size.
/// </summary>
internal sealed class FutureLightVisual : FrameworkElement, IDisposable {
    private readonly DispatcherTimer _timer;
    internal readonly Core.Presentation.FutureLightMotion Motion = new(Now, null);
    private readonly SemaphoreSlim _gpuGate = new(1);
    private FutureLightRenderer? _renderer;
    private BitmapSource? _image;
    private bool _enabled;
    private bool _working;
    private bool _redraw;
    private bool _disposed;

    private Core.Presentation.FutureLightSample _drawn = new();
    private bool _geometryDirty = true;
    private bool _rebuildAttempted;
    private Core.Presentation.FutureLightSample? _lastStatic;
    private bool _hostAvailable = true;
    private int _generation;
    private Rect _imageRect;
    private bool? _validationReduced;

    internal Core.Presentation.FutureLightPixelGrid LastGrid { get; private set; }
    internal long ClockTicks { get; private set; }
    internal long SubmittedFrames { get; private set; }
    internal bool FrameInFlight => _working;
    internal bool RenderingUnavailable { get; private set; }
    internal string? RenderFailure { get; private set; }
    internal bool ClockRunning => _timer.IsEnabled;
    internal bool HasFrame => _image is not null;
    internal static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    internal bool Reduced => _validationReduced ?? (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast);
    internal void ValidationReduced(bool? value) {
        if (!((App)System.Windows.Application.Current).Profile.StartsWith("validation-", StringComparison.Ordinal)) throw new InvalidOperationException("Static motion fixture requires isolated validation.");
        _validationReduced = value; _lastStatic = null; UpdateLifetime(); }

    internal FutureLightVisual() {
        Width = 44;
        Height = 20;
        IsHitTestVisible = false;
        // Native timing is normalized in the model but displayed at 30 updates
        // per second. A completed-frame gate prevents queue buildup when the
        // GPU update is temporarily slower.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1.0 / 30) };
        _timer.Tick += Tick;
        IsVisibleChanged += (_, _) => UpdateLifetime();
        SystemParameters.StaticPropertyChanged += SystemChanged;
    }

    internal void Enable(bool enabled) {
        if (enabled && !_enabled) { RenderingUnavailable = false; _rebuildAttempted = false; }
        _enabled = enabled;
        UpdateLifetime();
    }

    /// <summary>Apply the configured size percentage.</summary>
    internal void SetSize(int percent) {
        // The percentage sets the GPU drawing object size exactly. WPF
        // allocates no outer layout rectangle.
        var width = Core.Presentation.FutureLightLayout.Width(percent); var height = Core.Presentation.FutureLightLayout.Height(percent);
        if (Width == width && Height == height) return;
        Width = width; Height = height; _geometryDirty = true; _generation++; UpdateLifetime();
    }

    /// <summary>Called by Overlay when its host region becomes available or unavailable.</summary>
    internal void HostAvailable(bool available) {
        if (_hostAvailable == available) return;
        _hostAvailable = available;
        UpdateLifetime();
    }

    /// <summary>Resolve final layout rectangles when no synchronized frame exists.</summary>
    internal void RefreshGeometry() {
        if (_disposed || !_enabled || !IsVisible) return;
        if (CurrentGrid() == LastGrid && !_geometryDirty) return;
        _geometryDirty = true;
        if (!_timer.IsEnabled) DrawFrame();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) {
        base.OnDpiChanged(oldDpi, newDpi);
        _geometryDirty = true; _generation++; UpdateLifetime();
    }

    private Core.Presentation.FutureLightPixelGrid CurrentGrid() {
        var dpi = VisualTreeHelper.GetDpi(this);
        var origin = PointToScreen(new Point(0, 0));
        return Core.Presentation.FutureLightPixelGrid.Calculate(Width, Height, dpi.DpiScaleX, dpi.DpiScaleY, origin.X, origin.Y);
    }

    internal void Configure(Core.Presentation.FutureLightMode mode) { Motion.Advance(Now, Reduced); Motion.SetMode(mode); UpdateLifetime(); }
    internal void BeginSession(string id) { Motion.Advance(Now, Reduced); Motion.BeginSession(id); }
    internal void Receipt(Core.Presentation.FutureLightReceipt receipt) { Motion.Advance(Now, Reduced); Motion.Subtitle(receipt); UpdateLifetime(); }

    // SPI_SETCLIENTAREAANIMATION and high contrast must change behavior live,
    // not only on the next document session.
    private void SystemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) =>
        Dispatcher.BeginInvoke(UpdateLifetime);

    private void UpdateLifetime() {
        if (_disposed) return;
        if (!_enabled || !IsVisible || !_hostAvailable) {
            _timer.Stop(); _generation++; _image = null; _lastStatic = null; _geometryDirty = true; InvalidateVisual(); ReleaseRendererAsync(); return;
        }
        // Reduced animation and high contrast use one representative static
        // image at subtitle receipt and on geometry/lifetime changes. No timer,
        // phase advance, pulse, rainbow rotation, or recurring redraw exists.
        if (!Reduced && !Motion.SettledIdle && !RenderingUnavailable) {
            if (!_timer.IsEnabled) { DrawFrame(); _timer.Start(); }
            _lastStatic = null;
            return;
        }
        _timer.Stop();
        var sample = RenderSample();
        if (_image is null || _geometryDirty || _lastStatic != sample) {
            _lastStatic = sample; DrawFrame();
        }
    }

    private void Tick(object? sender, EventArgs e) {
        ClockTicks++;
        if (!_hostAvailable || !IsVisible) { UpdateLifetime(); return; }
        Motion.Advance(Now, Reduced);
        DrawFrame();
        if (Motion.SettledIdle || Reduced) _timer.Stop();
    }

    private async void DrawFrame() {
        if (_working) { _redraw = true; return; }
        if (!_enabled || !IsVisible || !_hostAvailable || _disposed || RenderingUnavailable) return;
        _working = true;
        var generation = _generation;
        var grid = CurrentGrid();
        var sample = RenderSample();
        await _gpuGate.WaitAsync();
        try {
            // Direct3D bitmap rendering runs entirely off the UI/input
            // dispatcher. The only handoff is one immutable frame.
            var frame = await Task.Run(() => { _renderer ??= new FutureLightRenderer(); return _renderer.Render(sample, grid); });
            SubmittedFrames++;
            if (generation != _generation || _disposed || !_enabled || !IsVisible || !_hostAvailable) return; // stale or disabled after completion
            _image = frame;
            _drawn = sample;
            LastGrid = grid;
            _geometryDirty = false;
            _imageRect = new Rect(grid.OffsetX, grid.OffsetY, frame.PixelWidth / grid.ScaleX, frame.PixelHeight / grid.ScaleY);
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            InvalidateVisual();
        } catch (Exception error) {
            // Only rendering availability changes; other application state
            // remains intact.
            RenderFailure = $"{error.GetType().Name}/{error.HResult:X8}";
            _renderer?.Dispose(); _renderer = null;
            if (!_rebuildAttempted) { _rebuildAttempted = true; _generation++; return; }
            RenderingUnavailable = true;
            _timer.Stop(); _image = null; InvalidateVisual();
        } finally {
            _gpuGate.Release();
            _working = false;
            // A geometry update or a draw requested mid-frame must redraw as soon
            // as the current frame completes, without re-entering the timer.
            var redraw = _redraw; _redraw = false;
            if ((redraw || generation != _generation) && !_disposed && _enabled && IsVisible && _hostAvailable && !_timer.IsEnabled) _ = Dispatcher.InvokeAsync(DrawFrame);
        }
    }

    private Core.Presentation.FutureLightSample RenderSample() {
        if (!Reduced) return Motion.Sample;
        var preset = Core.Presentation.FutureLightSample.Preset(Motion.Mode);
        // Reduced motion uses the static preset for the current mode.
        return preset with { Phase = Motion.Sample.Phase, Logo = Motion.Mode == Core.Presentation.FutureLightMode.Logo ? 1 : 0 };
    }

    /// <summary>Release the renderer once no frame is in flight.</summary>
    private async Task ReleaseRendererAsync() {
        await _gpuGate.WaitAsync();
        try { _renderer?.Dispose(); _renderer = null; }
        finally { _gpuGate.Release(); }
    }

    protected override void OnRender(DrawingContext drawing) {
        if (_image is not null) drawing.DrawImage(_image, _imageRect);
        if (RenderingUnavailable)
            drawing.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(80, 42, 54, 66)), null, new Rect(0, 0, Width, Height), Height / 2, Height / 2);
        if (_drawn.LogoOpacity <= .001 && !RenderingUnavailable) return;
        FutureLightWordmark.Draw(drawing, Width, Height, RenderingUnavailable ? 1.0 : _drawn.LogoOpacity);
    }

    /// <summary>Shutdown barrier that waits for any in-flight frame and releases the renderer.</summary>
    internal Task DrainRendererAsync() => ReleaseRendererAsync();

    public void Dispose() {
        if (_disposed) return;
        _disposed = true; _enabled = false; _generation++;
        _timer.Stop(); SystemParameters.StaticPropertyChanged -= SystemChanged;
        _ = ReleaseRendererAsync();
    }
}
