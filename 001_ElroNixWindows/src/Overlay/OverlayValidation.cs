/*
 * Runs a scripted end-to-end check of a live subtitle overlay and writes JSON diagnostics and PNG
 * screenshots next to the given output path. RunAsync calls controller methods, sends native
 * window messages, and reads window styles, bounds, z-order and hit tests. Each assertion goes
 * through a local Check that appends to one shared results list; the first failure writes a
 * failure file and throws. ValidateStatusDragAsync covers status-icon dragging with that same
 * Check and returns notes on checks it could not run. ProbeWindow hosts a target window on its own
 * STA thread, and Save composites the overlay, icon and halo into an image; the steps depend on
 * the state each earlier step leaves behind.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;

namespace ElroNix.Windows.Overlay;

internal static class OverlayValidation
{
    /// <summary>
    /// Width in DIPs of the halo band outside the overlay. Save widens its canvas by this amount on
    /// each side, and the halo sampling reads rows up to this distance beyond the window's top
    /// edge.
    /// </summary>
    private const double HaloMargin = 28;
    /// <summary>
    /// GetWindow relation codes: GwHwndNext returns the window just below in z-order and GwHwndPrev
    /// the window just above. The probe loop climbs upward with GwHwndPrev.
    /// </summary>
    private const uint GwHwndNext = 2;
    private const uint GwHwndPrev = 3;
    /// <summary>
    /// Value WM_NCHITTEST must return for a point on the top-left resize corner.
    /// </summary>
    private const int HtTopLeft = 13;
    /// <summary>
    /// Class-long index for the window class style and the class-style bit that enables
    /// double-click messages; the report records whether the status window's class has that bit.
    /// </summary>
    private const int GclStyle = -26;
    private const uint CsDblClks = 0x0008;

    internal static async Task RunAsync(OverlayController overlay, string output)
    {
        // Shared by Check, by ValidateStatusDragAsync through the Check delegate, and by the final
        // report. probeDiagnostic stays null until the probe block fills it, so only failures
        // after that point write it into the failure file.
        var results = new List<object>();
        object? probeDiagnostic = null;
        var display = overlay.Display;
        void Check(string name, bool passed)
        {
            // The failing entry is added before the file is written, so the failure file always
            // ends with the check that stopped the run.
            results.Add(new { name, passed });
            if (passed)
                return;
            // Leave verifiable evidence behind before failing.
            File.WriteAllText(output + ".overlay.failed.json", JsonSerializer.Serialize(new { passed = false, results, probeDiagnostic }, new JsonSerializerOptions { WriteIndented = true }));
            // The exception leaves RunAsync, even when it is raised inside
            // ValidateStatusDragAsync, whose finally blocks still unhook the event and release
            // capture. No later step runs, and the success report is never written.
            throw new InvalidOperationException("Overlay validation failed: " + name);
        }

        overlay.Show();
        // Yielding at ApplicationIdle lets queued layout and render work finish, so the handles,
        // styles and bounds read below reflect the shown windows.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

        // A fresh ready signal is mimicked by naming a session, sending an empty snapshot and
        // setting Waiting. The first partial caption tagged with that session must then be visible
        // within the same call, with no idle yield in between.
        overlay.BeginConnection("first-ready-empty");
        overlay.Captions(Array.Empty<CaptionEvent>());
        overlay.State(OverlayState.Waiting, false, false);
        overlay.NewSubtitle(new CaptionEvent("first-ready-empty", "first", "首条局部字幕应立即可见", false));
        Check("first_partial_after_empty_ready_snapshot_visible_in_same_callback",
            display.VisibleLines.Count > 0 &&
            string.Concat(display.VisibleLines.Select(line => line.Text)) == "首条局部字幕应立即可见");
        // Same session and same id "first", now final: the text must be replaced in place and
        // every visible line must be marked final.
        overlay.NewSubtitle(new CaptionEvent("first-ready-empty", "first", "首条最终字幕", true));
        Check("first_final_replaces_partial_without_restart",
            string.Concat(display.VisibleLines.Select(line => line.Text)) == "首条最终字幕"
            && display.VisibleLines.All(line => line.IsFinal));
        overlay.Captions(Array.Empty<CaptionEvent>());

        overlay.BeginConnection("second-ready-empty");
        overlay.Captions(Array.Empty<CaptionEvent>());
        overlay.State(OverlayState.Waiting, false, false);
        // This caption still carries the first session's id after a new connection began, so the
        // overlay must drop it and show nothing.
        overlay.NewSubtitle(new CaptionEvent("first-ready-empty", "late", "旧会话晚包", true));
        Check("new_ready_still_rejects_previous_session_receipt",
            display.VisibleLines.Count == 0);
        // A caption tagged with the current session is accepted even though its id matches the
        // earlier session's first caption id.
        overlay.NewSubtitle(new CaptionEvent("second-ready-empty", "first", "重新开始后首条字幕", false));
        Check("restart_empty_snapshot_also_keeps_current_binding",
            string.Concat(display.VisibleLines.Select(line => line.Text)) == "重新开始后首条字幕");
        overlay.Captions(Array.Empty<CaptionEvent>());
        overlay.State(OverlayState.Stopped, false, false);

        // In normal mode the display must be topmost, and its extended style must be layered,
        // click-through and non-activating.
        var styles = NativeWindows.Styles(display.Handle);
        Check("normal_layered_transparent_noactivate_topmost",
            display.Topmost
            && (styles & NativeWindows.WS_EX_LAYERED) != 0
            && (styles & NativeWindows.WS_EX_TRANSPARENT) != 0
            && (styles & NativeWindows.WS_EX_NOACTIVATE) != 0);
        // The status icon is a separate window: it must not be transparent, so it receives clicks,
        // yet it must stay non-activating.
        var controlStyles = NativeWindows.Styles(overlay.Control.Handle);
        Check("status_control_only_is_clickable_nonactivating",
            overlay.Control.IsVisible
            && (controlStyles & NativeWindows.WS_EX_TRANSPARENT) == 0
            && (controlStyles & NativeWindows.WS_EX_NOACTIVATE) != 0);
        // WM_MOUSEACTIVATE sent directly to each window must return MA_NOACTIVATE, so clicking
        // either window never takes activation.
        Check("native_mouseactivate_returns_noactivate",
            NativeWindows.SendMessage(display.Handle, NativeWindows.WM_MOUSEACTIVATE, 0, 0) == NativeWindows.MA_NOACTIVATE
            && NativeWindows.SendMessage(overlay.Control.Handle, NativeWindows.WM_MOUSEACTIVATE, 0, 0) == NativeWindows.MA_NOACTIVATE);

        // Clamp returning the same bounds means the window already lies inside its work area. The
        // icon must also sit strictly between the overlay's left and right edges.
        var bounds = NativeWindows.Bounds(display.Handle);
        Check("actual_monitor_bounds_and_status_alignment",
            OverlayPlacement.Clamp(bounds, NativeWindows.WorkArea(display.Handle)) == bounds
            && NativeWindows.Bounds(overlay.Control.Handle) is var icon
            && icon.X > bounds.X
            && icon.Right < bounds.Right);

        // The main window's previous state is restored after the check, so later steps see it
        // unchanged.
        var main = Application.Current.MainWindow!;
        var previousWindowState = main.WindowState;
        // Minimizing the main window must leave the overlay visible.
        main.WindowState = WindowState.Minimized;
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Check("minimizing_main_keeps_overlay_visible",
            NativeWindows.IsWindowVisible(display.Handle)
            && NativeWindows.IsWindowVisible(overlay.Control.Handle));
        main.WindowState = previousWindowState;

        // The probe gets the overlay's bounds and is placed behind the display. It is disposed in
        // the finally block even when a check throws.
        var probe = await ProbeWindow.StartAsync(bounds, display.Handle);
        try
        {
            // Used only to label handles in the diagnostic; the checks themselves compare handles
            // directly.
            string NativeWindowRoles(nint handle) =>
                handle == 0 ? "none"
                : handle == probe.Handle ? "probe"
                : handle == display.Handle ? "display"
                : handle == overlay.Control.Handle ? "status"
                : handle == new WindowInteropHelper(main).Handle ? "main"
                : "other";

            await Task.Delay(80);
            // Centre of the overlay in physical screen pixels; for example, X=100 and Width=800
            // give X=500.
            var center = new NativeWindows.Point { X = bounds.X + bounds.Width / 2, Y = bounds.Y + bounds.Height / 2 };
            // Re-places the probe behind the display just before hit-testing. The call runs on the
            // probe's own thread.
            await probe.PositionAsync(bounds, display.Handle);
            // WindowFromPoint skips the transparent overlay, so the hit expected at the centre is
            // the probe beneath it.
            var hit = NativeWindows.WindowFromPoint(center);
            var overlayAboveProbe = false;
            // Climbs from the probe toward the top of the z-order one step at a time; meeting the
            // display proves it is above the probe. The 256-step cap bounds the walk.
            var relative = NativeWindows.GetWindow(probe.Handle, GwHwndPrev);
            for (var i = 0; relative != 0 && i < 256; relative = NativeWindows.GetWindow(relative, GwHwndPrev), i++)
            {
                if (relative == display.Handle)
                {
                    overlayAboveProbe = true;
                    break;
                }
            }
            // Kept in the shared variable so that a failing check below writes it into the failure
            // file.
            probeDiagnostic = new
            {
                hitClassification = NativeWindowRoles(hit),
                overlayNextClassification = NativeWindowRoles(NativeWindows.GetWindow(display.Handle, GwHwndNext)),
                probePreviousClassification = NativeWindowRoles(NativeWindows.GetWindow(probe.Handle, GwHwndPrev)),
                probeVisible = NativeWindows.IsWindowVisible(probe.Handle),
                probeMatchesOverlayBounds = NativeWindows.Bounds(probe.Handle) == bounds,
                overlayAboveProbe
            };
            Check("own_probe_visible_with_matching_bounds",
                NativeWindows.IsWindowVisible(probe.Handle) && NativeWindows.Bounds(probe.Handle) == bounds);
            Check("own_probe_below_overlay_in_native_z_order", overlayAboveProbe);
            Check("clickthrough_reaches_own_target_on_another_ui_thread", hit == probe.Handle);

            // A hit test at the icon's centre must return the icon itself, unlike the
            // click-through display.
            var fullBounds = NativeWindows.Bounds(overlay.Control.Handle);
            var visibleIcon = new NativeWindows.Point { X = fullBounds.X + fullBounds.Width / 2, Y = fullBounds.Y + fullBounds.Height / 2 };
            Check("visible_status_target_receives_hit", NativeWindows.WindowFromPoint(visibleIcon) == overlay.Control.Handle);
            // One fixed lParam, used as the pointer position for every synthetic status click
            // below.
            const nint status = (nint)786444;
            // A down and up pair forms one click. The Input-priority yield lets the handlers'
            // queued work run before IsEditing is read.
            NativeWindows.SendMessage(overlay.Control.Handle, NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON, status);
            NativeWindows.SendMessage(overlay.Control.Handle, NativeWindows.WM_LBUTTONUP, 0, status);
            await Dispatcher.Yield(DispatcherPriority.Input);
            Check("single_status_click_does_not_edit", !display.IsEditing);
            // A native double-click message alone must enter edit mode while the icon stays
            // visible. The up that follows completes the gesture.
            NativeWindows.SendMessage(overlay.Control.Handle, NativeWindows.WM_LBUTTONDBLCLK, NativeWindows.MK_LBUTTON, status);
            await Dispatcher.Yield(DispatcherPriority.Input);
            Check("native_status_doubleclick_enters_edit_keeps_marker",
                display.IsEditing && overlay.Control.IsVisible);
            NativeWindows.SendMessage(overlay.Control.Handle, NativeWindows.WM_LBUTTONUP, 0, status);
            var editMarker = NativeWindows.Bounds(overlay.Control.Handle);
            Check("editing_marker_remains_native_hit_target",
                NativeWindows.WindowFromPoint(new NativeWindows.Point { X = editMarker.X + editMarker.Width / 2, Y = editMarker.Y + editMarker.Height / 2 }) == overlay.Control.Handle);
            // In edit mode both the click-through and the no-activate bits must be cleared, so the
            // display can take mouse and keyboard input.
            var editStyles = NativeWindows.Styles(display.Handle);
            Check("edit_window_receives_input",
                (editStyles & (NativeWindows.WS_EX_TRANSPARENT | NativeWindows.WS_EX_NOACTIVATE)) == 0);

            // bounds is re-read from the live window. corner packs a point one pixel inside the
            // top-left: Y+1 in the high 16 bits and (X+1) masked into the low 16. For example,
            // X=100 and Y=200 give (201<<16)|101 = 13172837.
            bounds = NativeWindows.Bounds(display.Handle);
            var corner = bounds.Y + 1 << 16 | bounds.X + 1 & 0xffff;
            Check("native_corner_resize_hit",
                NativeWindows.SendMessage(display.Handle, NativeWindows.WM_NCHITTEST, 0, corner) == HtTopLeft);
        }
        finally
        {
            // Closes the probe's window and waits for its thread before the drag checks start.
            await probe.DisposeAsync();
        }

        // The drag checks use the same Check, so a failure there also writes the failure file. The
        // returned gaps go into the final report.
        var gaps = await ValidateStatusDragAsync(overlay, Check);

        var captions = new[]
        {
            new CaptionEvent("script", "1", "这是一段本地脚本的定稿字幕。", true),
            new CaptionEvent("script", "2", "第二行验证稳定的字幕时间线。", true),
            new CaptionEvent("script", "3", "临时字幕持续修订，最多显示最近三行。", false)
        };
        // Three captions with the last one partial; after layout, three rows must show, the tail
        // text must appear, and the last row must be non-final.
        overlay.PreviewCaptions(captions);
        display.UpdateLayout();
        Check("visible_three_rows_with_partial_final_style",
            display.VisibleLines.Count == 3
            && string.Concat(display.VisibleLines.Select(line => line.Text)).Contains("最近三行")
            && !display.VisibleLines.Last().IsFinal);
        // Screenshot taken while still in edit mode, with the halo, before Done is pressed.
        Save(display, output + ".overlay-edit.png", overlay.Control, overlay.Halo);
        // Raising Click runs the button's handlers without real input. Afterwards edit mode must
        // end, the icon must stay, and click-through must return.
        display.DoneButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Check("done_button_restores_clickthrough_and_status",
            !display.IsEditing && overlay.Control.IsVisible
            && (NativeWindows.Styles(display.Handle) & NativeWindows.WS_EX_TRANSPARENT) != 0);
        Save(display, output + ".overlay.png", overlay.Control);

        // Item containers are generated during layout, so UpdateLayout must run before reading the
        // first container. Its first TextBlock must carry the new size, with no more than three
        // rows.
        foreach (var size in new[] { 20D, 32D })
        {
            display.SetFontSize(size);
            display.UpdateLayout();
            var container = display.LinesControl.ItemContainerGenerator.ContainerFromIndex(0);
            Check("font_binding_and_layout_" + size,
                container is not null
                && FindTextBlock(container) is { } text
                && text.FontSize == size
                && display.VisibleLines.Count <= 3);
        }
        display.SetFontSize(28);

        // 4 DPI scales × 3 sizes × 4 samples = 48 checks. They run on the layout functions alone,
        // not on the window.
        foreach (var dpi in new[] { 1D, 1.25, 1.5, 2D })
        {
            foreach (var font in new[] { 14D, 20D, 32D })
            {
                foreach (var sample in new[] { "甲乙丙丁戊，己庚辛壬癸。", "甲乙丙丁（戊己庚辛壬）。", "甲乙丙丁“戊己庚辛”。", "甲乙👩\u200D💻é，丙丁。" })
                {
                    // The line width is the measured width of five ideographs plus 0.1. Every
                    // sample is longer than five ideographs, so Build must wrap each into several
                    // rows.
                    var lineWidth = SubtitleTypography.Measure("甲乙丙丁戊", font, dpi).WidthIncludingTrailingWhitespace + 0.1;
                    var punctuated = SubtitleLineLayout.Build([new CaptionEvent("punctuation", "fixed", sample, true)], lineWidth, font, dpi, rows: 6);
                    // Passing means no text is lost and no line starts with a text element
                    // CannotStartLine rejects; taking the first text element treats clusters as
                    // one unit. No line may end with an opening bracket or opening quote, and
                    // every line must fit lineWidth.
                    Check("punctuation_not_orphaned_" + dpi + "_" + font + "_" + sample.Length,
                        string.Concat(punctuated.Select(line => line.Text)) == sample
                        && punctuated.All(line =>
                            !SubtitleLineLayout.CannotStartLine(StringInfo.GetNextTextElement(line.Text))
                            && !"（“".Contains(line.Text[^1])
                            && SubtitleTypography.Measure(line.Text, font, dpi).WidthIncludingTrailingWhitespace <= lineWidth));
                }
            }
        }

        // Original bounds, kept so the window can be put back after the resize and halo checks.
        var baseline = NativeWindows.Bounds(display.Handle);
        overlay.Preferences(new SubtitlePreferences { FontSize = 24, Rows = 6 });
        var resizeText = string.Concat(Enumerable.Repeat("字幕宽度应随四角拖动改变，每行能容纳更多文字。", 2));
        overlay.PreviewCaptions([new CaptionEvent("resize", "fixed", resizeText, true)]);
        // Window DPI over 96 converts DIP widths to physical pixels; at 144 DPI, 360 becomes 540
        // and 1000 becomes 1500.
        var windowScale = NativeWindows.GetDpiForWindow(display.Handle) / 96d;
        NativeWindows.Place(display.Handle, baseline with { Width = (int)Math.Round(360 * windowScale) });
        display.UpdateLayout();
        var narrowLines = display.VisibleLines;
        var narrowWidth = display.Geometry.TextWidth;
        NativeWindows.Place(display.Handle, baseline with { Width = (int)Math.Round(1000 * windowScale) });
        display.UpdateLayout();
        var wideLines = display.VisibleLines;
        // Widening must reflow the text. The text area grows by more than 600 DIPs, lines get
        // fewer and longer, and the lines control exceeds 900. The bubble's right edge stays at
        // least 13 DIPs inside the window.
        Check("native_resize_reflows_more_characters_per_line",
            display.Geometry.TextWidth > narrowWidth + 600
            && wideLines.Count < narrowLines.Count
            && wideLines.Max(line => line.Text.Length) > narrowLines.Max(line => line.Text.Length)
            && display.LinesControl.ActualWidth > 900
            && display.Geometry.CaptionX + display.Geometry.BubbleWidth <= display.ActualWidth - 13);
        Save(display, output + ".resize-wide.png", overlay.Control);
        // Enters edit mode at the new size; the icon and halo must both be visible after a 100 ms
        // wait.
        overlay.Edit();
        await Task.Delay(100);
        Check("editing_marker_tracks_resized_window", overlay.Control.IsVisible && overlay.Halo.IsVisible);

        // Without a rendered halo bitmap this throws directly instead of through Check, so no
        // failure file is written for it.
        var haloFrame = overlay.Halo.Frame ?? throw new InvalidOperationException("Continuous halo frame not rendered");
        var rgba = new byte[haloFrame.PixelWidth * haloFrame.PixelHeight * 4];
        // The stride is PixelWidth*4 because each pixel has 4 bytes.
        haloFrame.CopyPixels(rgba, haloFrame.PixelWidth * 4, 0);
        // With premultiplied alpha no colour channel may exceed alpha; every pixel is checked.
        Check("halo_premultiplied_pixels", Enumerable.Range(0, rgba.Length / 4).All(i =>
            rgba[i * 4] <= rgba[i * 4 + 3] && rgba[i * 4 + 1] <= rgba[i * 4 + 3] && rgba[i * 4 + 2] <= rgba[i * 4 + 3]));
        var haloScale = haloFrame.DpiX / 96D;
        // Reads the alpha byte in the halo's middle column, at the given distance in DIPs outward
        // from the window's top edge. At 96 DPI, distance 2 reads row 26 and distance 27 reads row
        // 1; at 144 DPI, distance 2 reads row 39.
        byte Alpha(double distance) => rgba[((int)Math.Round((HaloMargin - distance) * haloFrame.DpiY / 96D) * haloFrame.PixelWidth + haloFrame.PixelWidth / 2) * 4 + 3];
        var alphas = new[] { 2D, 5D, 10D, 18D, 27D }.Select(Alpha).ToArray();
        // The nearest sample must have alpha above 10, samples must not increase outward, and the
        // farthest must be at most 2.
        Check("halo_fades_continuously_into_transparency", alphas[0] > 10
            && alphas.Zip(alphas.Skip(1)).All(pair => pair.First >= pair.Second)
            && alphas[^1] <= 2);
        // Row of the window's top edge within the halo bitmap, clamped to a valid row; at 96 DPI
        // this is row 28.
        var topEdge = Math.Clamp((int)Math.Round(HaloMargin * haloFrame.DpiY / 96D), 0, haloFrame.PixelHeight - 1);
        var maxSeam = 0;
        // Compares each pixel on that row with its left neighbour in all four channels, skipping
        // 50 DIPs at each end. Any jump above 8 fails the seam check.
        for (var x = (int)Math.Ceiling(50 * haloScale); x < haloFrame.PixelWidth - (int)Math.Ceiling(50 * haloScale); x++)
            for (var c = 0; c < 4; c++)
                maxSeam = Math.Max(maxSeam, Math.Abs(rgba[(topEdge * haloFrame.PixelWidth + x) * 4 + c] - rgba[(topEdge * haloFrame.PixelWidth + x - 1) * 4 + c]));
        Check("halo_no_segment_seams_on_actual_top_edge", maxSeam <= 8);
        Save(display, output + ".adjustment-continuous.png", overlay.Control, overlay.Halo);

        display.SetEditing(false);
        // Leaving edit mode must drop the halo bitmap and stop its animation clock.
        Check("hidden_halo_releases_cached_field", overlay.Halo.Frame is null && !overlay.Halo.ClockRunning);

        // Returns to 3 rows at size 28 and to the original bounds before the wrapping checks.
        overlay.Preferences(new SubtitlePreferences { FontSize = 28, Rows = 3 });
        NativeWindows.Place(display.Handle, baseline);
        display.UpdateLayout();
        // 25 repeats of text with a joined emoji sequence and an accented letter, at width 180 and
        // scale 1, must clip to exactly 3 lines. No line may contain U+FFFD, which would mark a
        // split surrogate pair.
        var unicodeLines = SubtitleLineLayout.Build([new CaptionEvent("script", "emoji",
            string.Concat(Enumerable.Repeat("中文👩\u200D💻é ", 25)), true)], 180, 28, 1, rows: 3);
        Check("wrapping_three_lines_preserves_unicode_clusters", unicodeLines.Count == 3 &&
            unicodeLines.All(line => !line.Text.EnumerateRunes().Any(r => r.Value == 0xFFFD)));
        // One letter followed by 5000 combining marks forms a single text element. Build must
        // still return at most 3 lines totalling no more than 4097 UTF-16 units.
        var largeLines = SubtitleLineLayout.Build([new CaptionEvent("script", "long", "a" + new string('́', 5000), true)], 180, 28, 1, rows: 3);
        Check("abnormal_combining_cluster_is_bounded", largeLines.Count <= 3 &&
            largeLines.Sum(line => line.Text.Length) <= 4097);

        var unboundedBounds = NativeWindows.Bounds(display.Handle);
        // The target is shifted 10 px right and 10 px up, grown by 40×20, then clamped to the work
        // area so the exact-equality check can hold.
        var resizedBounds = OverlayPlacement.Clamp(new PixelBounds(unboundedBounds.X + 10, unboundedBounds.Y - 10, unboundedBounds.Width + 40, unboundedBounds.Height + 20), NativeWindows.WorkArea(display.Handle));
        NativeWindows.Place(display.Handle, resizedBounds);
        display.UpdateLayout();
        Check("native_move_resize_and_control_reposition",
            NativeWindows.Bounds(display.Handle) == resizedBounds
            && NativeWindows.Bounds(overlay.Control.Handle).X > resizedBounds.X);

        // Hide must remove both windows, and Show must bring both back inside the work area.
        overlay.Hide();
        Check("hide_removes_both_windows", !display.IsVisible && !overlay.Control.IsVisible);
        overlay.Show();
        Check("show_recovers_visible_placement",
            display.IsVisible && overlay.Control.IsVisible
            && OverlayPlacement.Clamp(NativeWindows.Bounds(display.Handle), NativeWindows.WorkArea(display.Handle)) == NativeWindows.Bounds(display.Handle));
        var monitorResults = new List<object>();
        // For each monitor, the window is placed at the default geometry for the display's current
        // DPI scale, then yielded, delayed 40 ms and clamped. Its own work area must match that
        // monitor's. Check names take monitorResults.Count before Add, giving 0, 1, 2 and so on.
        foreach (var available in NativeWindows.MonitorWorkAreas())
        {
            NativeWindows.Place(display.Handle, OverlayPlacement.Default(available, NativeWindows.GetDpiForWindow(display.Handle) / 96d));
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            await Task.Delay(40);
            display.ClampToScreen();
            Check("available_monitor_placement_" + monitorResults.Count,
                NativeWindows.WorkArea(display.Handle) == available &&
                OverlayPlacement.Clamp(NativeWindows.Bounds(display.Handle), available) == NativeWindows.Bounds(display.Handle));
            // dpi is read after the move, so it reflects the monitor the window landed on.
            monitorResults.Add(new { available, dpi = NativeWindows.GetDpiForWindow(display.Handle) });
        }
        // Chinese, English and mixed captions are saved twice: on the default dark backdrop, and
        // on a light backdrop passed with no halo.
        overlay.Preferences(new SubtitlePreferences { FontSize = 24, Rows = 6 });
        overlay.PreviewCaptions(
        [
            new CaptionEvent("typography", "zh", "今天的字幕更清晰，也会在阅读后自然消失。", true),
            new CaptionEvent("typography", "en", "Clear captions, steady rhythm — English words stay together.", true),
            new CaptionEvent("typography", "mixed", "Windows 字幕 · 100% / 125% / 150% · café é", true)
        ]);
        display.UpdateLayout();
        Save(display, output + ".typography.png", overlay.Control);
        Save(display, output + ".typography-light.png", overlay.Control, null, Color.FromRgb(0xF4, 0xF6, 0xF9));

        // The width of "alpha beta" plus 0.1 lets at most those two words share a line. Every line
        // must contain only whole words and fit that width at the same DPI.
        foreach (var dpi in new[] { 1D, 1.25, 1.5, 2D })
        {
            var words = SubtitleTypography.Measure("alpha beta", 20, dpi).WidthIncludingTrailingWhitespace + 0.1;
            var latin = SubtitleLineLayout.Build([new CaptionEvent("synthetic", "words", "alpha beta gamma delta", true)], words, 20, dpi, rows: 6);
            Check("latin_word_boundary_at_dpi_" + dpi, latin.All(line => line.Text.Split(' ').All(word => new[] { "alpha", "beta", "gamma", "delta" }.Contains(word))));
            Check("same_font_metrics_and_rendering_at_dpi_" + dpi, latin.All(line => SubtitleTypography.Measure(line.Text, 20, dpi).WidthIncludingTrailingWhitespace <= words));
        }

        // Sets up the expiry test: clear, start a new session, go Live, and send one final caption
        // as both a snapshot and a new subtitle.
        overlay.Captions(Array.Empty<CaptionEvent>());
        overlay.BeginConnection("expiry-native");
        overlay.State(OverlayState.Live, false, false);
        var finalCaption = new CaptionEvent("expiry-native", "final", "合成最终字幕：阅读后自然退出。", true);
        overlay.Captions([finalCaption]);
        overlay.NewSubtitle(finalCaption);
        display.UpdateLayout();
        Save(display, output + ".expiry-visible.png", overlay.Control);
        Check("native_final_receipt_visible", display.VisibleLines.Count > 0);

        // Pausing must not stop expiry: after 5.3 seconds the lines are gone and the bubble is
        // collapsed.
        overlay.State(OverlayState.Paused, false, false);
        await Task.Delay(TimeSpan.FromSeconds(5.3));
        display.UpdateLayout();
        Check("native_last_caption_expires_while_paused", display.VisibleLines.Count == 0 && display.Bubble.Visibility == Visibility.Collapsed);
        Save(display, output + ".expiry-cleared.png", overlay.Control);
        // Resending the same snapshot must not bring back the expired caption; only a new caption
        // after going Live shows.
        overlay.Captions([finalCaption]);
        Check("retained_history_snapshot_does_not_reappear", display.VisibleLines.Count == 0);
        overlay.State(OverlayState.Live, false, false);
        overlay.NewSubtitle(new CaptionEvent("expiry-native", "next", "新的合成字幕正常显示。", true));
        Check("new_sentence_after_expiry_visible", display.VisibleLines.Count > 0);

        overlay.Reset();
        overlay.Captions(Array.Empty<CaptionEvent>());
        overlay.State(OverlayState.Stopped, false, false);
        overlay.Hide();
        var overlayDiagnostics = output + ".overlay.json";
        // This is reached only when every check has passed, since any failure threw earlier; so
        // passed and failedResultCount are fixed. statusClassDoubleClicks tests the CsDblClks bit
        // of the status window's class style.
        var overlayPayload = JsonSerializer.Serialize(new
        {
            schemaVersion = 3,
            passed = true,
            testedResultCount = results.Count,
            failedResultCount = 0,
            dpi = NativeWindows.GetDpiForWindow(display.Handle),
            overlayFullscreen = false,
            monitorResults,
            probeFallback = "not tested",
            statusClassDoubleClicks = (NativeWindows.ClassStyle(overlay.Control.Handle, GclStyle) & CsDblClks) != 0,
            statusDragGaps = gaps,
            detailedResults = results
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(overlayDiagnostics, overlayPayload);
    }

    internal static void Save(SubtitleOverlayWindow window, string path, StatusControlWindow? control = null, AdjustmentHaloWindow? halo = null, Color? backdrop = null)
    {
        // Draws VisualBrushes of each window's content onto one DrawingVisual in DIP units.
        // backdrop replaces the default dark fill.
        window.UpdateLayout();
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // When the halo is visible, the canvas gains HaloMargin DIPs on every side.
            var haloExpand = halo?.IsVisible == true ? HaloMargin : 0;
            // The overlay remains a layered WPF window, which RenderTargetBitmap cannot
            // capture as a child visual. Composite its actual render tree and the
            // transparent self-owned icon on an opaque evidence canvas.
            context.DrawRectangle(new SolidColorBrush(backdrop ?? Color.FromRgb(30, 29, 43)), null, new Rect(0, 0, window.ActualWidth + haloExpand * 2, window.ActualHeight + haloExpand * 2));
            if (haloExpand > 0)
            {
                // Shifts the overlay and icon into the margin. After Pop, the halo is drawn
                // untranslated at the origin, since its own window already includes the margin.
                context.PushTransform(new TranslateTransform(haloExpand, haloExpand));
            }
            context.DrawRectangle(new SolidColorBrush(backdrop ?? Color.FromRgb(30, 29, 43)), null, new Rect(0, 0, window.ActualWidth, window.ActualHeight));
            context.DrawRectangle(new VisualBrush((Visual)window.Content), null, new Rect(0, 0, window.ActualWidth, window.ActualHeight));
            if (control?.IsVisible == true)
            {
                control.UpdateLayout();
                // The icon's offset from the overlay, in physical pixels, is divided by the
                // overlay's DPI scale to get DIPs; at 144 DPI, 30 px becomes 20 DIPs.
                var ownerBounds = NativeWindows.Bounds(window.Handle);
                var controlBounds = NativeWindows.Bounds(control.Handle);
                var controlScale = NativeWindows.GetDpiForWindow(window.Handle) / 96d;
                context.DrawRectangle(new VisualBrush((Visual)control.Content), null, new Rect((controlBounds.X - ownerBounds.X) / controlScale,
                    (controlBounds.Y - ownerBounds.Y) / controlScale, controlBounds.Width / controlScale, controlBounds.Height / controlScale));
            }
            if (haloExpand > 0)
            {
                context.Pop();
                halo!.UpdateLayout();
                context.DrawRectangle(new VisualBrush((Visual)halo.Content), null, new Rect(0, 0, halo.ActualWidth, halo.ActualHeight));
            }
        }
        // (int)28 * 2 = 56 pixels, matching the canvas fill drawn when the halo is visible.
        var captureMargin = halo?.IsVisible == true ? (int)HaloMargin * 2 : 0;
        // The rectangle already used WPF units; render at 96 DPI rather than forcing a
        // separate physical DPI label onto a DPI-invariant logical canvas.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth + captureMargin), (int)Math.Ceiling(window.ActualHeight + captureMargin), 96,
            96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The output directory is created first. File.Create overwrites any existing file at the
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first TextBlock found, or the node itself if
    /// it is one; returns null when there is none.
    /// </summary>
    internal static TextBlock? FindTextBlock(DependencyObject node) { if (node is TextBlock text) return text; for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) { var found = FindTextBlock(VisualTreeHelper.GetChild(node, i)); if (found is not null) return found; } return null; }

    /// <summary>
    /// Packs x into the low 16 bits and y into the high 16, so negatives become 16-bit two's
    /// complement. For example, x=72 and y=-18 give low 32 bits 0xFFEE0048, and the int result is
    /// sign-extended to nint.
    /// </summary>
    internal static nint MakeLParam(int x, int y) => unchecked((nint)((y & 0xffff) << 16) | (x & 0xffff));

    /// <summary>
    /// Owns one window on a separate STA thread with its own dispatcher. Every call on _window goes
    /// through that window's Dispatcher.
    /// </summary>
    private sealed class ProbeWindow : IAsyncDisposable
    {
        private readonly Thread _thread;
        private readonly Window _window;
        internal nint Handle { get; }
        private ProbeWindow(Thread thread, Window window, nint handle)
        {
            _thread = thread;
            _window = window;
            Handle = handle;
        }
        internal static async Task<ProbeWindow> StartAsync(PixelBounds bounds, nint overlayHandle)
        {
            // RunContinuationsAsynchronously stops the awaiting caller from continuing inline on
            // the probe thread when the result is set.
            var started = new TaskCompletionSource<ProbeWindow>(TaskCreationOptions.RunContinuationsAsynchronously);
            Thread? thread = null;
            thread = new Thread(() =>
            {
                try
                {
                    var window = new Window { Title = "ElroNix own hit-test probe", WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false, Topmost = true, Width = 400, Height = 200, Background = Brushes.DarkSlateGray };
                    // Closing the window shuts down this thread's dispatcher, so Dispatcher.Run
                    // returns and the thread ends; DisposeAsync's Join depends on this.
                    window.Closed += (_, _) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                    window.Show();
                    var handle = new WindowInteropHelper(window).Handle;
                    NativeWindows.NoActivation(handle);
                    // Takes the overlay's bounds and sits just behind it, replacing the initial
                    // 400×200 size.
                    NativeWindows.PlaceBehind(handle, overlayHandle, bounds);
                    // The result is published before Dispatcher.Run blocks. thread is assigned
                    // before Start, so it is non-null here.
                    started.TrySetResult(new ProbeWindow(thread!, window, handle));
                    Dispatcher.Run();
                }
                catch (Exception exception)
                {
                    // An exception before the dispatcher runs fails the start task instead of
                    // being lost on the thread.
                    started.TrySetException(exception);
                }
            }) { IsBackground = true };
            // WPF windows need an STA thread. As a background thread, it does not keep the process
            // alive.
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
            // Throws TimeoutException if the window is not up within 3 seconds.
            return await started.Task.WaitAsync(TimeSpan.FromSeconds(3));
        }
        public async ValueTask DisposeAsync()
        {
            // Close runs on the probe's thread. Join runs on the thread pool, so the caller's
            // dispatcher stays free, and it gives up after 3 seconds.
            await _window.Dispatcher.InvokeAsync(_window.Close);
            await Task.Run(() => _thread.Join(3000));
        }
        /// <summary>
        /// PlaceBehind is run on the probe's own thread.
        /// </summary>
        internal async Task PositionAsync(PixelBounds bounds, nint precedingWindow) => await _window.Dispatcher.InvokeAsync(() => NativeWindows.PlaceBehind(Handle, precedingWindow, bounds));
        /// <summary>
        /// Returns Activate's result, called on the probe's thread after InputMode.
        /// </summary>
        internal async Task<bool> ActivateAsync() => await _window.Dispatcher.InvokeAsync(() =>
        {
            NativeWindows.InputMode(Handle, false);
            return _window.Activate();
        });
    }

    // Drives the status icon with native mouse messages and returns descriptions of
    // checks that could not run on this desktop.
    private static async Task<IReadOnlyList<string>> ValidateStatusDragAsync(OverlayController overlay, Action<string, bool> check)
    {
        var gaps = new List<string>();
        var display = overlay.Display;
        var control = overlay.Control;
        // Updated by the PreferencesCommitted handler, which is unhooked in the finally block.
        // saved holds the latest committed preferences.
        SubtitlePreferences? saved = null;
        var commits = 0;
        void OnPreferencesCommitted(SubtitlePreferences preferences) { saved = preferences; commits++; }
        // Sends to the icon window with client coordinates packed by MakeLParam. The default 12,12
        // is the press point that all drag deltas below are measured from.
        void Status(int message, int buttons, int x = 12, int y = 12) => NativeWindows.SendMessage(control.Handle, message, buttons, MakeLParam(x, y));
        overlay.PreferencesCommitted += OnPreferencesCommitted;
        try
        {
            // Baseline with automatic width at the current size; a later check confirms that
            // moving keeps WidthAutomatic.
            overlay.Preferences(new SubtitlePreferences { Width = display.ActualWidth, Height = display.ActualHeight, WidthAutomatic = true });
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            var start = NativeWindows.Bounds(display.Handle);

            display.SetEditing(false);
            // The first down/up is a single click. A second down inside the double-click time and
            // rectangle, without WM_LBUTTONDBLCLK, must enter edit mode and capture.
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON); Status(NativeWindows.WM_LBUTTONUP, 0);
            check("first_real_down_up_does_not_edit", !display.IsEditing);
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            check("two_down_events_without_native_doubleclick_enter_edit", display.IsEditing && control.DragCaptured);
            // Moving to x=42 is 30 px right of the press point. After release, the frame must be
            // 30 px right, with exactly one commit.
            Status(NativeWindows.WM_MOUSEMOVE, NativeWindows.MK_LBUTTON, 42, 12);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            check("real_second_press_hold_moves_and_commits",
                commits == 1 && NativeWindows.Bounds(display.Handle).X == start.X + 30);
            // Resets the counters and the frame position, so the next checks compare against
            // start.
            commits = 0;
            saved = null;
            NativeWindows.Move(display.Handle, start.X, start.Y);
            display.SetEditing(false);
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            // The second press at x=60 is 48 px from the first, outside the double-click
            // rectangle.
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON, 60);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            check("separate_downs_outside_doubleclick_rectangle_do_not_edit", !display.IsEditing);
            display.SetEditing(false);
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON); Status(NativeWindows.WM_LBUTTONUP, 0);
            // Waiting the system double-click time plus 80 ms makes the second press too late.
            await Task.Delay((int)NativeWindows.GetDoubleClickTime() + 80);
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            check("separate_downs_outside_doubleclick_time_do_not_edit", !display.IsEditing);
            display.SetEditing(false);
            // When not editing, a single press and move must leave everything unchanged and
            // uncaptured.
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            Status(NativeWindows.WM_MOUSEMOVE, NativeWindows.MK_LBUTTON, 45, 35);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            check("idle_status_single_press_and_move_remain_inert",
                !display.IsEditing && NativeWindows.Bounds(display.Handle) == start && !control.DragCaptured);
            // WM_LBUTTONDBLCLK arms the drag at once, with no release needed. The 1 px jitter to
            // x=13 must neither move nor commit.
            Status(NativeWindows.WM_LBUTTONDBLCLK, NativeWindows.MK_LBUTTON);
            check("second_doubleclick_down_arms_drag_without_release", display.IsEditing && control.DragCaptured);
            Status(NativeWindows.WM_MOUSEMOVE, NativeWindows.MK_LBUTTON, 13);
            check("second_down_jitter_does_not_move_or_save", NativeWindows.Bounds(display.Handle) == start && commits == 0);

            var iconBeforeDrag = NativeWindows.Bounds(control.Handle);
            var haloBeforeDrag = NativeWindows.Bounds(overlay.Halo.Handle);
            // Moving to (72,-18) is +60,-30 from the press point. The frame, icon and halo must
            // all shift by that amount, with the size unchanged.
            Status(NativeWindows.WM_MOUSEMOVE, NativeWindows.MK_LBUTTON, 72, -18);
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            var moved = NativeWindows.Bounds(display.Handle);
            var iconDuringDrag = NativeWindows.Bounds(control.Handle);
            var haloDuringDrag = NativeWindows.Bounds(overlay.Halo.Handle);
            check("held_second_down_moves_entire_frame_by_physical_delta",
                moved.X == start.X + 60 && moved.Y == start.Y - 30);
            check("drag_leaves_width_height_and_line_geometry_unchanged",
                moved.Width == start.Width && moved.Height == start.Height);
            check("icon_follows_frame_during_capture",
                iconDuringDrag.X - iconBeforeDrag.X == 60 && iconDuringDrag.Y - iconBeforeDrag.Y == -30);
            check("adjustment_halo_follows_frame_during_capture",
                haloDuringDrag.X - haloBeforeDrag.X == 60 && haloDuringDrag.Y - haloBeforeDrag.Y == -30);
            // Release must end capture and commit once, with saved Left/Top equal to the
            // display's.
            Status(NativeWindows.WM_LBUTTONUP, 0);
            check("release_ends_capture_and_commits_position_once",
                !control.DragCaptured && commits == 1
                && saved?.Left == display.Left && saved.Top == display.Top);
            check("moving_does_not_disable_automatic_width", saved?.WidthAutomatic ?? false);
            var releasedBounds = NativeWindows.Bounds(display.Handle);
            // Moving with no button after release has no effect.
            Status(NativeWindows.WM_MOUSEMOVE, 0, 100, 100);
            check("released_pointer_no_longer_moves_frame",
                NativeWindows.Bounds(display.Handle) == releasedBounds && commits == 1);

            // An already-editing icon uses the same native single-hold path.
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            // While still editing, a single press, move to (32,22) and release gives +20,+10 and a
            // second commit.
            Status(NativeWindows.WM_MOUSEMOVE, NativeWindows.MK_LBUTTON, 32, 22);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            check("already_editing_icon_single_hold_drag_works",
                NativeWindows.Bounds(display.Handle).X == releasedBounds.X + 20
                && NativeWindows.Bounds(display.Handle).Y == releasedBounds.Y + 10
                && commits == 2);

            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            // WM_CANCELMODE during a press drops capture without committing, so the count stays 2.
            NativeWindows.SendMessage(control.Handle, NativeWindows.WM_CANCELMODE, 0, 0);
            check("native_cancel_clears_capture_without_extra_save",
                !control.DragCaptured && commits == 2);

            // Ownership loss is a genuine cancellation state, not a release or commit.
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            // Capture taken by the display must clear the icon's drag. ReleaseCapture then returns
            // capture before the next step.
            NativeWindows.SetCapture(display.Handle);
            check("capture_stolen_clears_status_drag", !control.DragCaptured);
            NativeWindows.ReleaseCapture();

            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            // Leaving edit mode during a press also releases capture.
            display.SetEditing(false);
            check("leaving_adjustment_releases_capture", !control.DragCaptured);

            // With double-click adjust off, neither a native double-click nor two quick presses
            // may enter edit mode. A manual Edit still lets a press capture. The flag is restored
            // to true afterward.
            control.DoubleClickAdjust = false;
            Status(NativeWindows.WM_LBUTTONDBLCLK, NativeWindows.MK_LBUTTON);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            check("disabled_doubleclick_does_not_edit_or_capture", !display.IsEditing && !control.DragCaptured);
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            check("disabled_doubleclick_also_blocks_real_two_down_sequence", !display.IsEditing && !control.DragCaptured);
            overlay.Edit();
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            check("manual_adjustment_allows_icon_drag_with_doubleclick_disabled", control.DragCaptured);
            Status(NativeWindows.WM_LBUTTONUP, 0);
            control.DoubleClickAdjust = true;

            // A second probe covering the overlay's current bounds, used as a foreground target.
            var probe = await ProbeWindow.StartAsync(NativeWindows.Bounds(display.Handle), display.Handle);
            try
            {
                // The system may refuse the probe's activation. In that case the three dependent
                // checks are recorded as a gap instead of failing.
                var activated = await probe.ActivateAsync();
                await Task.Delay(80);
                if (!activated || NativeWindows.GetForegroundWindow() != probe.Handle)
                {
                    gaps.Add("foreground_restore: owned other-thread probe did not obtain desktop foreground; no input or focus-lock bypass used; three checks not run");
                }
                else
                {
                    check("owned_other_ui_thread_can_take_foreground", true);
                    // Pressing the editing icon must bring the display to the foreground and
                    // capture, and the icon must remain the top hit target.
                    Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
                    check("editing_icon_press_restores_foreground_before_capture",
                        NativeWindows.GetForegroundWindow() == display.Handle && control.DragCaptured);
                    var iconBounds = NativeWindows.Bounds(control.Handle);
                    check("foreground_restore_keeps_icon_on_top",
                        NativeWindows.WindowFromPoint(new NativeWindows.Point
                        {
                            X = iconBounds.X + iconBounds.Width / 2,
                            Y = iconBounds.Y + iconBounds.Height / 2
                        }) == control.Handle);
                    Status(NativeWindows.WM_LBUTTONUP, 0);
                }
            }
            finally
            {
                await probe.DisposeAsync();
            }

            // For each future-light size with explicit Width/Height, a drag from (12,12) to (28,4)
            // must move +16,-8. It must keep the width, release capture, and commit with
            // WidthAutomatic false.
            foreach (var scale in new[] { 100, 125, 150 })
            {
                overlay.Preferences(new SubtitlePreferences { FutureLightEnabled = true, Width = display.Width, Height = display.Height }
                    .WithFutureLightSize(scale));
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                var fixedBounds = NativeWindows.Bounds(display.Handle);
                Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
                Status(NativeWindows.WM_MOUSEMOVE, NativeWindows.MK_LBUTTON, 28, 4);
                Status(NativeWindows.WM_LBUTTONUP, 0);
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                var dragged = NativeWindows.Bounds(display.Handle);
                check("future_light_icon_drag_size_" + scale,
                    dragged.X == fixedBounds.X + 16 && dragged.Y == fixedBounds.Y - 8
                    && dragged.Width == fixedBounds.Width && !control.DragCaptured);
                check("manual_width_stays_manual_size_" + scale, saved?.WidthAutomatic == false);
            }
            // Hiding during a press must release capture and leave edit mode.
            Status(NativeWindows.WM_LBUTTONDOWN, NativeWindows.MK_LBUTTON);
            overlay.Hide();
            check("hidden_overlay_releases_capture", !control.DragCaptured && !display.IsEditing);

            // Returns in edit mode with default preferences. RunAsync next saves an edit-mode
            // screenshot with the halo and then presses Done.
            overlay.Preferences(new SubtitlePreferences());
            overlay.Edit();
        }
        finally
        {
            // Runs even when a check throws, so no capture or event handler is left behind.
            NativeWindows.ReleaseCapture();
            overlay.PreferencesCommitted -= OnPreferencesCommitted;
        }
        return gaps;
    }
}
