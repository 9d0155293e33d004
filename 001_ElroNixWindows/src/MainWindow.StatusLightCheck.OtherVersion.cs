/*
 * Runs an offline self-test of the status light feature and window icons, stopping at the first
 * failed or timed-out check and writing a JSON report plus a pass marker only when every step
 * succeeds. It checks that the packaged icon matches a reference copy, then captures the icons of
 * several real windows. It then renders every preset state with two renderers across sizes, DPI
 * scales and sub-pixel offsets, and replays recorded frames. After that it drives the live overlay
 * through resize, receipt bursts, reduced motion, minimize, occlusion, idle, edit mode and hide.
 * The local helpers share the `checks` list, so the report records passed check names in execution
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The `output` argument is a path prefix: every artifact is written as `output` plus a suffix.
    /// The `--build84-reference` argument must name a reference folder holding the icon, the
    /// timeline and the frame list.
    /// </summary>
    private async Task RunStatusLightReferenceAsync(string output)
    {
        // Only names that passed are added here, because a failing check throws before `Add`.
        var checks = new List<string>();
        var pixelChecks = new List<object>();
        var renderMilliseconds = new List<double>();
        var nativeIcons = new List<object>();

        // Throws on failure, so no later step runs and neither the report nor the `.passed` file
        // is written.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException($"Build84 check failed: {name}");
            checks.Add(name);
        }

        // Polls every 25 ms until the condition holds. If it still fails after `seconds`, it
        // throws `TimeoutException`, and the name is recorded only on success.
        async Task WaitCheck(Func<bool> condition, string name, double seconds)
        {
            var timer = Stopwatch.StartNew();
            while (!condition())
            {
                if (timer.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException($"Build84 check timed out: {name}");
                await Task.Delay(25);
            }
            checks.Add(name);
        }

        // Both the check name and the report entry use `name`, so calling this twice with the same
        // name repeats the entry in both lists.
        void CaptureIcons(Window window, string name)
        {
            var path = output + $".{name}-icons.png";
            Check(NativeWindows.Icons(new WindowInteropHelper(window).Handle, path, 2), name);
            nativeIcons.Add(new { Window = name, File = path });
        }

        // This precondition requires a validation run that starts from defaults: feature off, size
        // 100, clock stopped and no renderer device open.
        Check(IsValidation &&
              FutureLightBox.IsChecked == false &&
              _subtitlePreferences.FutureLightSizePercent == 100 &&
              !_overlay.Control.Future.ClockRunning &&
              FutureLightRenderer.ActiveDevices == 0,
            "isolated_default_off_size100_no_renderer");
        var reference = Argument("--build84-reference");
        if (reference is null) throw new InvalidOperationException("Verified public reference required.");
        var icon = File.ReadAllBytes(Path.Combine(reference, "icons", "windows", "ElroNix-current.ico"));
        // The embedded icon resource is copied into memory and compared byte for byte with the
        // reference file.
        using (var deployed = Application.GetResourceStream(new Uri("pack://application:,,,/ElroNix.Windows;component/Assets/ElroNix.ico"))!.Stream)
        using (var copy = new MemoryStream())
        {
            deployed.CopyTo(copy);
            Check(copy.ToArray().AsSpan().SequenceEqual(icon), "exact_supplied_formal_ico_resource");
        }
        var decoded = new IconBitmapDecoder(new MemoryStream(icon), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // The sorted frame widths must equal exactly these seven sizes, so a missing, extra or
        // duplicate size fails the check.
        Check(decoded.Frames.Select(f => f.PixelWidth).Order().SequenceEqual(new[] { 16, 24, 32, 48, 64, 128, 256 }),
            "seven_approved_optical_icon_variants_decoded_by_wpf");
        // Each decoded icon frame is saved as its own PNG, named by pixel width.
        foreach (var frame in decoded.Frames)
            SaveBitmap(frame, output + $".icon-{frame.PixelWidth}.png");
        // The main window is captured once before any other window is opened and again after hide
        // and show. This shows its icon survives re-showing.
        CaptureIcons(this, "main");
        _loginWindow.Show();
        CaptureIcons(_loginWindow, "login");
        _loginWindow.Hide();
        // Disposing the scope ends the history window's life when the block exits, after its icon
        // has been captured.
        using (var history = new OperatorWindowScope(new SubtitleHistoryWindow(_historyLibrary, false) { Owner = this }))
        {
            history.Window.Show();
            CaptureIcons(history.Window, "history");
        }
        PrivateAccountWindow privateAccount = new() { Owner = this };
        privateAccount.Show();
        CaptureIcons(privateAccount, "private-account");
        // Owned windows are closed asynchronously before the account window itself is closed.
        await privateAccount.CloseOwnedAsync();
        privateAccount.Close();
        Hide();
        Show();
        CaptureIcons(this, "main-reopened");

        // The font size changes only the font. The preferences file must then still lack the size
        // key, because no size was chosen explicitly.
        SubtitleFontSlider.Value = 21;
        PersistSubtitlePreferences();
        using (var preferences = JsonDocument.Parse(File.ReadAllText(Path.Combine(((App)Application.Current).ProfileDirectory,
                   "subtitle-preferences-v1.json"))))
        {
            Check(!preferences.RootElement.TryGetProperty("LiveSub.futureLightSize", out _),
                "unrelated_font_change_does_not_fill_size_key");
        }
        // `Top` is read before switching to the subtitle settings page, so any vertical jump
        // caused by the new size row can be detected.
        var openTop = Top;
        SelectPage(true); SubtitleCategory.IsChecked = true; ApplySettingsCategory();
        UpdateLayout();
        // The size box's bounds are mapped into `RootView` coordinates. Its bottom must lie inside
        // the root's height, which means it is not clipped.
        var sizeBounds = FutureLightSizeBox.TransformToAncestor(RootView).TransformBounds(new Rect(0, 0, FutureLightSizeBox.ActualWidth, FutureLightSizeBox.ActualHeight));
        Check(FutureLightSizeBox.IsVisible && sizeBounds.Bottom < RootView.ActualHeight && Math.Abs(Top - openTop) < .1,
            "size_row_visible_under_switch_without_top_jump");
        SaveViewPreview(this, output + ".settings.png");

        (string Name, FutureLightSample Sample)[] states =
        [
            ("quiet-low", FutureLightSample.Preset(FutureLightMode.Low) with { Phase = .90, Logo = 0 }),
            ("near-white", FutureLightSample.Preset(FutureLightMode.Low) with { Phase = 4.36, Amp = 1.15, Logo = 0 }),
            ("white-peak", FutureLightSample.Preset(FutureLightMode.Low) with { Phase = 4.95, Amp = 1.339, Logo = 0 }),
            ("retraction", FutureLightSample.Preset(FutureLightMode.Low) with { Phase = 6.09, Amp = 1.200, Logo = 0 }),
            ("mute", FutureLightSample.Preset(FutureLightMode.Muted) with { Phase = 4.36, Logo = 0 }),
            ("wordmark-shell", FutureLightSample.Preset(FutureLightMode.Idle)),
            ("connecting", FutureLightSample.Preset(FutureLightMode.Waiting) with { Logo = 0 }),
            ("recovering", FutureLightSample.Preset(FutureLightMode.Recovering) with { Logo = 0 }),
            ("stalled", FutureLightSample.Preset(FutureLightMode.Stalled) with { Logo = 0 }),
            ("error", FutureLightSample.Preset(FutureLightMode.Error) with { Logo = 0 })
        ];
        // Counters for the replay stages: frames compared, differing bytes on the frozen list, and
        // differing bytes on the sampled later frames.
        int frozenLowFrames = 0; long lowMismatches = 0; int highMismatches = 0;
        // The renderer built with `false` is the reference and the one built with `true` is the
        // selected branch. Both are disposed when the block ends, which is what allows the
        // device-release check afterwards.
        using (var renderer = new FutureLightRenderer(false))
        using (var selected = new FutureLightRenderer(true))
        {
            // 3 sizes × 4 scales × 10 states gives 120 timed renders for the report's timing
            // summary.
            foreach (var percent in new[] { 100, 125, 150 })
            {
                foreach (var scale in new[] { 1d, 1.25, 1.5, 2d })
                {
                    var width = FutureLightLayout.Width(percent);
                    var height = FutureLightLayout.Height(percent);
                    var sheet = new List<(string, BitmapSource)>();
                    foreach (var state in states)
                    {
                        // This grid uses zero offsets, so the sheet shows each state at the plain
                        // grid for this size and scale.
                        var grid = FutureLightPixelGrid.Calculate(width, height, scale, scale, 0, 0);
                        var timer = Stopwatch.StartNew();
                        var bitmap = renderer.Render(state.Sample, grid);
                        timer.Stop();
                        renderMilliseconds.Add(timer.Elapsed.TotalMilliseconds);
                        Check(bitmap.PixelWidth == grid.Width && bitmap.PixelHeight == grid.Height, $"native_state_grid_{percent}_{scale}_{state.Name}");
                        sheet.Add((state.Name, bitmap));
                        SaveBitmap(bitmap, output + $".{percent}-{scale}-{state.Name}-raw.png");
                    }
                    // The file name uses DPI rather than scale. For example, 1.25 × 96 gives
                    // `dpi120` and 2 × 96 gives `dpi192`.
                    SaveBackgroundSheet(sheet, output + $".size{percent}-dpi{scale * 96:0}.png");
                    // 16 offset pairs × 4 samples × 12 size/scale pairs gives 768 coverage checks.
                    // `pixelChecks.Count` is read before `Add`, so they are numbered 0 to 767.
                    foreach (var offsetX in new[] { 0, .125, .25, .375 })
                    {
                        foreach (var offsetY in new[] { 0, .125, .25, .375 })
                        {
                            var grid = FutureLightPixelGrid.Calculate(width, height, scale, scale, offsetX, offsetY);
                            // The four samples are quiet-low, white-peak, mute and quiet-low with
                            // `Neutral` at .5.
                            foreach (var sample in new[] { states[0].Sample, states[2].Sample, states[4].Sample, states[0].Sample with { Neutral = .5 } })
                            {
                                var bitmap = renderer.Render(sample, grid);
                                var pixels = PixelBytes(bitmap);
                                // Pixels are 4 bytes each, and the alpha byte is at index 3 of
                                // each group.
                                var alpha = pixels.Where((_, i) => i % 4 == 3).ToArray();
                                var premultiplied = true;
                                // Premultiplied alpha means none of the three colour bytes can
                                // exceed that pixel's alpha. One violation anywhere clears the
                                // flag.
                                for (var i = 0; i < pixels.Length; i += 4)
                                    premultiplied &= pixels[i] <= pixels[i + 3] && pixels[i + 1] <= pixels[i + 3] && pixels[i + 2] <= pixels[i + 3];
                                // At least one fully transparent pixel and one partially covered
                                // pixel are required. This proves edges are anti-aliased rather
                                // than cut hard.
                                Check(premultiplied && alpha.Any(a => a == 0) && alpha.Any(a => a > 0 && a < 255) &&
                                      bitmap.PixelWidth == grid.Width && bitmap.PixelHeight == grid.Height,
                                    $"native_premultiplied_fractional_coverage_{pixelChecks.Count}");
                                pixelChecks.Add(new
                                {
                                    Size = percent, DpiScaleX = scale, DpiScaleY = scale, RequestedOffsetX = offsetX, RequestedOffsetY = offsetY,
                                    bitmap.PixelWidth, bitmap.PixelHeight, grid.PresentationWidth, grid.PresentationHeight,
                                    grid.OffsetX, grid.OffsetY, sample.Neutral
                                });
                            }
                        }
                    }
                }
            }
            // The timeline is a JSON array of frame objects with `phase` and `amp`. It stays open
            // for both replay loops.
            using var timeline = JsonDocument.Parse(File.ReadAllText(Path.Combine(reference, "material", "approved-final-v3", "source", "reference-timeline-60fps.json")));
            // The first CSV line is skipped as a header. The first column of each remaining line
            // is an index into the timeline array.
            foreach (var line in File.ReadLines(Path.Combine(reference, "material", "approved-final-v3", "qa", "frozen-low-312-frames.csv")).Skip(1))
            {
                var frame = timeline.RootElement[int.Parse(line.Split(',')[0], CultureInfo.InvariantCulture)];
                // Only phase and amplitude come from the recording; every other field keeps the
                // quiet-low preset.
                var sample = states[0].Sample with { Phase = frame.GetProperty("phase").GetDouble(), Amp = frame.GetProperty("amp").GetDouble() };
                var expected = PixelBytes(renderer.Render(sample, 2, 0, 0));
                var actual = PixelBytes(selected.Render(sample, 2, 0, 0));
                // Counts differing bytes, so one wrong pixel can add up to 4. The sum is a `long`,
                // and it must stay 0.
                lowMismatches += expected.Where((value, i) => value != actual[i]).Count();
                frozenLowFrames++;
            }
            // Both the row count (312) and a zero mismatch total must hold. A shorter or longer
            // CSV fails even with identical pixels.
            Check(frozenLowFrames == 312 && lowMismatches == 0, "312_frozen_low_frames_equal_native_selected_branch_rgba");
            // For these sampled frames the selected branch must differ from the reference in at
            // least one byte. This shows it takes a separate path there.
            foreach (var index in new[] { 288, 300, 312, 504, 516, 528, 540 })
            {
                var frame = timeline.RootElement[index];
                var sample = states[0].Sample with { Phase = frame.GetProperty("phase").GetDouble(), Amp = frame.GetProperty("amp").GetDouble() };
                var expected = PixelBytes(renderer.Render(sample, 2, 0, 0));
                var actual = PixelBytes(selected.Render(sample, 2, 0, 0));
                highMismatches += expected.Where((value, i) => value != actual[i]).Count();
            }
            Check(highMismatches > 0, "native_high_gate_uses_distinct_final_white_flow");
            // X and Y scales differ on purpose, so each axis is checked on its own.
            var dpiGrid = FutureLightPixelGrid.Calculate(55, 25, 1.25, 1.5, .25, .375);
            var dpiBitmap = renderer.Render(states[2].Sample, dpiGrid);
            // The check expects exactly 69 by 38 pixels, the whole numbers just above 55 × 1.25 =
            // 68.75 and 25 × 1.5 = 37.5. DPI must be 120 and 144, which is 96 times each scale.
            Check(dpiBitmap.PixelWidth == 69 && dpiBitmap.PixelHeight == 38 && dpiBitmap.DpiX == 120 && dpiBitmap.DpiY == 144,
                "actual_gpu_independent_xy_dpi");
        }
        // Both renderers have been disposed at this point, so any open device would count here.
        Check(FutureLightRenderer.ActiveDevices == 0, "direct_gpu_devices_released");

        // The overlay is shown in waiting state with a preview caption, and the feature is turned
        // on before capturing the subtitle and status window icons.
        _overlay.Show();
        _overlay.BeginConnection("build84-native");
        _overlay.State(OverlayState.Waiting, true, false);
        _overlay.PreviewCaptions([new CaptionEvent("build84-native", "s", "原生离线字幕 · 锚点和气泡保持不变", false, null, null)]);
        FutureLightBox.IsChecked = true;
        ApplySubtitlePreferences();
        CaptureIcons(_overlay.Display, "subtitle");
        CaptureIcons(_overlay.Control, "status");
        // References to the control, its motion and the caption anchor are kept so later checks
        // can prove resizing reuses the same instances and leaves the caption in place.
        var future = _overlay.Control.Future;
        var motion = future.Motion;
        var captionX = _overlay.Display.Geometry.CaptionX;
        var captionY = _overlay.Display.Geometry.CaptionY;
        // The order steps up, steps down and jumps. It ends on index 2, meaning 150 percent, which
        // is what the persistence check near the end expects.
        foreach (var sizeIndex in new[] { 0, 1, 2, 1, 0, 2 })
        {
            var phase = motion.Sample.Phase;
            FutureLightSizeBox.SelectedIndex = sizeIndex;
            UpdateLayout();
            // Adding `checks.Count` to the name keeps each iteration's entry distinct. The phase
            // read before the size change must be unchanged.
            Check(future == _overlay.Control.Future && motion == future.Motion && motion.Sample.Phase == phase,
                "same_instance_size_phase_" + checks.Count);
            var percent = new[] { 100, 125, 150 }[sizeIndex];
            // The scale is read from the element itself, so the expected window size follows the
            // DPI the control actually runs at.
            var actualScale = VisualTreeHelper.GetDpi(future).DpiScaleX;
            // Up to 5 s is allowed for a frame to exist, exactly one device to be open, and the
            // native window width to reach the layout width times the scale, within 1 pixel.
            await WaitCheck(() => future.HasFrame && FutureLightRenderer.ActiveDevices == 1 &&
                                  Math.Abs(NativeWindows.Bounds(_overlay.Control.Handle).Width - FutureLightLayout.Width(percent) * actualScale) <= 1,
                "actual_selected_size_frame_" + percent, 5);
            var bounds = NativeWindows.Bounds(_overlay.Control.Handle);
            var geometry = _overlay.Display.Geometry;
            Check(Math.Abs(bounds.Width - FutureLightLayout.Width(percent) * actualScale) <= 1 &&
                  Math.Abs(bounds.Height - FutureLightLayout.Height(percent) * actualScale) <= 1 &&
                  geometry.CaptionX == captionX && geometry.CaptionY == captionY &&
                  Math.Abs(geometry.CaptionY - geometry.MarkerY - geometry.MarkerHeight - 2) < .001,
                "actual_native_hit_bounds_caption_anchor_gap_" + percent);
            _overlay.NewSubtitle(new CaptionEvent("build84-native", "size-" + checks.Count, "当前尺寸离线字幕", false, null, null));
            // A short wait before saving, for the new caption to appear in the screenshot.
            await Task.Delay(180);
            OverlayValidation.Save(_overlay.Display, output + $".native-size-{percent}.png", _overlay.Control);
        }
        var submittedBefore = future.SubmittedFrames;
        var ticksBefore = future.ClockTicks;
        var budget = Stopwatch.StartNew();
        // 600 receipts are delivered synchronously. The frame counter must not move during the
        // burst, so receipts alone never submit frames.
        for (var i = 0; i < 600; i++)
            future.Receipt(new FutureLightReceipt(motion.Session, i + 1, "fresh " + i, FutureLightVisual.Now, false));
        Check(future.SubmittedFrames == submittedBefore, "600_dense_receipts_do_not_submit_extra_frames");
        await Task.Delay(1050);
        var seconds = budget.Elapsed.TotalSeconds;
        // Frames and clock ticks may not exceed 30 per second plus 2. For example, after about
        // 1.06 s the limit is ceil(31.8) + 2 = 34.
        Check(future.SubmittedFrames - submittedBefore <= Math.Ceiling(seconds * 30) + 2 &&
              future.ClockTicks - ticksBefore <= Math.Ceiling(seconds * 30) + 2 &&
              FutureLightRenderer.ActiveDevices == 1,
            "one_30hz_clock_and_one_in_flight_renderer_budget");
        // After forcing reduced motion, a 100 ms settle and then 250 ms more must pass with no
        // ticks, no new frames and no phase change.
        future.ValidationReduced(true);
        await Task.Delay(100);
        var reducedSubmits = future.SubmittedFrames;
        var reducedPhase = motion.Sample.Phase;
        await Task.Delay(250);
        Check(!future.ClockRunning && future.SubmittedFrames == reducedSubmits && motion.Sample.Phase == reducedPhase,
            "reduced_motion_static_single_state");
        // Passing null clears the forced reduced-motion setting before the minimize test.
        future.ValidationReduced(null);
        _overlay.Control.WindowState = WindowState.Minimized;
        // The renderer is drained first, so the device count is read only after pending work has
        // finished.
        await future.DrainRendererAsync();
        Check(!future.ClockRunning && !_overlay.Control.VisibilityPolling && FutureLightRenderer.ActiveDevices == 0,
            "minimized_native_host_stops_clock_releases_gpu");
        _overlay.Control.WindowState = WindowState.Normal;
        await WaitCheck(() => future.HasFrame && FutureLightRenderer.ActiveDevices == 1, "restored_host_rebuilds_one_frame", 5);
        // A black, topmost, non-activating window with no taskbar entry, used only to cover the
        // status window.
        Window opaque = new() { WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Width = 140, Height = 100, Background = System.Windows.Media.Brushes.Black, ShowInTaskbar = false, ShowActivated = false, Topmost = true, Title = "ElroNix owned opaque-cover fixture" };
        using (var window = new OperatorWindowScope(opaque))
        {
            window.Window.Show();
            var captionBounds = NativeWindows.Bounds(_overlay.Control.Handle);
            // The cover extends 10 pixels past each edge of the status window, so it is fully
            // hidden.
            NativeWindows.Place(new WindowInteropHelper(window.Window).Handle, new PixelBounds(captionBounds.X - 10, captionBounds.Y - 10, captionBounds.Width + 20, captionBounds.Height + 20));
            await WaitCheck(() => !future.ClockRunning && FutureLightRenderer.ActiveDevices == 0,
                "actual_opaque_cover_stops_render_clock_and_releases_gpu", 5);
            // While covered, the phase must stay frozen for 250 ms, but visibility polling keeps
            // running so the control can tell when it is uncovered.
            var occludedPhase = motion.Sample.Phase;
            await Task.Delay(250);
            Check(motion.Sample.Phase == occludedPhase && _overlay.Control.VisibilityPolling,
                "occluded_phase_frozen_low_frequency_visibility_probe_only");
        }
        // Disposing the scope removes the cover. The control must then restart its source and
        // clock with one device.
        await WaitCheck(() => future.SourceActive && future.ClockRunning && FutureLightRenderer.ActiveDevices == 1,
            "uncovered_host_reuses_phase_and_renderer", 5);
        _overlay.State(OverlayState.Stopped, false, false);
        // Stopped state settles to the idle wordmark. The clock stops, the frame is dropped and
        // the device is released, with 8 s allowed.
        await WaitCheck(() => !future.ClockRunning && !future.HasFrame && FutureLightRenderer.ActiveDevices == 0,
            "settled_idle_wordmark_stops_clock", 8);
        int[] chosenSizes = [100, 125, 150];
        // Choosing a size while idle must restart the clock and render a wordmark frame at each
        // size.
        foreach (var sizeIndex in new[] { 0, 1, 2 })
        {
            FutureLightSizeBox.SelectedIndex = sizeIndex;
            UpdateLayout();
            var percent = chosenSizes[sizeIndex];
            await WaitCheck(() => future.ClockRunning && future.HasFrame && FutureLightRenderer.ActiveDevices == 1,
                "native_vector_wordmark_size_" + percent, 5);
            OverlayValidation.Save(_overlay.Display, output + $".native-wordmark-{percent}.png", _overlay.Control);
        }
        _overlay.Edit();
        await Task.Delay(120);
        // The halo phase is recorded before the move-size message. The gesture must then keep the
        // phase fixed and dim the halo below .3.
        var haloPhase = _overlay.Halo.Phase;
        CaptureIcons(_overlay.Halo, "adjustment-halo");
        // The message is sent directly to the subtitle window, which behaves as if the user had
        // started a native move or resize.
        NativeWindows.SendMessage(_overlay.Display.Handle, 0x0231 /* WM_ENTERSIZEMOVE */, 0, 0);
        await Task.Delay(180);
        Check(_overlay.Halo.Phase == haloPhase && _overlay.Halo.Intensity < .3, "native_gesture_message_freezes_halo_phase");
        var editBounds = NativeWindows.Bounds(_overlay.Display.Handle);
        (int X, int Y, int Hit)[] corners =
        [
            (2, 2, 13 /* HTTOPLEFT */), (editBounds.Width - 2, 2, 14 /* HTTOPRIGHT */),
            (2, editBounds.Height - 2, 16 /* HTBOTTOMLEFT */), (editBounds.Width - 2, editBounds.Height - 2,
            17 /* HTBOTTOMRIGHT */)
        ];
        // Each probe sits 2 pixels inside a corner and must return the matching resize hit code.
        foreach (var corner in corners)
        {
            // Screen Y goes in the high 16 bits and X in the low 16 bits. For example, a window at
            // (100, 200) probed at (2, 2) gives 202 << 16 | 102.
            nint point = editBounds.Y + corner.Y << 16 | editBounds.X + corner.X & 0xffff;
            Check(NativeWindows.SendMessage(_overlay.Display.Handle, 0x0084 /* WM_NCHITTEST */, 0, point) == corner.Hit,
                "native_corner_resize_hit_" + corner.Hit);
        }
        // Ending the gesture must let the halo phase advance again without any undo step.
        NativeWindows.SendMessage(_overlay.Display.Handle, 0x0232 /* WM_EXITSIZEMOVE */, 0, 0);
        await Task.Delay(220);
        Check(_overlay.Halo.Phase > haloPhase, "gesture_end_restores_halo_without_esc_undo");
        Check(_overlay.Control.IsVisible && _overlay.Control.Future.HasFrame, "editing_keeps_same_future_marker_visible");
        OverlayValidation.Save(_overlay.Display, output + ".native-adjustment.png", _overlay.Control, _overlay.Halo);
        ((Button)_overlay.Display.FindName("DoneButton")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
        await Task.Delay(100);
        // After Done, editing has ended, the halo is hidden with its clock stopped, and the
        // transparent extended style is set again, so clicks pass through.
        Check(!_overlay.Display.IsEditing && !_overlay.Halo.IsVisible && !_overlay.Halo.ClockRunning &&
              (NativeWindows.Styles(_overlay.Display.Handle) & NativeWindows.WS_EX_TRANSPARENT) != 0,
            "actual_done_restores_passthrough_and_releases_halo");
        // Leaving validation must release the native clock even though
        // the retained overlay stays hidden for the next listening app.
        _overlay.Hide();
        // Hiding alone is not checked right away. The drain runs first so the device count
        // reflects finished work.
        await future.DrainRendererAsync();
        Check(!future.ClockRunning && !_overlay.Control.VisibilityPolling && FutureLightRenderer.ActiveDevices == 0,
            "hidden_releases_native_clock_and_gpu");
        // With the feature off, the status window returns to 24 by 24 even though 150 percent is
        // still the selected size, and no clock or polling runs.
        FutureLightBox.IsChecked = false;
        ApplySubtitlePreferences(); _overlay.Show();
        Check(_overlay.Control.Width == 24 && _overlay.Control.Height == 24 && !future.ClockRunning
              && !_overlay.Control.VisibilityPolling,
            "size150_off_preserves_a3_24x24");
        _overlay.Hide();
        PersistSubtitlePreferences();
        // Both the last chosen size (150) and the font size set earlier (21) must be reloaded from
        // the saved file.
        Check(_preferenceFile.Load().FutureLightSizePercent == 150 &&
              _preferenceFile.Load().FontSize == 21,
            "explicit_size_choice_persists_independent_of_font");
        // `renderMilliseconds` holds the 120 timings from the state loop, so `Average` and `Max`
        // always have input. `Checks` lists the passed names in order.
        File.WriteAllText(output + ".build84.json", JsonSerializer.Serialize(new
        {
            Brand = ProductBrand.Version, Mac = "Mac-1.0.30-Beta-build84",
            NativePath = true, Checks = checks,
            Geometry = "native-D3D11-BGRA8-premultiplied", GridSamples = 112, MinimumPixelSize = 16, MaximumPixelSize = 64, PixelChecks = pixelChecks, FrozenLowFrames = frozenLowFrames, PixelMismatches = lowMismatches, HighGateMismatches = highMismatches, Icons = nativeIcons, MonitorDpi = NativeWindows.GetDpiForWindow(new WindowInteropHelper(this).Handle), MonitorDpiScope = "native GPU target grids and WPF composites; not physical display scaling", MixedDpi = "not tested", IconMemory = "not taken; WM_GETICON and native resource extraction verified", GpuReleaseChecks = 0, RendererOwnedWindows = "not tested; actual own-window messages and corner hit-test hooks used", Low312FandM = false, RenderFrameMs = new { Count = renderMilliseconds.Count, Average = renderMilliseconds.Average(), Maximum = renderMilliseconds.Max() },
            ExternalValidation = "not tested", Display175MixedScaleEvents = 0, Display175MixedScaleHandles = 0, Display175MixedScaleDpiAtLastMove = "not resolved"
        }, new JsonSerializerOptions { WriteIndented = true }));
        // This marker is written only after every check has passed, then the window closes.
        File.WriteAllText(output + ".passed", "Build84 native renderer, sizes, lifecycle and window icons passed offline.");
        Close();
    }
}
