/*
 * Hosts the halo in a borderless, transparent, topmost window that is not activated on show and
 * stays off the taskbar; the halo starts and stops with the window's visibility, and its state is
 * exposed read-only.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElroNix.Windows.Overlay;

internal sealed class AdjustmentHaloWindow : Window
{
    private readonly AdjustmentHaloVisual _visual = new();

    internal nint Handle => new WindowInteropHelper(this).Handle;

    internal AdjustmentHaloWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Title = "ElroNix 字幕调整光晕";
        Content = _visual;
        Icon = ProductBrand.WindowIcon;
        // Runs once the native handle exists, since Handle is zero before SourceInitialized.
        SourceInitialized += (_, _) => NativeWindows.InputMode(Handle, true);
        IsVisibleChanged += (_, _) => _visual.Active(IsVisible);
    }

    internal void Gesture(bool dragging) => _visual.Dragging = dragging;

    internal bool ClockRunning => _visual.ClockRunning;

    internal double Phase => _visual.Phase;

    internal BitmapSource? Frame => _visual.Frame;

    internal double Intensity => _visual.Intensity;

    /// <summary>
    /// Disposes the halo first so its timer and static subscription end before the window closes.
    /// </summary>
    internal void Shutdown()
    {
        _visual.Dispose();
        Close();
    }
}
