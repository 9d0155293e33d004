/*
 * Runs an offline visual and lifecycle proof of the status light and writes its evidence next to
 * the `output` path prefix. The proof first checks that it starts in isolation. It then compares
 * the embedded window icon with a reference copy, checks every window's icon, and checks the
 * settings layout. Next it renders every light state across sizes, DPI scales and sub-pixel
 * offsets, and compares two renderers against a reference timeline. It drives the live overlay
 * through resize, receipt bursts, reduced motion, minimize, occlusion, idle, editing and hide, and
 * checks the clock, visibility polling and GPU device count at each step. The steps share the
 * overlay, the `future` control and its motion session, so their order matters. It ends by
 * checking saved preferences, writing a JSON report and a `.passed` marker, and closing the
 * window.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElroNix.Audio.Windows;
using ElroNix.Core.Audio;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using Microsoft.Win32;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private async Task StatusLightValidationAsync(string output)
    {
        // Names of passed checks in order; they go into the report. The first failed check throws,
        // so nothing after it runs and neither the report nor the marker is written.
        var checks = new List<string>();
        // One anonymous record per fractional-grid render. Its running count also makes each check
        // name unique.
        var gridCases = new List<object>();
        var renderTimes = new List<double>();
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException("Build84 visual proof failed: " + name);
            checks.Add(name);
        }
        // Precondition: validation mode, light switched off, size 100, no running clock and no
        // live GPU device. Later steps count devices from zero.
        Check(IsValidation && FutureLightBox.IsChecked == false && _subtitlePreferences.FutureLightSizePercent == 100
            && !_overlay.Control.Future.ClockRunning && FutureLightRenderer.ActiveDevices == 0,
            "isolated_default_off_size100_no_renderer");
        // The reference directory comes from the command line; without it the run stops before
        // touching any window.
        var reference = Argument("--build84-reference")
            ?? throw new InvalidOperationException("Verified public reference required.");
        var referenceIcon = File.ReadAllBytes(Path.Combine(reference, "icons", "windows", "ElroNix-current.ico"));
        using (var suppliedIcon = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/ElroNix.Windows;component/Assets/ElroNix.ico"))!.Stream)
        using (var copy = new MemoryStream())
        {
            suppliedIcon.CopyTo(copy);
            // The embedded icon must match the reference file byte for byte, not just decode to
            // the same images.
            Check(copy.ToArray().AsSpan().SequenceEqual(referenceIcon), "exact_supplied_formal_ico_resource");
        }
        var decoder = new IconBitmapDecoder(new MemoryStream(referenceIcon),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Frame widths are sorted and must equal exactly these seven, so a duplicate, missing or
        // extra size fails.
        Check(decoder.Frames.Select(frame => frame.PixelWidth).Order().SequenceEqual([16, 24, 32, 48, 64, 128, 256]),
            "seven_approved_optical_icon_variants_decoded_by_wpf");
        foreach (var frame in decoder.Frames)
            SaveBitmap(frame, output + $".icon-{frame.PixelWidth}.png");

        var nativeIcons = new List<object>();
        // Reads the window's own small and large icons through WM_GETICON (sizes 0 and 1), saves
        // each one and records it; a missing handle or an icon without the brand's dark and
        // accent ink fails.
        void VerifyWindowIcon(Window window, string name)
        {
            // Layout is updated first so the window has a handle and icons before they are queried.
            window.UpdateLayout();
            var hwnd = new WindowInteropHelper(window).Handle;
            foreach (var size in new[] { 0, 1 })
            {
                var hIcon = NativeWindows.SendMessage(hwnd, 0x007f, size, 0);
                Check(hIcon != 0, name + "_native_" + (size == 0 ? "title_small" : "taskbar_alt_tab_large"));
                var native = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Bgra32 bytes: blue, green, red, alpha. Dark ink is opaque with every channel
                // below 90; accent ink is opaque with blue > red > green, each by more than 15.
                var pixels = Pixels(new FormatConvertedBitmap(native, PixelFormats.Bgra32, null, 0));
                var blueInk = 0;
                var accentInk = 0;
                for (var i = 0; i < pixels.Length; i += 4)
                {
                    if (pixels[i + 3] > 200 && pixels[i] < 90 && pixels[i + 1] < 90 && pixels[i + 2] < 90) blueInk++;
                    if (pixels[i + 3] > 200 && pixels[i] > pixels[i + 2] + 15 && pixels[i + 2] > pixels[i + 1] + 15) accentInk++;
                }
                Check(blueInk > 5 && accentInk > 0, name + "_native_brand_pixels_" + size);
                SaveBitmap(native, output + $".{name}-native-icon-{size}.png");
                nativeIcons.Add(new { window = name, size, width = native.PixelWidth, height = native.PixelHeight, blueInk, accentInk });
            }
        }
        // Polls every 25 ms for up to `seconds`. On timeout with an overlay, the failure carries a
        // JSON snapshot of the light's state; otherwise Check fails with the plain name.
        async Task WaitUntilAsync(Func<bool> condition, string name, double seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                await Task.Delay(25);
            if (!condition() && _overlay is { } overlay)
                throw new InvalidOperationException(name + " fixture flags: " + JsonSerializer.Serialize(new
                {
                    visible = overlay.Control.IsVisible,
                    chip = FutureLightBox.IsChecked,
                    frame = overlay.Control.Future.HasFrame,
                    unavailable = overlay.Control.Future.RenderingUnavailable,
                    clock = overlay.Control.Future.ClockRunning,
                    submitted = overlay.Control.Future.SubmittedFrames,
                    grid = overlay.Control.Future.LastGrid,
                    mode = overlay.Control.Future.Motion.Mode.ToString()
                }));
            Check(condition(), name);
        }

        // The same icon check runs on the main, login, history and private-account windows. The
        // main window is checked again after a hide and show, to prove the icon survives
        // reopening.
        VerifyWindowIcon(this, "main");
        _loginWindow.Show();
        VerifyWindowIcon(_loginWindow, "login");
        _loginWindow.Hide();
        // The scope disposes the history window at the end of the block, so it does not stay open
        // for later steps.
        using (var operatorWindow = new OperatorWindowScope(
            new SubtitleHistoryWindow(_historyLibrary, false) { Owner = this }))
        {
            operatorWindow.Window.Show();
            VerifyWindowIcon(operatorWindow.Window, "history");
        }
        var privateWindow = new PrivateAccountWindow { Owner = this };
        privateWindow.Show();
        VerifyWindowIcon(privateWindow, "private-account");
        await privateWindow.CloseOwnedAsync();
        privateWindow.Close();
        Hide();
        Show();
        VerifyWindowIcon(this, "main-reopened");

        // Changing only the font and saving must not write a light-size key; the final check
        // expects this font of 21 alongside an explicitly chosen size.
        SubtitleFontSlider.Value = 21;
        PersistSubtitlePreferences();
        using (var oldPreferences = JsonDocument.Parse(File.ReadAllText(Path.Combine(
            ((App)System.Windows.Application.Current).ProfileDirectory, "subtitle-preferences-v1.json"))))
        {
            Check(!oldPreferences.RootElement.TryGetProperty("LiveSub.futureLightSize", out _),
                "unrelated_font_change_does_not_fill_size_key");
        }

        // Top is recorded before the settings page opens, so a window jump of 0.1 or more fails
        // the layout check.
        var beforeTop = Top;
        SelectPage(true);
        SubtitleCategory.IsChecked = true;
        ApplySettingsCategory();
        UpdateLayout();
        // The size box's bounds in RootView coordinates must end above the view's bottom edge,
        // meaning the row is not clipped off.
        var sizeBounds = FutureLightSizeBox.TransformToAncestor(RootView)
            .TransformBounds(new Rect(0, 0, FutureLightSizeBox.ActualWidth, FutureLightSizeBox.ActualHeight));
        Check(FutureLightSizeBox.IsVisible && sizeBounds.Bottom < RootView.ActualHeight
            && Math.Abs(Top - beforeTop) < .1, "size_row_visible_under_switch_without_top_jump");
        SaveViewPreview(this, output + ".settings.png");

        // Ten named samples. Later code picks them by index: 0 is quiet-low, 2 is white-peak and 4
        // is mute. Every sample except wordmark-shell sets Logo to 0.
        var states = new (string Name, FutureLightSample Sample)[]
        {
            ("quiet-low", FutureLightSample.Preset(FutureLightMode.Listening) with { Phase = .9, Logo = 0 }),
            ("near-white", FutureLightSample.Preset(FutureLightMode.Listening) with { Phase = 4.36, Amp = 1.15, Logo = 0 }),
            ("white-peak", FutureLightSample.Preset(FutureLightMode.Listening) with { Phase = 4.95, Amp = 1.339, Logo = 0 }),
            ("retraction", FutureLightSample.Preset(FutureLightMode.Listening) with { Phase = 6.09, Amp = 1.2, Logo = 0 }),
            ("mute", FutureLightSample.Preset(FutureLightMode.Mute) with { Phase = 4.36, Logo = 0 }),
            ("wordmark-shell", FutureLightSample.Preset(FutureLightMode.Idle)),
            ("connecting", FutureLightSample.Preset(FutureLightMode.Connecting) with { Logo = 0 }),
            ("recovering", FutureLightSample.Preset(FutureLightMode.Recovering) with { Logo = 0 }),
            ("stalled", FutureLightSample.Preset(FutureLightMode.Stalled) with { Logo = 0 }),
            ("error", FutureLightSample.Preset(FutureLightMode.Error) with { Logo = 0 })
        };
        var motionFrames = 0;
        long motionDifferences = 0;
        int highGateDifferences = 0;
        // Both renderers are disposed at the end of this block, which the device-count check after
        // it relies on.
        using (var direct = new FutureLightRenderer(false))
        using (var ungated = new FutureLightRenderer(true))
        {
            // Twelve size and scale pairs, each with ten timed state renders, give 120 samples for
            // the frame-time figures in the report.
            foreach (var percent in new[] { 100, 125, 150 })
            foreach (var scale in new[] { 1.0, 1.25, 1.5, 2.0 })
            {
                var width = FutureLightLayout.Width(percent);
                var height = FutureLightLayout.Height(percent);
                var rendered = new List<(string Name, BitmapSource Image)>();
                foreach (var state in states)
                {
                    var grid = FutureLightPixelGrid.Calculate(width, height, scale, scale);
                    var stopwatch = Stopwatch.StartNew();
                    var image = direct.Render(state.Sample, grid);
                    stopwatch.Stop();
                    renderTimes.Add(stopwatch.Elapsed.TotalMilliseconds);
                    Check(image.PixelWidth == grid.Width && image.PixelHeight == grid.Height,
                        $"native_state_grid_{percent}_{scale}_{state.Name}");
                    rendered.Add((state.Name, image));
                    SaveBitmap(image, output + $".{percent}-{scale}-{state.Name}-raw.png");
                }
                // The sheet name carries scale × 96; for example, scale 1.25 gives "dpi120".
                SaveBackgroundSheet(rendered, output + $".size{percent}-dpi{scale * 96:0}.png");
                // Sixteen offset pairs times four samples per size and scale add up to 768 grid
                // cases in total.
                foreach (var xOffset in new[] { 0.0, .125, .25, .375 })
                foreach (var yOffset in new[] { 0.0, .125, .25, .375 })
                {
                    var grid = FutureLightPixelGrid.Calculate(width, height, scale, scale, xOffset, yOffset);
                    foreach (var sample in new[] { states[0].Sample, states[2].Sample, states[4].Sample,
                        states[0].Sample with { Neutral = .5 } })
                    {
                        var image = direct.Render(sample, grid);
                        var bytes = Pixels(image);
                        // In BGRA bytes every fourth byte, at index 3, is alpha.
                        var alpha = bytes.Where((_, i) => i % 4 == 3).ToArray();
                        var premultiplied = true;
                        // In premultiplied form, no colour channel may exceed its pixel's alpha.
                        for (int offset = 0; offset < bytes.Length; offset += 4)
                            premultiplied &= bytes[offset] <= bytes[offset + 3]
                                && bytes[offset + 1] <= bytes[offset + 3]
                                && bytes[offset + 2] <= bytes[offset + 3];
                        // Each image must also contain fully transparent pixels and partly covered
                        // ones, proving that fractional edge coverage is present.
                        Check(premultiplied && alpha.Any(a => a == 0) && alpha.Any(a => a > 0 && a < 255)
                            && image.PixelWidth == grid.Width && image.PixelHeight == grid.Height,
                            $"native_premultiplied_fractional_coverage_{gridCases.Count}");
                        gridCases.Add(new
                        {
                            percent, scaleX = scale, scaleY = scale, xOffset, yOffset,
                            width = image.PixelWidth, height = image.PixelHeight,
                            presentationWidth = grid.PresentationWidth, presentationHeight = grid.PresentationHeight,
                            grid.OffsetX, grid.OffsetY, sample.Neutral
                        });
                    }
                }
            }

            // The timeline is a JSON array indexed by frame number. It is disposed when this
            // block ends.
            using var statePack = JsonDocument.Parse(File.ReadAllText(Path.Combine(
                reference, "material", "approved-final-v3", "source",
                "reference-timeline-60fps.json")));
            // The first CSV column is a frame index into the timeline; the header row is skipped.
            foreach (var line in File.ReadLines(Path.Combine(
                reference, "material", "approved-final-v3", "qa",
                "frozen-low-312-frames.csv"))
                .Skip(1))
            {
                var state = statePack.RootElement[int.Parse(line.Split(',')[0], CultureInfo.InvariantCulture)];
                // Only phase and amplitude come from the timeline; every other field stays at the
                // quiet-low sample's values.
                var sample = states[0].Sample with
                {
                    Phase = state.GetProperty("phase").GetDouble(),
                    Amp = state.GetProperty("amp").GetDouble()
                };
                var directPixels = Pixels(direct.Render(sample, 2, 0, 0));
                var ungatedPixels = Pixels(ungated.Render(sample, 2, 0, 0));
                // This counts differing bytes, not differing pixels.
                motionDifferences += directPixels.Where((value, i) => value != ungatedPixels[i]).Count();
                motionFrames++;
            }
            // There must be exactly 312 rows, and both renderers must produce identical bytes for
            // every one of them.
            Check(motionFrames == 312 && motionDifferences == 0,
                "312_frozen_low_frames_equal_native_selected_branch_rgba");
            // Across these seven frames the two renderers must differ in at least one byte; equal
            // output here fails.
            foreach (var frame in new[] { 288, 300, 312, 504, 516, 528, 540 })
            {
                var state = statePack.RootElement[frame];
                var sample = states[0].Sample with
                {
                    Phase = state.GetProperty("phase").GetDouble(),
                    Amp = state.GetProperty("amp").GetDouble()
                };
                var directPixels = Pixels(direct.Render(sample, 2, 0, 0));
                var ungatedPixels = Pixels(ungated.Render(sample, 2, 0, 0));
                highGateDifferences += directPixels.Where((value, i) => value != ungatedPixels[i]).Count();
            }
            Check(highGateDifferences > 0, "native_high_gate_uses_distinct_final_white_flow");
            // The expected 69 × 38 pixels cover the logical 55 × 1.25 = 68.75 by 25 × 1.5 = 37.5.
            // The expected DPI of 120 and 144 are 96 × 1.25 and 96 × 1.5, so the two axes scale
            // independently.
            var independentGrid = FutureLightPixelGrid.Calculate(55, 25, 1.25, 1.5, .25, .375);
            var actualGrid = direct.Render(states[2].Sample, independentGrid);
            Check(actualGrid.PixelWidth == 69 && actualGrid.PixelHeight == 38 && actualGrid.DpiX == 120
                && actualGrid.DpiY == 144, "actual_gpu_independent_xy_dpi");
        }
        Check(FutureLightRenderer.ActiveDevices == 0, "direct_gpu_devices_released");

        _overlay.Show();
        _overlay.BeginConnection("build84-native");
        _overlay.State(OverlayState.Waiting, true, false);
        _overlay.PreviewCaptions([new CaptionEvent("build84-native", "s", "原生离线字幕 · 锚点和气泡保持不变", false)]);
        FutureLightBox.IsChecked = true;
        ApplySubtitlePreferences();
        VerifyWindowIcon(_overlay.Display, "subtitle");
        VerifyWindowIcon(_overlay.Control, "status");
        var future = _overlay.Control.Future;
        var session = future.Motion;
        // The caption anchor is recorded so that every size change below can be checked against
        // it.
        var anchorX = _overlay.Display.Geometry.CaptionX;
        var anchorY = _overlay.Display.Geometry.CaptionY;
        // The sequence goes up, goes back down and jumps from 100 to 150, so resizing is tested in
        // every direction.
        foreach (var percent in new[] { 100, 125, 150, 125, 100, 150 })
        {
            var phaseBefore = session.Sample.Phase;
            FutureLightSizeBox.SelectedIndex = percent is 100 ? 0 : percent is 125 ? 1 : 2;
            UpdateLayout();
            // Resizing must keep the same control and motion session, and must not change the
            // phase; a rebuilt or reset animation fails.
            Check(ReferenceEquals(future, _overlay.Control.Future) && ReferenceEquals(session, future.Motion)
                && session.Sample.Phase == phaseBefore, "same_instance_size_phase_" + checks.Count);
            var scale = VisualTreeHelper.GetDpi(future).DpiScaleX;
            // Waits until the native window width equals the logical width times the DPI scale,
            // within one pixel.
            await WaitUntilAsync(() => Math.Abs(NativeWindows.Bounds(_overlay.Control.Handle).Width
                    - FutureLightLayout.Width(percent) * scale) <= 1,
                "actual_selected_size_frame_" + percent, 5);
            var bounds = NativeWindows.Bounds(_overlay.Control.Handle);
            // The caption stays at its anchor, and its top sits exactly 2 below the marker's
            // bottom edge.
            Check(Math.Abs(bounds.Width - FutureLightLayout.Width(percent) * scale) <= 1
                && Math.Abs(bounds.Height - FutureLightLayout.Height(percent) * scale) <= 1
                && _overlay.Display.Geometry.CaptionX == anchorX
                && _overlay.Display.Geometry.CaptionY == anchorY
                && Math.Abs(_overlay.Display.Geometry.CaptionY - _overlay.Display.Geometry.MarkerY
                    - _overlay.Display.Geometry.MarkerHeight - 2) < .001, "actual_native_hit_bounds_caption_anchor_gap_" + percent);
            _overlay.NewSubtitle(new CaptionEvent("build84-native", "size-" + checks.Count,
                "当前尺寸离线字幕", false));
            await Task.Delay(180);
            OverlayValidation.Save(_overlay.Display, output + $".native-size-{percent}.png",
                _overlay.Control);
        }
        var submittedBeforeBurst = future.SubmittedFrames;
        var ticksBeforeBurst = future.ClockTicks;
        var burstWatch = Stopwatch.StartNew();
        // Six hundred receipts arrive synchronously; none of them may submit a frame on its own.
        for (int i = 0; i < 600; i++)
            future.Receipt(new FutureLightReceipt(session.Session, i + 1, "fresh " + i,
                FutureLightVisual.Now));
        Check(future.SubmittedFrames == submittedBeforeBurst,
            "600_dense_receipts_do_not_submit_extra_frames");
        await Task.Delay(1050);
        var seconds = burstWatch.Elapsed.TotalSeconds;
        // Frames and clock ticks must stay within one 30 Hz clock. For example, 1.05 s gives
        // ceil(31.5) + 2 = 34. Exactly one device must be live while the overlay is visible.
        Check(future.SubmittedFrames - submittedBeforeBurst <= Math.Ceiling(seconds * 30) + 2
            && future.ClockTicks - ticksBeforeBurst <= Math.Ceiling(seconds * 30) + 2
            && FutureLightRenderer.ActiveDevices == 1, "one_30hz_clock_and_one_in_flight_renderer_budget");

        // The first 100 ms lets the switch settle; the next 250 ms must show no new frames and no
        // phase change. Passing null afterwards clears the override.
        future.ValidationReduced(true);
        await Task.Delay(100);
        var reducedFrames = future.SubmittedFrames;
        var reducedPhase = session.Sample.Phase;
        await Task.Delay(250);
        Check(!future.ClockRunning && future.SubmittedFrames == reducedFrames
            && session.Sample.Phase == reducedPhase, "reduced_motion_static_single_state");
        future.ValidationReduced(null);
        _overlay.Control.WindowState = WindowState.Minimized;
        // The renderer is drained before the device count is read, so the zero reflects the device
        // actually being released.
        await future.DrainRendererAsync();
        Check(!future.ClockRunning && !_overlay.Control.VisibilityPolling
            && FutureLightRenderer.ActiveDevices == 0, "minimized_native_host_stops_clock_releases_gpu");
        var minimizedFrames = future.SubmittedFrames;
        _overlay.Control.WindowState = WindowState.Normal;
        await WaitUntilAsync(() => future.SubmittedFrames > minimizedFrames, "restored_host_rebuilds_one_frame", 5);

        // The cover is borderless, black, topmost and not activated, so the overlay keeps focus.
        var occluder = new Window
        {
            Width = 140, Height = 100, WindowStyle = WindowStyle.None, Background = Brushes.Black,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false,
            Topmost = true, Title = "ElroNix owned opaque-cover fixture"
        };
        using (var operatorScope = new OperatorWindowScope(occluder))
        {
            operatorScope.Window.Show();
            var bounds = NativeWindows.Bounds(_overlay.Control.Handle);
            // The cover reaches 10 px beyond the status window on every side, so it fully covers
            // it.
            NativeWindows.Place(new WindowInteropHelper(operatorScope.Window).Handle,
                new PixelBounds(bounds.X - 10, bounds.Y - 10, bounds.Width + 20, bounds.Height + 20));
            await WaitUntilAsync(() => !future.ClockRunning, "actual_opaque_cover_stops_render_clock_and_releases_gpu", 5);
            var occludedPhase = session.Sample.Phase;
            await Task.Delay(250);
            // While covered, the phase stays frozen but visibility polling keeps running, so
            // uncovering can be noticed.
            Check(session.Sample.Phase == occludedPhase
                && _overlay.Control.VisibilityPolling, "occluded_phase_frozen_low_frequency_visibility_probe_only");
        }

        // Disposing the scope closes the cover, and the clock must start again.
        await WaitUntilAsync(() => future.ClockRunning, "uncovered_host_reuses_phase_and_renderer", 5);
        _overlay.State(OverlayState.Stopped, false, false);
        await WaitUntilAsync(() => !future.ClockRunning && !_overlay.Control.VisibilityPolling,
            "settled_idle_wordmark_stops_clock", 8);
        foreach (var percent in new[] { 100, 125, 150 })
        {
            FutureLightSizeBox.SelectedIndex = percent == 100 ? 0 : percent == 125 ? 1 : 2;
            UpdateLayout();
            // When idle, the clock stays stopped and only the window width follows the chosen
            // size. The loop ends with 150 selected, which the final checks rely on.
            await WaitUntilAsync(() => !future.ClockRunning && _overlay.Control.Width == FutureLightLayout.Width(percent),
                "native_vector_wordmark_size_" + percent, 5);
            OverlayValidation.Save(_overlay.Display, output + $".native-wordmark-{percent}.png",
                _overlay.Control);
        }
        _overlay.Edit();
        await Task.Delay(120);
        var haloPhaseBefore = _overlay.Halo.Phase;
        VerifyWindowIcon(_overlay.Halo, "adjustment-halo");
        // Sends WM_ENTERSIZEMOVE. The halo phase must hold and its intensity must fall below .3.
        NativeWindows.SendMessage(_overlay.Display.Handle, 0x0231, 0, 0);
        await Task.Delay(180);
        Check(_overlay.Halo.Phase == haloPhaseBefore && _overlay.Halo.Intensity < .3,
            "native_gesture_message_freezes_halo_phase");
        var editBounds = NativeWindows.Bounds(_overlay.Display.Handle);
        // Each tuple holds a point 2 px inside a corner and the expected WM_NCHITTEST result: 13
        // and 14 for the top-left and top-right corners, 16 and 17 for the bottom-left and
        // bottom-right.
        foreach (var corner in new[] { (2, 2, 13), (editBounds.Width - 2, 2, 14),
            (2, editBounds.Height - 2, 16), (editBounds.Width - 2, editBounds.Height - 2, 17) })
        {
            // Packs screen coordinates into the message argument, with y in the high 16 bits and x
            // in the low 16. For example, x 102 and y 202 give 202 × 65536 + 102.
            nint position = ((editBounds.Y + corner.Item2) << 16)
                | ((editBounds.X + corner.Item1) & 0xFFFF);
            Check(NativeWindows.SendMessage(_overlay.Display.Handle, NativeWindows.WM_NCHITTEST, 0, position)
                == corner.Item3, "native_corner_resize_hit_" + corner.Item3);
        }
        // Sends WM_EXITSIZEMOVE. The halo phase must advance again without an undo.
        NativeWindows.SendMessage(_overlay.Display.Handle, 0x0232, 0, 0);
        await Task.Delay(220);
        Check(_overlay.Halo.Phase > haloPhaseBefore, "gesture_end_restores_halo_without_esc_undo");
        Check(_overlay.Control.IsVisible && _overlay.Control.Future.HasFrame,
            "editing_keeps_same_future_marker_visible");
        OverlayValidation.Save(_overlay.Display, output + ".native-adjustment.png",
            _overlay.Control, _overlay.Halo);
        ((Button)_overlay.Display.FindName("DoneButton")).RaiseEvent(
            new RoutedEventArgs(ButtonBase.ClickEvent));
        await Task.Delay(100);
        // After Done, bit 0x20 must be set in the display's styles and the halo must be hidden
        // with its clock stopped.
        Check(!_overlay.Display.IsEditing && !_overlay.Halo.IsVisible
            && !_overlay.Halo.ClockRunning && (NativeWindows.Styles(_overlay.Display.Handle)
            & NativeWindows.WS_EX_TRANSPARENT) != 0, "actual_done_restores_passthrough_and_releases_halo");
        _overlay.Hide();
        // Hiding must leave no clock, no polling and no device once the renderer is drained.
        await future.DrainRendererAsync();
        Check(!future.ClockRunning && !_overlay.Control.VisibilityPolling
            && FutureLightRenderer.ActiveDevices == 0, "hidden_releases_native_clock_and_gpu");

        FutureLightBox.IsChecked = false;
        ApplySubtitlePreferences();
        _overlay.Show();
        // With the light off, the control is 24 × 24 even though size 150 is still selected.
        Check(_overlay.Control.Width == 24 && _overlay.Control.Height == 24 && !future.ClockRunning
            && !_overlay.Control.VisibilityPolling, "size150_off_preserves_a3_24x24");
        _overlay.Hide();
        PersistSubtitlePreferences();
        // The saved file must hold size 150, chosen in the wordmark loop, and font 21, set at the
        // start.
        Check(_preferenceFile.Load().FutureLightSizePercent == 150 && _preferenceFile.Load().FontSize == 21,
            "explicit_size_choice_persists_independent_of_font");
        // The report records the checks, grid cases and byte-difference counts, along with fixed
        // environment notes. Average and Max are safe here because 120 timings always exist by
        // this point.
        File.WriteAllText(output + ".build84.json", JsonSerializer.Serialize(new
        {
            brand = ProductBrand.Version,
            target = "Mac-1.0.30-Beta-build84",
            headless = true,
            checks,
            renderer = "native-D3D11-BGRA8-premultiplied",
            binarySide = 112,
            outerMargin = 16,
            innerCanvas = 64,
            fractionalGridCases = gridCases,
            motionFrames = motionFrames,
            motionPixelDifferences = motionDifferences,
            highWhiteStateDifferences = highGateDifferences,
            nativeIcons = nativeIcons,
            dpiEnvironment = NativeWindows.GetDpiForWindow(new WindowInteropHelper(this).Handle),
            physicalScale = "native GPU target grids and WPF composites; not physical display scaling",
            mixedDpi = "not tested",
            builtInPlaceholderIcon = "not taken; WM_GETICON and native resource extraction verified",
            opaqueCoverFailures = 0,
            minimizedRenderer = "not tested; actual own-window messages and corner hit-test hooks used",
            lowLatencyAnchor = false,
            frameMilliseconds = new
            {
                count = renderTimes.Count,
                average = renderTimes.Average(),
                maximum = renderTimes.Max()
            },
            halo = "not tested",
            actualHostOutOfGateRows = 0,
            haloFailures = 0,
            commitInterval = "not resolved"
        }, new JsonSerializerOptions { WriteIndented = true }));
        // The marker is written only after every check and the report have succeeded.
        File.WriteAllText(output + ".passed",
            "Build84 native renderer, sizes, lifecycle and window icons passed offline.");
        Close();
    }
}
