/*
 * The notification-area icon (Shell_NotifyIcon on the owner window): a click restores the main
 * window, the right-click menu restores or exits. The icon is added again when Explorer restarts.
 * Disposing removes it and frees the icon handle; Disposed, RemovalConfirmed and IconReleased
 * report what that cleanup achieved.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ElroNix.Platform.Windows;

public sealed class SystemTrayIcon : IDisposable
{
    private const uint NimAdd = 0, NimDelete = 2, NifMessage = 1, NifIcon = 2, NifTip = 4;
    private const int CallbackMessage = 0x8000 + 0x45, WmLButtonUp = 0x202, WmLButtonDblClk = 0x203, WmRButtonUp = 0x205, WmNull = 0;
    private const uint MfString = 0, MfSeparator = 0x800, TpmReturnCmd = 0x100, TpmRightButton = 0x2, TpmNoNotify = 0x80;
    private const int CommandRestore = 1, CommandExit = 2, SmCxSmIcon = 49, SmCySmIcon = 50;
    private static readonly uint TaskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private readonly nint _window, _icon;
    private readonly HwndSource _source;
    private readonly Action _restore, _exit;

    public bool Registered { get; private set; }
    public bool Disposed { get; private set; }
    public bool RemovalConfirmed { get; private set; }
    public bool IconReleased { get; private set; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size; public nint Window; public uint Id, Flags, CallbackMessage; public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags; public Guid Item; public nint BalloonIcon;
    }
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)] private static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern nint CreateIconFromResourceEx(ref byte bits, uint size, bool icon, uint version, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint parameters);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    public SystemTrayIcon(System.Windows.Window owner, Action restore, Action exit)
    {
        _restore = restore; _exit = exit;
        _window = new WindowInteropHelper(owner).EnsureHandle();
        _icon = LoadIcon();
        _source = HwndSource.FromHwnd(_window);
        _source.AddHook(Hook);
        Registered = ShellNotifyIcon(NimAdd, ref Data(NifMessage | NifIcon | NifTip));
    }

    private NotifyIconData _data;
    private ref NotifyIconData Data(uint flags)
    {
        _data = new NotifyIconData
        {
            Size = Marshal.SizeOf<NotifyIconData>(), Window = _window, Id = 1, Flags = flags, CallbackMessage = CallbackMessage,
            Icon = _icon, Tip = "ElroNix 实时字幕", Info = "", InfoTitle = ""
        };
        return ref _data;
    }

    /// <summary>The program icon (the ICO resource's first image) at the small-icon size.</summary>
    private static nint LoadIcon()
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/ElroNix.Windows;component/Assets/ElroNix.ico")).Stream;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var ico = memory.ToArray();
        var size = BitConverter.ToInt32(ico, 6 + 8);
        var offset = BitConverter.ToInt32(ico, 6 + 12);
        return CreateIconFromResourceEx(ref ico[offset], (uint)size, true, 0x00030000, GetSystemMetrics(SmCxSmIcon), GetSystemMetrics(SmCySmIcon), 0);
    }

    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (Disposed) return 0;
        if (message == TaskbarCreated && TaskbarCreated != 0) Registered = ShellNotifyIcon(NimAdd, ref Data(NifMessage | NifIcon | NifTip));
        if (message != CallbackMessage) return 0;
        handled = true;
        switch ((int)(lParam.ToInt64() & 0xffff))
        {
            case WmLButtonUp or WmLButtonDblClk: _restore(); break;
            case WmRButtonUp: ShowMenu(); break;
        }
        return 0;
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        try
        {
            AppendMenu(menu, MfString, CommandRestore, "显示主窗口");
            AppendMenu(menu, MfSeparator, 0, null);
            AppendMenu(menu, MfString, CommandExit, "退出 ElroNix");
            GetCursorPos(out var point);
            // The menu closes on an outside click only while its window is in the foreground.
            SetForegroundWindow(_window);
            var command = TrackPopupMenuEx(menu, TpmReturnCmd | TpmRightButton | TpmNoNotify, point.X, point.Y, _window, 0);
            PostMessage(_window, WmNull, 0, 0);
            if (command == CommandRestore) _restore();
            else if (command == CommandExit) _exit();
        }
        finally { DestroyMenu(menu); }
    }

    public void Dispose()
    {
        if (Disposed) return;
        Disposed = true;
        _source.RemoveHook(Hook);
        RemovalConfirmed = ShellNotifyIcon(NimDelete, ref Data(0));
        Registered = false;
        IconReleased = _icon != 0 && DestroyIcon(_icon);
    }
}
