/*
 * Win32 calls the overlay windows and their self-checks use: physical-pixel window bounds and
 * placement, monitor work areas and screen size, extended styles (click-through, no activation),
 * mouse capture, and the raw messages and constants the checks send.
 */
using System.Runtime.InteropServices;
using ElroNix.Core.Presentation;

namespace ElroNix.Windows.Overlay;

internal static class NativeWindows
{
    internal const int WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, WS_EX_NOACTIVATE = 0x8000000;
    internal const int WM_MOUSEACTIVATE = 0x21, WM_NCHITTEST = 0x84, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202,
        WM_LBUTTONDBLCLK = 0x203, WM_MOUSEMOVE = 0x200, WM_CANCELMODE = 0x1F;
    internal const int MK_LBUTTON = 1, MA_NOACTIVATE = 3;
    const int GWL_EXSTYLE = -20, GA_ROOT = 2, DWMWA_CLOAKED = 14, HORZSIZE = 4, VERTSIZE = 6;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, MONITOR_DEFAULTTONEAREST = 2;
    static readonly nint HWND_TOPMOST = -1;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MonitorInfo
    {
        public int Size; public Rect Monitor, Work; public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }
    delegate bool MonitorProc(nint monitor, nint dc, ref Rect rect, nint data);

    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong32(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong32(nint window, int index, int value);
    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")] static extern nuint GetClassLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "GetClassLongW")] static extern uint GetClassLong32(nint window, int index);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromRect(ref Rect rect, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorProc callback, nint data);
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] internal static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] internal static extern nint WindowFromPoint(Point point);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] internal static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] internal static extern nint GetCapture();
    [DllImport("user32.dll")] internal static extern nint SetCapture(nint window);
    [DllImport("user32.dll")] internal static extern bool ReleaseCapture();
    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")] internal static extern int GetMessageTime();
    [DllImport("user32.dll")] internal static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(nint window, ref Point point);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern nint CreateDC(string? driver, string device, string? output, nint mode);
    [DllImport("gdi32.dll")] static extern int GetDeviceCaps(nint dc, int index);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);

    static PixelBounds Bounds(Rect r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

    internal static PixelBounds Bounds(nint window) => GetWindowRect(window, out var r) ? Bounds(r) : default;
    internal static void Place(nint window, PixelBounds b) => SetWindowPos(window, 0, b.X, b.Y, b.Width, b.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    /// <summary>Places the window directly below <paramref name="preceding"/> in the z-order.</summary>
    internal static void PlaceBehind(nint window, nint preceding, PixelBounds b) => SetWindowPos(window, preceding, b.X, b.Y, b.Width, b.Height, SWP_NOACTIVATE);
    internal static void Move(nint window, int x, int y) => SetWindowPos(window, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    /// <summary>Lifts the window to the top of the topmost band without activating it.</summary>
    internal static void RaiseOverlay(nint window) => SetWindowPos(window, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>The extended window styles.</summary>
    internal static int Styles(nint window) => IntPtr.Size == 8 ? (int)GetWindowLongPtr(window, GWL_EXSTYLE) : GetWindowLong32(window, GWL_EXSTYLE);
    static void SetStyles(nint window, int styles)
    {
        if (IntPtr.Size == 8) SetWindowLongPtr(window, GWL_EXSTYLE, styles); else SetWindowLong32(window, GWL_EXSTYLE, styles);
    }
    internal static uint ClassStyle(nint window, int index) => IntPtr.Size == 8 ? (uint)GetClassLongPtr(window, index) : GetClassLong32(window, index);
    /// <summary>Click-through windows pass the mouse to what lies below and never take activation.</summary>
    internal static void InputMode(nint window, bool clickThrough)
    {
        var styles = Styles(window);
        SetStyles(window, clickThrough ? styles | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE : styles & ~(WS_EX_TRANSPARENT | WS_EX_NOACTIVATE));
    }
    internal static void NoActivation(nint window) => SetStyles(window, Styles(window) | WS_EX_NOACTIVATE);

    static PixelBounds? Work(nint monitor)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        return monitor != 0 && GetMonitorInfo(monitor, ref info) ? Bounds(info.Work) : null;
    }
    /// <summary>The work area (screen less taskbars) of the monitor nearest to the window.</summary>
    internal static PixelBounds WorkArea(nint window) => Work(MonitorFromWindow(window, MONITOR_DEFAULTTONEAREST)) ?? default;
    internal static PixelBounds WorkArea(PixelBounds bounds)
    {
        var r = new Rect { Left = bounds.X, Top = bounds.Y, Right = bounds.Right, Bottom = bounds.Y + bounds.Height };
        return Work(MonitorFromRect(ref r, MONITOR_DEFAULTTONEAREST)) ?? default;
    }
    internal static IReadOnlyList<PixelBounds> MonitorWorkAreas()
    {
        var monitors = new List<nint>();
        EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref Rect _, nint _) => { monitors.Add(monitor); return true; }, 0);
        return monitors.Select(Work).OfType<PixelBounds>().ToArray();
    }

    /// <summary>
    /// The window's monitor: work area in DIPs and the physical diagonal in inches (0 when the
    /// display reports no size); null without a window or monitor.
    /// </summary>
    internal static SubtitleScreenMetrics? ScreenMetrics(nint window)
    {
        var monitor = window == 0 ? 0 : MonitorFromWindow(window, MONITOR_DEFAULTTONEAREST);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) return null;
        var scale = Math.Max(96u, GetDpiForWindow(window)) / 96d;
        double diagonal = 0;
        var dc = CreateDC(null, info.Device, null, 0);
        if (dc != 0)
        {
            double width = GetDeviceCaps(dc, HORZSIZE), height = GetDeviceCaps(dc, VERTSIZE);
            DeleteDC(dc);
            if (width > 0 && height > 0) diagonal = Math.Sqrt(width * width + height * height) / 25.4;
        }
        var work = Bounds(info.Work);
        return new SubtitleScreenMetrics(work.Width / scale, work.Height / scale, diagonal);
    }

    /// <summary>
    /// True while the window can be seen: shown, not minimised or cloaked, and its centre not
    /// covered by another window.
    /// </summary>
    internal static bool Drawable(nint window)
    {
        if (window == 0 || !IsWindowVisible(window) || IsIconic(window)) return false;
        if (DwmGetWindowAttribute(window, DWMWA_CLOAKED, out var cloaked, sizeof(int)) >= 0 && cloaked != 0) return false;
        var b = Bounds(window);
        var hit = WindowFromPoint(new Point { X = b.X + b.Width / 2, Y = b.Y + b.Height / 2 });
        return hit != 0 && GetAncestor(hit, GA_ROOT) == window;
    }
}
