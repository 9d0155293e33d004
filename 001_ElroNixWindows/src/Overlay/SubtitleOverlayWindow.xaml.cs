/*
 * The subtitle overlay window keeps the current captions and preferences, and lays them out with
 * SubtitleLineLayout and SubtitleLayoutGeometry. It places the text and its bubble on a canvas and
 * raises PlacementChanged after each layout. A Win32 message hook keeps the window from taking
 * activation while it is not being edited. In edit mode the same hook turns the 8-pixel border
 * into resize areas and reports move and resize gestures through GestureChanged and
 * PlacementCommitted. Closing only hides the window; Shutdown must be called to really close it.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using Media = System.Windows.Media;
using WPF = System.Windows;

namespace ElroNix.Windows.Overlay;

public partial class SubtitleOverlayWindow
{
    private HwndSource? _source;
    /// <summary>
    /// Set only by Shutdown. It lets OnClosing finish a real close and stops ClampToScreen from
    /// running during teardown.
    /// </summary>
    private bool _shutdown;
    public bool IsEditing { get; private set; }
    private IReadOnlyList<CaptionEvent> _captions = Array.Empty<CaptionEvent>();
    private SubtitlePreferences _preferences = new();
    internal SubtitleGeometry Geometry { get; private set; } = SubtitleLayoutGeometry.Calculate(720, 200, 34, 3, 1, false, 100);
    private bool _future;
    /// <summary>
    /// Bumped by every SetCaptions and ExpireCaptions. A fade that completes after newer captions
    /// have arrived then finds a different value and does not clear them.
    /// </summary>
    private int _captionVisualRevision;
    /// <summary>
    /// Each change of the font size lays the lines out again. The null check covers changes made
    /// before InitializeComponent has created LinesControl.
    /// </summary>
    public static readonly DependencyProperty SubtitleFontSizeProperty = DependencyProperty.Register(
        nameof(SubtitleFontSize), typeof(double), typeof(SubtitleOverlayWindow),
        new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsMeasure,
            (window, _) => { if (((SubtitleOverlayWindow)window).LinesControl is not null) ((SubtitleOverlayWindow)window).RefreshLines(); }));
    public static readonly DependencyProperty SubtitleLineHeightProperty = DependencyProperty.Register(
        nameof(SubtitleLineHeight), typeof(double), typeof(SubtitleOverlayWindow), new FrameworkPropertyMetadata(26.0));
    public double SubtitleFontSize => (double)GetValue(SubtitleFontSizeProperty);
    public double SubtitleLineHeight => (double)GetValue(SubtitleLineHeightProperty);
    internal IntPtr Handle => new WindowInteropHelper(this).Handle;
    internal IReadOnlyList<SubtitleVisualLine> VisibleLines => LinesControl.Items.Cast<SubtitleVisualLine>().ToArray();
    public event Action? PlacementChanged;
    public event Action<bool>? EditingChanged;
    internal event Action<bool>? GestureChanged;
    internal event Action? PlacementCommitted;
    internal event Action? ScreenChanged;
    public SubtitleOverlayWindow()
    {
        InitializeComponent();
        Icon = ProductBrand.WindowIcon;
    }
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _source = HwndSource.FromHwnd(Handle);
        _source.AddHook(Hook);
        NativeWindows.InputMode(Handle, true);
    }
    internal void SetCaptions(IReadOnlyList<CaptionEvent> captions)
    {
        _captionVisualRevision++;
        // Passing a null animation stops any running fade. Opacity is then put back to 1, so new
        // captions never show at a faded level.
        LinesControl.BeginAnimation(OpacityProperty, null);
        Bubble.BeginAnimation(OpacityProperty, null);
        LinesControl.Opacity = Bubble.Opacity = 1;
        _captions = captions; RefreshLines();
    }
    internal void ExpireCaptions()
    {
        // Without visibility, client-area animation or normal contrast, captions are cleared at
        // once instead of fading.
        if (!IsVisible || !WPF.SystemParameters.ClientAreaAnimation || WPF.SystemParameters.HighContrast)
        { SetCaptions(Array.Empty<CaptionEvent>()); return; }
        var revision = ++_captionVisualRevision;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150)) { FillBehavior = FillBehavior.HoldEnd };
        // Captions are cleared only if no other caption change has happened during the 150 ms
        // fade.
        fade.Completed += (_, _) => { if (revision == _captionVisualRevision) SetCaptions(Array.Empty<CaptionEvent>()); };
        LinesControl.BeginAnimation(OpacityProperty, fade);
        Bubble.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150)));
    }
    internal void SetStatus(string text, bool privateBackend = false) => StatusText.Text = (privateBackend ? "真实后台 · " : "本地模拟 · ") + text;
    /// <summary>
    /// Font sizes are held to 14–32, whether they come from preferences or from direct calls.
    /// </summary>
    internal void SetFontSize(double size) => SetValue(SubtitleFontSizeProperty, Math.Clamp(size, 14, 32));
    internal void Preferences(SubtitlePreferences preferences)
    {
        _preferences = preferences;
        _future = preferences.FutureLightEnabled;
        SetFontSize(preferences.FontSize);
        if (Width != preferences.Width) Width = preferences.Width;
        RefreshLines();
    }
    private void RefreshLines()
    {
        var dpi = Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var lineHeight = SubtitleTypography.LineHeight(SubtitleFontSize, dpi);
        SetValue(SubtitleLineHeightProperty, lineHeight);
        // MinHeight leaves room for the rows plus 58 pixels of padding and bars, with a floor of
        // 190. Example: a line height of 26 and 3 rows gives 136, so 190 is used.
        var minHeight = Math.Max(190, lineHeight * _preferences.Rows + 8 + 14 + 36);
        if (MinHeight != minHeight) MinHeight = minHeight;
        // First pass: the geometry with a line width of 1 gives the text width used to wrap the
        // lines. Width and Height stand in for actual sizes until the window has been laid out.
        var provisional = SubtitleLayoutGeometry.Calculate(ActualWidth > 0 ? ActualWidth : Width,
            ActualHeight > 0 ? ActualHeight : Height, lineHeight, _preferences.Rows, 1, _future,
            _preferences.FutureLightSizePercent);
        var visual = SubtitleLineLayout.Build(_captions, provisional.TextWidth, SubtitleFontSize, dpi,
            _preferences.Rows, _preferences.ShowSource);
        var widths = visual.Select(line => SubtitleTypography.Measure(line.Text, SubtitleFontSize, dpi)
            .WidthIncludingTrailingWhitespace).ToArray();
        // Second pass: the geometry is recalculated with the widest wrapped line (1 if there are
        // none), so the bubble fits the real text.
        Geometry = SubtitleLayoutGeometry.Calculate(ActualWidth > 0 ? ActualWidth : Width,
            ActualHeight > 0 ? ActualHeight : Height, lineHeight, _preferences.Rows, widths.DefaultIfEmpty(1).Max(), _future,
            _preferences.FutureLightSizePercent);
        LinesControl.ItemsSource = visual; LinesControl.Width = Geometry.TextWidth;
        Canvas.SetLeft(LinesControl, Geometry.CaptionX + 8);
        Canvas.SetTop(LinesControl, Geometry.CaptionY + 4);
        Canvas.SetLeft(Bubble, Geometry.CaptionX);
        Canvas.SetTop(Bubble, Geometry.CaptionY);
        Bubble.Visibility = visual.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The bubble is one line height per row plus 8, and the text sits inset by 8 and 4 within
        // it.
        Bubble.Configure(Geometry.BubbleWidth, visual.Count * lineHeight + 8, widths, lineHeight, _preferences.Opacity);
        Canvas.SetLeft(CornerTR, Math.Max(0, ActualWidth - 9));
        Canvas.SetTop(CornerBL, Math.Max(0, ActualHeight - 9));
        Canvas.SetLeft(CornerBR, Math.Max(0, ActualWidth - 9)); Canvas.SetTop(CornerBR, Math.Max(0, ActualHeight - 9));
        EditBar.Width = Math.Max(200, ActualWidth - 28);
        PlacementChanged?.Invoke();
    }
    public void SetEditing(bool editing)
    {
        IsEditing = editing;
        // Input mode is passed true outside edit mode, the same state set when the source is
        // initialized.
        NativeWindows.InputMode(Handle, !editing);
        EditBar.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        foreach (var corner in new[] { CornerTL, CornerTR, CornerBL, CornerBR })
            corner.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        Surface.Background = editing ? new Media.SolidColorBrush(Media.Color.FromArgb(34, 36, 32, 49)) : Media.Brushes.Transparent;
        Surface.BorderBrush = editing ? new Media.SolidColorBrush(Media.Color.FromArgb(190, 154, 132, 232)) : Media.Brushes.Transparent;
        EditingChanged?.Invoke(editing); if (editing) Activate(); RefreshLines();
    }
    private void DoneClick(object sender, WPF.RoutedEventArgs e) { PlacementCommitted?.Invoke(); SetEditing(false); }
    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Dragging works only in edit mode with the left button and not from a button, so the Done
        // button still receives its click.
        if (!IsEditing || e.ChangedButton != MouseButton.Left || e.OriginalSource is Button) return;
        GestureChanged?.Invoke(true);
        // DragMove throws InvalidOperationException when the button is already up; that case is
        // ignored. The finally block always ends the gesture.
        try { DragMove(); } catch (InvalidOperationException) { }
        finally { GestureChanged?.Invoke(false); }
        ClampToScreen(); PlacementCommitted?.Invoke();
    }
    private void OnSizeChanged(object sender, WPF.SizeChangedEventArgs e) { RefreshLines(); PlacementChanged?.Invoke(); }
    private void OnLocationChanged(object? sender, EventArgs e) { PlacementChanged?.Invoke(); ScreenChanged?.Invoke(); }
    internal void ResetPosition(IntPtr reference)
    {
        // Scale comes from the reference window's DPI, for example 144 gives 1.5. Any value under
        // 96 falls back to 1.
        var scale = NativeWindows.GetDpiForWindow(reference) is >= 96 and var value ? value / 96.0 : 1;
        NativeWindows.Place(Handle, OverlayPlacement.Default(NativeWindows.WorkArea(reference), scale));
        PlacementChanged?.Invoke();
    }
    internal void ClampToScreen()
    {
        // Bounds are queried only while a handle exists and no shutdown is under way. The window
        // is moved only if clamping changed its bounds.
        if (_shutdown || Handle == IntPtr.Zero) return;
        var current = NativeWindows.Bounds(Handle);
        var clamped = OverlayPlacement.Clamp(current, NativeWindows.WorkArea(Handle));
        if (current != clamped) NativeWindows.Place(Handle, clamped);
        PlacementChanged?.Invoke();
    }
    private IntPtr Hook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int MA_NOACTIVATE = 3, WM_MOUSEACTIVATE = 0x21, WM_NCHITTEST = 0x84,
            WM_ENTERSIZEMOVE = 0x0231, WM_EXITSIZEMOVE = 0x0232, WM_DPICHANGED = 0x02E0, WM_DISPLAYCHANGE = 0x007E;
        // Outside edit mode, a click never activates the window, so focus stays where it was.
        if (message == WM_MOUSEACTIVATE && !IsEditing) { handled = true; return new IntPtr(MA_NOACTIVATE); }
        if (message == WM_NCHITTEST && IsEditing)
        {
            // lParam carries screen coordinates as signed 16-bit words, so positions on monitors
            // left of or above the primary one stay negative.
            var screen = new WPF.Point(unchecked((short)(lParam.ToInt64() & 0xFFFF)), unchecked((short)((lParam.ToInt64() >> 16) & 0xFFFF)));
            var local = PointFromScreen(screen); const int e = 8;
            var left = local.X < e; var right = local.X > ActualWidth - e; var top = local.Y < e; var bottom = local.Y > ActualHeight - e;
            // The standard hit-test codes are returned: corners are tested first (13, 14, 16, 17),
            // then edges (10 left, 11 right, 12 top, 15 bottom). Zero falls through to default
            // handling.
            var hit = top && left ? 13 : top && right ? 14 : bottom && left ? 16 : bottom && right ? 17 : left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 0;
            if (hit != 0) { handled = true; return new IntPtr(hit); }
        }
        if (message == WM_ENTERSIZEMOVE) GestureChanged?.Invoke(true);
        if (message == WM_EXITSIZEMOVE) { GestureChanged?.Invoke(false); PlacementCommitted?.Invoke(); }
        // Clamping and layout are deferred through the dispatcher so that they run after the
        // current message has been handled.
        if (message is WM_DISPLAYCHANGE or WM_DPICHANGED or WM_EXITSIZEMOVE)
            Dispatcher.InvokeAsync(() => { ClampToScreen(); RefreshLines(); ScreenChanged?.Invoke(); });
        return IntPtr.Zero;
    }
    /// <summary>
    /// Unless Shutdown has started, closing is cancelled and the window is hidden and taken out of
    /// edit mode, so it can be shown again.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    { if (!_shutdown) { e.Cancel = true; Hide(); SetEditing(false); } base.OnClosing(e); }
    internal void Shutdown()
    {
        // The hook is removed before Close, so no messages reach it during teardown.
        _shutdown = true; Bubble.Dispose();
        if (_source is not null) _source.RemoveHook(Hook);
        Close();
    }
}
