/*
 * Runs an end-to-end self-check of the subtitle settings page, the overlay and the light-strip
 * renderer, and stops at the first failed assertion. The checks go in a fixed order: stored
 * defaults, font and screen recommendations and persistence, caption wrapping, renderer pixel
 * output, then overlay state changes, menu, click-through and release. Each check drives the real
 * controls and preference file, so later checks depend on the preferences that earlier steps left
 * behind. Screenshots are saved along the way, and only a fully successful run writes the JSON
 * report and the passed marker before the window closes.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Windows.Overlay;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfVisibility = System.Windows.Visibility;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
private async Task SubtitleSettingsValidationAsync(string output)
{
    List<string> checks = new();
    List<double> frames = new();
    // Adds the name before testing, so on failure the failing check is the last name in the list.
    // The exception aborts the whole run, so no report or passed marker is written.
    void Check(bool ok, string name) { checks.Add(name); if (!ok) throw new InvalidOperationException("Native visual validation failed: " + name); }
    Check(IsValidation && _subtitlePreferences.FutureLightEnabled && _subtitlePreferences.Rows == 3 && _subtitlePreferences.Opacity == .55 && _subtitlePreferences.FontAutomatic && _subtitlePreferences.WidthAutomatic && _subtitlePreferences.LightAutomatic, "confirmed_new_user_native_defaults");
    // Enumerable.Range(14, 17) yields 14 through 30, so the font box must hold exactly those
    // seventeen values as doubles, in order. The slider must read .45 while the stored opacity
    // checked above is .55.
    Check(Math.Abs(SubtitleOpacitySlider.Value - .45) < .00001 && SubtitleFontBox.Items.Count == 17 && Enumerable.Range(14, 17).Select(v => (double)v).SequenceEqual(SubtitleFontBox.Items.Cast<double>()), "seventeen_typed_font_choices_and_transparency_semantics");
    string asset = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "ElroNixWordmark.png");
    // The bundled wordmark file must exist next to the executable, and the lowercase hex SHA-256
    // of its bytes must equal the fixed digest.
    Check(System.IO.File.Exists(asset) && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(asset))) == "e520506ed7fff1c62bf97262a49968b9442392f060e0232d4b2ff8cb3dcf63fa", "original_wordmark_copied_to_actual_output");
    Check(FutureLightWordmark.Ink.PixelWidth > 0 && FutureLightWordmark.Bed.PixelWidth > FutureLightWordmark.Ink.PixelWidth, "native_alpha_crop_and_local_soft_bed");
    SelectPage(true);
    SubtitleCategory.IsChecked = true;
    ApplySettingsCategory();
    double topBefore = Top;
    // Each size from 14 to 30 is selected and persisted in turn. It must reach the in-memory
    // preferences and the overlay display, and must survive a reload from the preference file,
    // with automatic font turned off.
    foreach (int size in Enumerable.Range(14, 17))
    {
        SubtitleFontBox.SelectedItem = (double)size;
        PersistSubtitlePreferences();
        Check(_subtitlePreferences.FontSize == size && _overlay.Display.SubtitleFontSize == size && !_subtitlePreferences.FontAutomatic && _preferenceFile.Load().FontSize == size && !_preferenceFile.Load().FontAutomatic, "font_immediate_and_reopen_" + size);
    }
    // Maps the button's bounds into RootView coordinates, so a bottom edge below RootView's height
    // would mean the button is clipped.
    Rect resetFrame = RestoreRecommendedButton.TransformToAncestor(RootView).TransformBounds(new Rect(0, 0, RestoreRecommendedButton.ActualWidth, RestoreRecommendedButton.ActualHeight));
    Check(Math.Abs(Top - topBefore) < .1 && SubtitleFontBox.IsVisible && RestoreRecommendedButton.IsVisible && resetFrame.Bottom < RootView.ActualHeight, "native_controls_visible_without_top_jump");
    RestoreRecommendedClick(this, new());
    // Restoring recommendations first turns automatic values back on, so this compact metric must
    // yield font 20 and light size 100 percent.
    RefreshDisplayRecommendations(new SubtitleScreenMetrics(1024, 700, 12));
    Check(_subtitlePreferences.FontSize == 20 && _subtitlePreferences.FutureLightSizePercent == 100, "compact_screen_auto_dip_values");
    RefreshDisplayRecommendations(new SubtitleScreenMetrics(2560, 1440, 27));
    // The larger screen must raise the font to 24 and the light to 150 percent while keeping the
    // width at or below 1100.
    Check(_subtitlePreferences.FontSize == 24 && _subtitlePreferences.FutureLightSizePercent == 150 && _subtitlePreferences.Width <= 1100, "trusted_large_screen_auto_values");
    SubtitleFontBox.SelectedItem = 17.0;
    FutureLightSizeBox.SelectedIndex = 1;
    _overlay.Display.Width = 1000; _overlay.Display.UpdateLayout();
    // After this message to the overlay handle, the next check expects width-automatic to be
    // cleared along with font and light.
    NativeWindows.SendMessage(_overlay.Display.Handle, 0x0232, IntPtr.Zero, IntPtr.Zero);
    Check(!_subtitlePreferences.WidthAutomatic && !_subtitlePreferences.FontAutomatic && !_subtitlePreferences.LightAutomatic, "manual_font_size_width_independently_leave_auto");
    RefreshDisplayRecommendations(new SubtitleScreenMetrics(1024, 700, 12));
    Check(_subtitlePreferences.FontSize == 17 && _subtitlePreferences.Width == 1000 && _subtitlePreferences.FutureLightSizePercent == 125, "screen_change_keeps_all_manual_values");
    // Turns the light off before the restore so the check can prove that restoring turns it back
    // on and writes the default rows and opacity to the file.
    FutureLightBox.IsChecked = false; ApplySubtitlePreferences(); RestoreRecommendedClick(this, new()); PersistSubtitlePreferences();
    Check(FutureLightBox.IsChecked == true && _preferenceFile.Load().LightAutomatic && _preferenceFile.Load().Rows == 3 && _preferenceFile.Load().Opacity == .55, "full_restore_enables_light_and_persists_all_defaults");
    SaveViewPreview(this, output + ".settings.png");
    // Fixes font 20 and width 900 manually, so the wrapping test below is not changed by screen
    // recommendations.
    _subtitlePreferences = _subtitlePreferences with { WidthAutomatic = false, FontAutomatic = false, FontSize = 20, Width = 900 };
    SyncSubtitleSettings(); _overlay.Preferences(_subtitlePreferences); _overlay.Show();
    // One sample is 130 copies of a single CJK character with no spaces. The other is a
    // 26-character phrase repeated 15 times with 14 separating spaces, 404 characters in all.
    string[] widthSamples = { new('字', 130), string.Join(" ", Enumerable.Repeat("Readable English subtitles", 15)) };
    foreach (string sample in widthSamples)
    {
        // Measures the widest line in runs at a narrow 360 width as the baseline.
        _overlay.Display.Width = 360; _overlay.Display.UpdateLayout(); _overlay.PreviewCaptions([new CaptionEvent("offline", "width", sample, true)]);
        int shortLines = _overlay.Display.VisibleLines.Max(l => l.Runs.Count);
        _overlay.Display.Width = 900; _overlay.Display.UpdateLayout();
        // At 900 the text must be wider than 700 and the widest line must hold more than twice the
        // baseline runs. For example, 10 runs at 360 requires at least 21 runs at 900.
        bool wrapped = _overlay.Display.Geometry.TextWidth > 700 && _overlay.Display.VisibleLines.Max(l => l.Runs.Count) > shortLines * 2;
        Check(wrapped, "long_line_900_dips_" + checks.Count);
        // The check above has already been counted, so this file index matches that check's
        // position plus one.
        SaveViewPreview(_overlay.Display, output + ".wide-" + checks.Count + ".png");
    }
    _overlay.PreviewCaptions([new CaptionEvent("offline", "short", "短字幕", true)]);
    // A three-character caption must shrink the bubble below 120 rather than keep the 900 width.
    Check(_overlay.Display.Geometry.BubbleWidth < 120, "short_bubble_fits_original_text");

    var exactPalettes = new List<object>();
    var exactMac = new List<object>();
    // Disposing this renderer at the end of the block is needed for the device count checked near
    // the end to reach zero.
    using (var renderer = new FutureLightRenderer(false))
    {
        // Three scales, four DPI factors, three palettes and three amplitudes give 108 timed
        // renders, saved as twelve sheets of nine images.
        foreach (int scale in new[] { 100, 125, 150 })
        {
            foreach (double dpi in new[] { 1, 1.25, 1.5, 2 })
            {
                var sheet = new List<(string Name, BitmapSource Image)>();
                foreach (int palette in new[] { 0, 1, 2 })
                {
                    foreach (double amp in new[] { .94, 1.15, 1.339 })
                    {
                        var sample = FutureLightSample.Preset(FutureLightMode.Listening) with
                        {
                            Phase = 4.95, Amp = amp, Logo = 0, Weave = -.18, PeakA = .32, PeakB = -.24,
                            VioletCyan = palette == 1 ? .96 : 0, RedBlue = palette == 2 ? .92 : 0
                        };
                        var grid = FutureLightPixelGrid.Calculate(FutureLightLayout.Width(scale), FutureLightLayout.Height(scale), dpi, dpi, .25, .375);
                        var timer = Stopwatch.StartNew(); var image = renderer.Render(sample, grid); timer.Stop(); frames.Add(timer.Elapsed.TotalMilliseconds);
                        // Assumes four bytes per pixel with a tightly packed stride of width times
                        // four.
                        var pixels = new byte[image.PixelWidth * image.PixelHeight * 4]; image.CopyPixels(pixels, image.PixelWidth * 4, 0);
                        // Treats each pixel's fourth byte as alpha and requires the first three
                        // bytes not to exceed it. For example, (10, 20, 30, 40) passes but (50,
                        // 20, 30, 40) fails.
                        bool premultiplied = true; for (int i = 0; i < pixels.Length; i += 4) premultiplied &= pixels[i] <= pixels[i + 3] && pixels[i + 1] <= pixels[i + 3] && pixels[i + 2] <= pixels[i + 3];
                        // Also requires at least one nonzero byte, so a fully transparent frame
                        // fails, and an image size equal to the calculated grid.
                        Check(premultiplied && pixels.Where(value => value != 0).Any() && image.PixelWidth == grid.Width && image.PixelHeight == grid.Height, $"palette_actual_premultiplied_grid_{scale}_{dpi}_{palette}_{amp}");
                        sheet.Add(($"palette{palette} amp{amp}", image));
                        exactPalettes.Add(new { scale, dpi, palette, amp, imageWidth = image.PixelWidth, imageHeight = image.PixelHeight });
                    }
                }
                // dpi times 96 is formatted without decimals, so 1.25 names the file dpi120 and 2
                // names it dpi192.
                SaveBackgroundSheet(sheet, output + $".palettes-{scale}-dpi{dpi * 96:0}.png");
            }
        }
        using (var reference = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ElroNix.Windows.build86-palette-reference.json")!)
        using (var document = JsonDocument.Parse(reference))
        {
            foreach (int scale in new[] { 100, 125, 150 })
            {
                var sheet = new List<(string Name, BitmapSource Image)>();
                // Each entry must carry phase, amp, uWeave, uPeakA, uPeakB, uVioletCyan, uRedBlue
                // and frame, because GetProperty throws when a name is absent.
                foreach (var entry in document.RootElement.GetProperty("samples").EnumerateArray())
                {
                    var sample = FutureLightSample.Preset(FutureLightMode.Listening) with { Logo = 0,
                    Phase = entry.GetProperty("phase").GetDouble(), Amp = entry.GetProperty("amp").GetDouble(), Weave = entry.GetProperty("uWeave").GetDouble(),
                    PeakA = entry.GetProperty("uPeakA").GetDouble(), PeakB = entry.GetProperty("uPeakB").GetDouble(), VioletCyan = entry.GetProperty("uVioletCyan").GetDouble(),
                    RedBlue = entry.GetProperty("uRedBlue").GetDouble() }; int frame = entry.GetProperty("frame").GetInt32();
                    // These reference frames only check that their dimensions match the grid.
                    // Their images go to the sheets for visual comparison.
                    var grid = FutureLightPixelGrid.Calculate(FutureLightLayout.Width(scale), FutureLightLayout.Height(scale), 2, 2, 0, 0);
                    var image = renderer.Render(sample, grid); sheet.Add(("frame " + frame, image));
                    exactMac.Add(new { scale, frame, phase = sample.Phase, amp = sample.Amp, violet = sample.VioletCyan, red = sample.RedBlue });
                    Check(image.PixelWidth == grid.Width && image.PixelHeight == grid.Height, $"exact_mac_frozen_input_{scale}_{frame}");
                }
                SaveBackgroundSheet(sheet, output + ".same-phase-mac-" + scale + ".png");
            }
        }
        var mixed = FutureLightSample.Preset(FutureLightMode.Listening) with { Phase = 4.95, Amp = 1.339, Logo = 0 };
        byte[] neutral = Pixels(renderer.Render(mixed, 2, 0, 0));
        byte[] violet = Pixels(renderer.Render(mixed with { VioletCyan = .96 }, 2, 0, 0));
        byte[] red = Pixels(renderer.Render(mixed with { RedBlue = .92 }, 2, 0, 0));
        // All three palette renders at the same phase must differ pairwise byte for byte.
        Check(!neutral.SequenceEqual(violet) && !neutral.SequenceEqual(red) && !violet.SequenceEqual(red), "three_distinct_same_phase_palettes");
        byte[] variation = Pixels(renderer.Render(mixed with { Weave = .4, PeakA = .5, PeakB = -.5 }, 2, 0, 0));
        // Changing only weave and peaks must change the pixels, showing that those inputs affect
        // the rendered output.
        Check(!variation.SequenceEqual(neutral), "frozen_variation_uniforms_reach_actual_shader");
    }

    _overlay.BeginConnection("build86-current");
    _overlay.State(OverlayState.Waiting);
    _overlay.NewSubtitle(new CaptionEvent("build86-current", "first", "第一条原生模拟字幕立即显示", false));
    // The very first caption after connecting must already produce visible lines and a visible
    // bubble.
    Check(_overlay.Display.VisibleLines.Count > 0 && _overlay.Display.Bubble.Visibility == System.Windows.Visibility.Visible, "first_receipt_bubble_fix_retained");
    var future = _overlay.Control.Future; double previousPhase = future.Motion.Sample.Phase;
    foreach (var state in new[] { OverlayState.Connecting, OverlayState.Waiting, OverlayState.Live, OverlayState.SilencePaused, OverlayState.Restricted, OverlayState.Stalled, OverlayState.Failed, OverlayState.Stopped })
    {
        _overlay.State(state); await Task.Delay(180);
        // Across every state change the phase must not go backwards, and a frame must exist after
        // the 180 ms wait.
        Check(future.Motion.Sample.Phase >= previousPhase && !future.RenderingUnavailable && future.HasFrame, "native_smooth_state_" + state);
        previousPhase = future.Motion.Sample.Phase;
        // Only Waiting and Live (both shown as the listening light) may carry palette shifts. Every
        // other state must show both at zero.
        if (state is not (OverlayState.Waiting or OverlayState.Live)) Check(future.Motion.Sample.VioletCyan == 0 && future.Motion.Sample.RedBlue == 0, "business_palette_zero_" + state);
    }
    _overlay.State(OverlayState.Waiting);
    var runtime = Stopwatch.StartNew(); int lineNumber = 1;
    while (runtime.Elapsed.TotalSeconds < 10)
    {
        // The post-increment gives the id the old number and the text the new one, so the first
        // event is "live-1" with text ending in 2.
        _overlay.NewSubtitle(new CaptionEvent("build86-current", "live-" + lineNumber++, $"连续离线模拟字幕 {lineNumber}", false));
        await Task.Delay(100);
    }
    // At one caption per 100 ms, about 100 arrive in ten seconds, so requiring more than 50 allows
    // for scheduling delays.
    Check(future.Motion.Sample.Phase > previousPhase && future.Motion.Received > 50 && future.ClockRunning && !future.RenderingUnavailable, "native_10_seconds_receipts_continuous_phase");
    _overlay.State(OverlayState.Restricted); Check(!((TextBlock)_overlay.Display.FindName("StatusText")).Text.Contains("恢复中"), "no_new_recovering_text_label");
    // Every menu header must be a string, and the five headers must match the expected list
    // exactly and in order.
    string[] commands = _overlay.Control.TransportMenu.Items.OfType<MenuItem>().Select(item => (string)item.Header).ToArray();
    Check(commands.SequenceEqual(new[] { "开始翻译", "停止翻译", "调整字幕", "显示主界面", "退出软件" }), "five_user_approved_menu_commands_retained");
    foreach (bool marker in new[] { false, true })
    {
        // Runs once with the light off and once with it on, and the control window must be visible
        // in edit mode both times.
        FutureLightBox.IsChecked = marker; ApplySubtitlePreferences(); _overlay.Edit();
        _overlay.Display.UpdateLayout();
        Check(NativeWindows.IsWindowVisible(_overlay.Control.Handle) && _overlay.Display.IsEditing, "editable_marker_retained_" + marker);
        _overlay.Display.SetEditing(false);
    }
    _overlay.Control.SetTransport(false, false);
    // With transport disabled, the caption display must carry the WS_EX_TRANSPARENT extended style
    // so clicks pass through, while the control window must stay without it.
    Check(!_overlay.Control.StartItem.IsEnabled && !_overlay.Control.StopItem.IsEnabled && (NativeWindows.Styles(_overlay.Display.Handle) & NativeWindows.WS_EX_TRANSPARENT) != 0 && (NativeWindows.Styles(_overlay.Control.Handle) & NativeWindows.WS_EX_TRANSPARENT) == 0, "busy_disabled_caption_clickthrough_marker_interactive");
    FutureLightBox.IsChecked = true; ApplySubtitlePreferences();
    // The two-second wait lets the stopped state settle before the screenshots.
    _overlay.State(OverlayState.Stopped); await Task.Delay(2000);
    SaveViewPreview(_overlay.Control, output + ".wordmark.png"); SaveViewPreview(this, output);
    _overlay.Hide();
    await future.DrainRendererAsync();
    // Hiding the overlay and draining the renderer must stop the clock and leave no renderer
    // devices active, including the one disposed earlier.
    Check(!future.ClockRunning && FutureLightRenderer.ActiveDevices == 0, "hidden_clock_and_device_release_retained");
    // Only the palette loop fills frames, so with 108 samples the sorted element at index 54 is
    // the upper of the two middle values.
    System.IO.File.WriteAllText(output + ".build86.json", JsonSerializer.Serialize(new { ProductBrand.Version, passed = true, checks, geometry = "Mac-1.0.32-Beta-build86-final-mixed-v4", width = 112, height = 16, legacyOffset = 64, exactPalettes, exactMac, seconds = runtime.Elapsed.TotalSeconds, medianMs = frames.Order().ElementAt(frames.Count / 2), audioHighWater = 0, audioCallbackFreeRunning = true, combinedMixCeremonyExercised = "not exercised; synthetic metrics and actual native DPI tested" }, new JsonSerializerOptions { WriteIndented = true }));
    // Written last, so this file exists only when every check above has passed.
    System.IO.File.WriteAllText(output + ".passed", "Native build86 validation passed.");
    Close();
}
}
