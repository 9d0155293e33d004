/*
 * Coordinates three overlay windows: the subtitle display, a status control bar pinned to a marker
 * inside it, and an adjustment halo drawn around it while editing. It feeds them captions, status
 * text and saved placement. The constructor wires window events so that editing toggles the halo,
 * hiding the display hides its companions, and drags on the control bar move the display. Incoming
 * captions pass through a display timeline scoped to the current connection, and a 100 ms
 * background timer expires them until none remain. Placement changes are folded into the held
 * preferences and raised through PreferencesCommitted.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using Application = System.Windows.Application;

namespace ElroNix.Windows.Overlay;

internal sealed class OverlayController : IDisposable
{
    private readonly Window _main;
    /// <summary>
    /// _positioned makes the first Show apply saved or default placement, and later shows only
    /// clamp. _disposed stops drag and positioning handlers from touching windows after Dispose.
    /// </summary>
    private bool _positioned, _disposed;
    internal bool Visible => Display.IsVisible;
    internal SubtitleOverlayWindow Display { get; } = new();
    internal StatusControlWindow Control { get; } = new();
    internal AdjustmentHaloWindow Halo { get; } = new();
    private SubtitlePreferences _preferences = new();
    private string _connection = "";
    /// <summary>
    /// True only in Waiting or Live state with a non-empty connection; NewSubtitle drops every
    /// caption while it is false.
    /// </summary>
    private bool _accepting;
    /// <summary>
    /// Counts receipts per connection. BeginConnection resets it to zero, and it is
    /// pre-incremented, so the first receipt carries 1.
    /// </summary>
    private long _receiptSequence;
    private readonly CaptionDisplayTimeline _displayTimeline = new();
    private readonly DispatcherTimer _captionClock = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Last visible text per sentence id, so a receipt is emitted only when that sentence's text
    /// actually changes.
    /// </summary>
    private readonly Dictionary<string, string> _freshTexts = [];
    /// <summary>
    /// Pointer origin and display bounds captured at drag start. Each move offsets these fixed
    /// bounds by the total pointer delta instead of stepping from the previous move.
    /// </summary>
    private NativeWindows.Point _dragOrigin;
    private PixelBounds _dragBounds;
    /// <summary>
    /// Set once the pointer passes the drag threshold; DragEnded clamps and commits only when it is
    /// set.
    /// </summary>
    private bool _dragMoved;
    internal event Action? VisibilityChanged;
    internal event Action<SubtitlePreferences>? PreferencesCommitted;

    internal OverlayController(Window main, Action start, Action stop, Action exit)
    {
        _main = main;
        // The timer is started when the timeline accepts a caption and stops itself once the
        // timeline is empty.
        _captionClock.Tick += (_, _) => RefreshExpiredCaptions();
        Display.PlacementChanged += PositionControl;
        Display.EditingChanged += editing =>
        {
            Control.SetEditing(editing);
            if (editing) Halo.Show(); else Halo.Hide();
            // Companions are re-shown and realigned after an edit-mode switch only while the
            // display is visible.
            if (Visible) { Control.Show(); PositionControl(); }
        };
        Display.GestureChanged += Halo.Gesture;
        Display.PlacementCommitted += CommitPlacement;
        Display.IsVisibleChanged += (_, _) =>
        {
            if (!Visible) { Control.Hide(); Halo.Hide(); }
            VisibilityChanged?.Invoke();
        };
        Control.EditRequested += Edit;
        Control.DragPreparing += () => { Display.Activate(); PositionControl(); };
        Control.DragStarted += point => { _dragOrigin = point; _dragBounds = NativeWindows.Bounds(Display.Handle); _dragMoved = false; };
        Control.DragMoved += MoveFromStatus;
        Control.DragEnded += () =>
        {
            // A press and release that stays below the threshold never set _dragMoved, so nothing
            // is clamped or committed.
            if (!_dragMoved || _disposed) return;
            _dragMoved = false;
            Halo.Gesture(false);
            Display.ClampToScreen();
            CommitPlacement();
        };
        Control.StartRequested += start;
        Control.StopRequested += stop;
        Control.ExitRequested += exit;
        Control.MainRequested += () =>
        {
            _main.Show();
            if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
            _main.Activate();
        };
    }

    private void MoveFromStatus(NativeWindows.Point point)
    {
        if (_disposed || !Display.IsEditing) return;
        var deltaX = point.X - _dragOrigin.X;
        var deltaY = point.Y - _dragOrigin.Y;
        // Scale relative to 96 DPI, with lower values raised to 96 so the scale is at least 1; 144
        // DPI gives 1.5.
        var scale = Math.Max(96u, NativeWindows.GetDpiForWindow(Display.Handle)) / 96d;
        // Until the drag starts, both axes must stay under the system drag distance scaled by DPI.
        // With a system minimum of 4 and a scale of 1.5, a 5-pixel move is ignored and a 6-pixel
        // move starts the drag.
        if (!_dragMoved && Math.Abs(deltaX) < SystemParameters.MinimumHorizontalDragDistance * scale && Math.Abs(deltaY) < SystemParameters.MinimumVerticalDragDistance * scale) return;
        if (!_dragMoved) { _dragMoved = true; Halo.Gesture(true); }
        NativeWindows.Move(Display.Handle, _dragBounds.X + deltaX, _dragBounds.Y + deltaY);
    }

    internal void Show()
    {
        RefreshExpiredCaptions();
        Display.Show();
        if (!_positioned)
        {
            // Saved left and top restore the whole saved rectangle. Without both values, the
            // display is placed relative to the main window and only the width is applied;
            // clamping runs in both branches.
            if (_preferences.Left is double left && _preferences.Top is double top) { Display.Left = left; Display.Top = top; Display.Width = _preferences.Width; Display.Height = _preferences.Height; Display.ClampToScreen(); }
            else { Display.ResetPosition(new WindowInteropHelper(_main).Handle); Display.Width = _preferences.Width; Display.ClampToScreen(); }
            _positioned = true;
        }
        else Display.ClampToScreen();
        Control.Show(); PositionControl(); VisibilityChanged?.Invoke();
    }
    /// <summary>
    /// Closes the transport menu and leaves edit mode before hiding the windows.
    /// </summary>
    internal void Hide() { Control.TransportMenu.IsOpen = false; Display.SetEditing(false); Control.Hide(); Display.Hide(); VisibilityChanged?.Invoke(); }
    internal void Edit() { Show(); Display.SetEditing(true); }
    /// <summary>
    /// Commits straight away, so the reset position is raised through PreferencesCommitted.
    /// </summary>
    internal void Reset() { Show(); Display.ResetPosition(new WindowInteropHelper(_main).Handle); CommitPlacement(); }
    internal void Captions(IReadOnlyList<CaptionEvent> captions)
    {
        // An empty list clears the timeline and reopens a session for the current connection, if
        // there is one. It then stops the clock and empties the display.
        if (captions.Count == 0)
        {
            _displayTimeline.Clear();
            if (!string.IsNullOrEmpty(_connection)) _displayTimeline.BeginSession(_connection, false);
            _captionClock.Stop();
            Display.SetCaptions([]);
            return;
        }
        // A non-empty list shows the timeline's own captions rather than the passed list.
        Display.SetCaptions(_displayTimeline.Captions);
    }
    /// <summary>
    /// A preview goes straight to the display, bypassing the timeline and the clock.
    /// </summary>
    internal void PreviewCaptions(IReadOnlyList<CaptionEvent> captions) => Display.SetCaptions(captions);
    private void RefreshExpiredCaptions()
    {
        if (_displayTimeline.Expire()) Display.ExpireCaptions();
        if (_displayTimeline.Captions.Count == 0) _captionClock.Stop();
    }
    internal void Preferences(SubtitlePreferences preferences)
    {
        // Bounded values are stored and pushed to both windows, while the double-click and
        // future-light settings are read from the argument as given.
        _preferences = preferences.Bounded(); Display.Preferences(_preferences); Control.PreferencesValue = _preferences;
        Control.DoubleClickAdjust = preferences.DoubleClickAdjust;
        Control.SetFuture(preferences.FutureLightEnabled, preferences.FutureLightSizePercent);
        PositionControl();
    }

    private void CommitPlacement()
    {
        // WidthAutomatic survives only if it was already set and the actual width is within half a
        // unit of the preferred width. With a preferred width of 600, an actual 600.3 keeps it and
        // 640 clears it.
        _preferences = _preferences with { Left = Display.Left, Top = Display.Top, Width = Display.ActualWidth, Height = Display.ActualHeight, WidthAutomatic = _preferences.WidthAutomatic && Math.Abs(Display.ActualWidth - _preferences.Width) < .5 };
        Control.PreferencesValue = _preferences;
        PreferencesCommitted?.Invoke(_preferences);
    }
    internal void BeginConnection(string connection)
    {
        // Clearing the fresh texts lets sentence ids reused by a new connection produce receipts
        // again.
        _connection = connection; _receiptSequence = 0; _freshTexts.Clear();
        _displayTimeline.BeginSession(connection);
        RefreshExpiredCaptions();
        Control.Future.BeginSession(connection);
    }
    internal void NewSubtitle(CaptionEvent caption)
    {
        if (!_accepting || caption.SessionId != _connection) return;
        if (_displayTimeline.Accept(caption)) { Display.SetCaptions(_displayTimeline.Captions); _captionClock.Start(); }
        // Falls back to SourceText when the caption's Text is blank; if both are blank, no receipt
        // is sent.
        var text = string.IsNullOrWhiteSpace(caption.Text) ? caption.SourceText ?? "" : caption.Text;
        if (string.IsNullOrWhiteSpace(text)) return;
        //原文预取、翻译完成和 correction 会多次到达。只有可见文本真正变化时浮光
        //才计数；上限保持小且稳定，避免异常会话无限保存文本。
        if (_freshTexts.TryGetValue(caption.SentenceId, out var previous) && previous == text) return;
        // Once 8192 ids are stored, new ids are ignored but known ids can still update their text.
        if (_freshTexts.Count >= 8192 && !_freshTexts.ContainsKey(caption.SentenceId)) return;
        _freshTexts[caption.SentenceId] = text;
        Control.Future.Receipt(new FutureLightReceipt(_connection, ++_receiptSequence, text, FutureLightVisual.Now));
        Display.Bubble.Receipt();
    }
    internal void State(OverlayState state, bool canPause = false, bool privateBackend = false)
    {
        // The `is` pattern binds before &&, so accepting requires Waiting or Live and a non-empty
        // connection.
        _accepting = state is OverlayState.Waiting or OverlayState.Live && !string.IsNullOrEmpty(_connection);
        var text = state switch { OverlayState.Connecting => "连接中", OverlayState.Waiting => privateBackend ? "等待字幕" : "等待模拟字幕", OverlayState.Live => privateBackend ? "字幕更新" : "模拟字幕更新", OverlayState.Paused => "已暂停，采集与会话均已停止", OverlayState.SilencePaused => "静音已暂停连接，有声音自动继续", OverlayState.WaitingSound => "等待声音，有声音自动继续", OverlayState.Recovering => "正在恢复字幕连接", OverlayState.Warning or OverlayState.Restricted or OverlayState.Stalled => "通信或字幕有延迟，请查看主界面", OverlayState.Stopping => "正在停止", OverlayState.Failed => "出现错误，请查看主界面", _ => "已停止" };
        Display.SetStatus(text, privateBackend);
        var activity = state switch { OverlayState.Failed => SubtitleActivityState.Failed, OverlayState.Connecting or OverlayState.WaitingSound or OverlayState.Recovering => SubtitleActivityState.Connecting, OverlayState.Paused or OverlayState.SilencePaused => SubtitleActivityState.Paused, OverlayState.Warning or OverlayState.Restricted => SubtitleActivityState.Restricted, OverlayState.Stalled => SubtitleActivityState.Stalled, OverlayState.Waiting => SubtitleActivityState.Waiting, OverlayState.Live => SubtitleActivityState.Receiving, _ => SubtitleActivityState.Idle };
        // Waiting and Receiving fall to the default arm, which shows Listening only when a
        // connection is set.
        var lightMode = activity switch { SubtitleActivityState.Idle => FutureLightMode.Off, SubtitleActivityState.Failed => FutureLightMode.Error, SubtitleActivityState.Paused => FutureLightMode.Paused, SubtitleActivityState.Restricted => FutureLightMode.Warning, SubtitleActivityState.Stalled => FutureLightMode.Stalled, SubtitleActivityState.Connecting => FutureLightMode.Idle, _ => string.IsNullOrEmpty(_connection) ? FutureLightMode.Idle : FutureLightMode.Listening };
        // WaitingSound reports Connecting activity, but its light is overridden to Paused.
        if (state == OverlayState.WaitingSound) lightMode = FutureLightMode.Paused;
        Control.SetState(activity, lightMode);
    }
    private void PositionControl()
    {
        // Returns early while the control window has no handle yet.
        if (_disposed || !Visible || Control.Handle == 0) return;
        var bounds = NativeWindows.Bounds(Display.Handle);
        var scale = Math.Max(96u, NativeWindows.GetDpiForWindow(Display.Handle)) / 96d;
        var geometry = Display.Geometry;
        // Marker geometry is scaled from 96-DPI units to pixels and offset from the display's
        // pixel origin.
        NativeWindows.Place(Control.Handle, new PixelBounds(bounds.X + (int)Math.Round(geometry.MarkerX * scale), bounds.Y + (int)Math.Round(geometry.MarkerY * scale), (int)Math.Round(geometry.MarkerWidth * scale), (int)Math.Round(geometry.MarkerHeight * scale)));
        Control.RefreshFutureGeometry();
        if (Display.IsEditing && Halo.Handle != 0)
        {
            // The halo extends 28 units, scaled by DPI, past every side of the display.
            var overflow = (int)Math.Round(28 * scale);
            NativeWindows.Place(Halo.Handle, new PixelBounds(bounds.X - overflow, bounds.Y - overflow, bounds.Width + overflow * 2, bounds.Height + overflow * 2));
        }
        //显式抬到字幕窗口之上，避免它把控制条位置盖住；不再跟随激活前台窗口。
        if (Display.IsEditing) NativeWindows.RaiseOverlay(Control.Handle);
    }
    public void Dispose()
    {
        // A second call returns without doing anything.
        if (_disposed) return; _disposed = true;
        _captionClock.Stop();
        _displayTimeline.Clear();
        Halo.Shutdown(); Control.Shutdown(); Display.Shutdown();
    }
}
