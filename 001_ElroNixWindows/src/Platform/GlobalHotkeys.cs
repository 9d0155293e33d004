/*
 * System-wide hotkeys registered on the owner window: Ctrl+Alt+P pauses or resumes, Ctrl+Alt+E
 * adjusts the caption overlay, Ctrl+Alt+H shows or hides it. A key another program holds is listed
 * in Unavailable; the rest keep working.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ElroNix.Platform.Windows;

public sealed class GlobalHotkeys : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000;
    private readonly nint _window;
    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = [];
    private readonly List<string> _unavailable = [];
    private bool _disposed;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);

    public GlobalHotkeys(System.Windows.Window owner, Action togglePause, Action editOverlay, Action toggleOverlay)
    {
        _window = new WindowInteropHelper(owner).EnsureHandle();
        _source = HwndSource.FromHwnd(_window);
        _source.AddHook(Hook);
        Register(4101, 'P', "Ctrl+Alt+P（暂停/继续）", togglePause);
        Register(4102, 'E', "Ctrl+Alt+E（调整字幕）", editOverlay);
        Register(4103, 'H', "Ctrl+Alt+H（显示/隐藏字幕）", toggleOverlay);
    }

    /// <summary>The keys that could not be registered, as shown to the user.</summary>
    public IReadOnlyList<string> Unavailable => _unavailable;

    public bool Registered(int id) => _actions.ContainsKey(id);

    private void Register(int id, char key, string name, Action action)
    {
        if (RegisterHotKey(_window, id, ModControl | ModAlt | ModNoRepeat, key)) _actions[id] = action;
        else _unavailable.Add(name);
    }

    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotkey && _actions.TryGetValue((int)wParam, out var action)) { handled = true; action(); }
        return 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var id in _actions.Keys) UnregisterHotKey(_window, id);
        _actions.Clear();
        _source.RemoveHook(Hook);
    }
}
