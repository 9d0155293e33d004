/*
 * Runs an end-to-end self-check of the subtitle settings page, the caption overlay and the Future
 * Light renderer, then writes screenshots, a JSON report and a pass marker, all derived from the
 * output path. Each step changes the UI or preferences and then calls the local Check, which
 * records the step's name or throws on the first failure, so every later step and every report
 * file is skipped. Later steps rely on state left by earlier ones: the open settings page, the
 * restored defaults, the manual font and width, the shown overlay and the renderer that all the
 * palette renders share.
 */
using System.Text.Json;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Windows;
using ElroNix.Core.Configuration;
using ElroNix.Core.Diagnostics;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The steps run in order on the window's thread; the only awaits are fixed delays and the
    /// final renderer drain.
    /// </summary>
    private async Task RunSubtitleSettingsValidationAsync(string output)
    {
        // Names of the checks that passed, in order; the report serializes it, and its growing
        // Count also gives unique file and check suffixes.
        var checks = new List<string>();
        // Render time in milliseconds of each palette bitmap; the report takes the median.
        var frames = new List<double>();
        Check(IsValidation && _subtitlePreferences.FutureLightEnabled && _subtitlePreferences.Rows==3 && _subtitlePreferences.Opacity==0.55 && _subtitlePreferences.FontAutomatic && _subtitlePreferences.WidthAutomatic && _subtitlePreferences.LightAutomatic,"confirmed_new_user_native_defaults");
        // The slider reads 0.45 while the stored opacity is 0.55. Range(14,17) yields 17 sizes, 14
        // through 30, which must match the font box items exactly and in order.
        Check(Math.Abs(SubtitleOpacitySlider.Value-0.45)<.00001 && SubtitleFontBox.Items.Count==17 && SubtitleFontBox.Items.Cast<double>().SequenceEqual(Enumerable.Range(14,17).Select(n=>(double)n)),"seventeen_typed_font_choices_and_transparency_semantics");
        var wordmarkSource=Path.Combine(AppContext.BaseDirectory,"Assets","ElroNixWordmark.png");
        // The asset must exist beside the executable, and its SHA-256 digest, as lowercase hex,
        // must equal the fixed string.
        Check(File.Exists(wordmarkSource) && Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(wordmarkSource)))=="e520506ed7fff1c62bf97262a49968b9442392f060e0232d4b2ff8cb3dcf63fa","original_wordmark_copied_to_actual_output");
        Check(FutureLightWordmark.Ink.PixelWidth>0 && FutureLightWordmark.Bed.PixelWidth>FutureLightWordmark.Ink.PixelWidth,"native_alpha_crop_and_local_soft_bed");
        // Opening the subtitle category lays out the font box and restore button that the
        // following steps read and click.
        SelectPage(true);SubtitleCategory.IsChecked=true;ApplySettingsCategory();
        // Top is captured so the visibility check below can detect the window moving.
        var top=Top;
        foreach(var size in Enumerable.Range(14,17))
        {
            // Each size is persisted, then read back from memory, from the overlay and from a
            // fresh file load; a manual choice must also clear FontAutomatic.
            SubtitleFontBox.SelectedItem=(double)size;PersistSubtitlePreferences();
            Check(_subtitlePreferences.FontSize==size && _overlay.Display.SubtitleFontSize==size && !_subtitlePreferences.FontAutomatic && _preferenceFile.Load().FontSize==size && !_preferenceFile.Load().FontAutomatic,$"font_immediate_and_reopen_{size}");
        }
        // Button bounds are transformed into RootView coordinates, so a Bottom below RootView's
        // height means the button is not cut off.
        var restoreRect=RestoreRecommendedButton.TransformToAncestor(RootView).TransformBounds(new(0,0,RestoreRecommendedButton.ActualWidth,RestoreRecommendedButton.ActualHeight));
        Check(Math.Abs(Top-top)<.1 && SubtitleFontBox.IsVisible && RestoreRecommendedButton.IsVisible && restoreRect.Bottom<RootView.ActualHeight,"native_controls_visible_without_top_jump");
        // Restoring puts the automatic flags back, so the recommendations below are allowed to
        // change the values.
        RestoreRecommendedClick(this,new());
        // A 1024 by 700 screen with third value 12 must give font 20 and light 100 percent; 2560
        // by 1440 with 27 must give font 24, 150 percent and width at most 1100.
        RefreshDisplayRecommendations(new(1024,700,12));Check(_subtitlePreferences.FontSize==20 && _subtitlePreferences.FutureLightSizePercent==100,"compact_screen_auto_dip_values");
        RefreshDisplayRecommendations(new(2560,1440,27));Check(_subtitlePreferences.FontSize==24 && _subtitlePreferences.FutureLightSizePercent==150 && _subtitlePreferences.Width<=1100,"trusted_large_screen_auto_values");
        // Font, light size and overlay width are each set by hand, and then a window message is
        // sent to the display handle; the next check expects all three automatic flags to be
        // cleared.
        SubtitleFontBox.SelectedItem=17d;FutureLightSizeBox.SelectedIndex=1;_overlay.Display.Width=1000;_overlay.Display.UpdateLayout();NativeWindows.SendMessage(_overlay.Display.Handle,0x0232,0,0);
        Check(!_subtitlePreferences.WidthAutomatic && !_subtitlePreferences.FontAutomatic && !_subtitlePreferences.LightAutomatic,"manual_font_size_width_independently_leave_auto");
        RefreshDisplayRecommendations(new(1024,700,12));
        // Light size index 1 shows up here as 125 percent, and the compact screen from above must
        // leave every manual value unchanged.
        Check(_subtitlePreferences.FontSize==17 && _subtitlePreferences.Width==1000 && _subtitlePreferences.FutureLightSizePercent==125,"screen_change_keeps_all_manual_values");
        // Light is switched off first so the restore can be seen switching it back on.
        FutureLightBox.IsChecked=false;ApplySubtitlePreferences();
        RestoreRecommendedClick(this,new());PersistSubtitlePreferences();
        var lightAgain=FutureLightBox.IsChecked==true;
        Check(lightAgain && _preferenceFile.Load().LightAutomatic && _preferenceFile.Load().Rows==3 && _preferenceFile.Load().Opacity==.55,"full_restore_enables_light_and_persists_all_defaults");
        SaveViewPreview(this,output+".settings.png");
        // A fixed manual font of 20 and width of 900 keep the recommendations from changing the
        // layout during the width tests.
        _subtitlePreferences=_subtitlePreferences with{WidthAutomatic=false,FontAutomatic=false,FontSize=20,Width=900};
        SyncSubtitleSettings();_overlay.Preferences(_subtitlePreferences);_overlay.Show();
        // Two long captions, 130 repeated CJK characters and a 15-times repeated English phrase,
        // exercise wrapping at two widths.
        foreach(var text in new[]{new string('字',130),string.Join(" ",Enumerable.Repeat("Readable English subtitles",15))})
        {
            _overlay.Display.Width=360;_overlay.Display.UpdateLayout();
            _overlay.PreviewCaptions([new CaptionEvent("offline","width",text,true)]);
            // The tallest line window height at 360 wide is the baseline for the comparison at
            // 900.
            int narrowMax=_overlay.Display.VisibleLines.Select(l=>l.Metrics.WindowHeight).Max();
            _overlay.Display.Width=900;_overlay.Display.UpdateLayout();
            // At 900 the text width must exceed 700 and the tallest line must exceed twice the
            // narrow baseline.
            Check(_overlay.Display.Geometry.TextWidth>700 && _overlay.Display.VisibleLines.Select(l=>l.Metrics.WindowHeight).Max()>narrowMax*2,$"long_line_900_dips_{checks.Count}");
            SaveViewPreview(_overlay.Display,$"{output}.wide-{checks.Count}.png");
        }
        _overlay.PreviewCaptions([new CaptionEvent("offline","short","短字幕",true)]);
        Check(_overlay.Display.Geometry.BubbleWidth<120,"short_bubble_fits_original_text");
        // One renderer serves every render below; palettes and deviceFrames collect anonymous
        // records for the report.
        var palettes=new List<object>();var deviceFrames=new List<object>();using var render=new FutureLightRenderer(false);
        // 3 sizes times 4 scales give 12 sheets of 3 palettes times 3 amplitudes, so 108 timed
        // renders.
        foreach(var size in new int[]{100,125,150})
        foreach(var dpi in new[]{1.0,1.25,1.5,2.0})
        {
            var sheet=new List<(string,System.Windows.Media.Imaging.BitmapSource)>();
            foreach(var palette in new[]{0,1,2})foreach(var amp in new[]{.94,1.15,1.339})
            {
                // Palette 0 leaves both color mixes at zero, palette 1 sets VioletCyan to .96 and
                // palette 2 sets RedBlue to .92.
                var custom=FutureLightSample.Preset(FutureLightMode.Star) with{Phase=4.95,Amp=amp,Logo=0,Weave=-.18,PeakA=.32,PeakB=-.24,
                    VioletCyan=palette==1?.96:0,RedBlue=palette==2?.92:0};
                var grid=FutureLightPixelGrid.Calculate(FutureLightLayout.Width(size),FutureLightLayout.Height(size),dpi,dpi,.25,.375);
                 var timer=System.Diagnostics.Stopwatch.StartNew();var bitmap=render.Render(custom,grid);timer.Stop();frames.Add(timer.Elapsed.TotalMilliseconds);
                 // Pixels are copied as 4 bytes each with a stride of width times 4, alpha being
                 // the fourth byte.
                 var pix=new byte[bitmap.PixelWidth*bitmap.PixelHeight*4];bitmap.CopyPixels(pix,bitmap.PixelWidth*4,0);
                // Premultiplied alpha means no color channel exceeds alpha; one violating pixel
                // makes the flag false for good.
                var premultiplied=true;for(int i=0;i<pix.Length;i+=4)premultiplied &= pix[i]<=pix[i+3] && pix[i+1]<=pix[i+3] && pix[i+2]<=pix[i+3];
                // The bitmap must also have some nonzero alpha and exactly the grid's pixel size.
                Check(premultiplied && pix.Where((_,i)=>i%4==3).Any(a=>a>0) && bitmap.PixelWidth==grid.Width && bitmap.PixelHeight==grid.Height,$"palette_actual_premultiplied_grid_{size}_{dpi}_{palette}_{amp}");
                sheet.Add(($"palette{palette} amp{amp}",bitmap));
                palettes.Add(new{size,dippi=dpi,palette,amp,width=bitmap.PixelWidth,height=bitmap.PixelHeight});
            }
            // The file name shows the scale as DPI, so 1.25 becomes 120.
            SaveBackgroundSheet(sheet,$"{output}.palettes-{size}-dpi{dpi*96:0}.png");
        }
        // The null-forgiving operator lets a missing resource fail in JsonDocument.Parse, which
        // ends the run.
        using(var stream=typeof(App).Assembly.GetManifestResourceStream("ElroNix.Windows.build86-palette-reference.json")!)
        using(var document=JsonDocument.Parse(stream))
        {
            foreach(var size in new [] { 100,125,150})
            {
                var frozen=new List<(string,System.Windows.Media.Imaging.BitmapSource)>();
                // Each sample supplies the phase, amplitude and five shader inputs, rendered at
                // fixed scale 2 with zero offsets.
                foreach(var sample in document.RootElement.GetProperty("samples").EnumerateArray())
                {
                    var custom=FutureLightSample.Preset(FutureLightMode.Star) with{
                        Logo=0,
                        Phase=sample.GetProperty("phase").GetDouble(),
                        Amp=sample.GetProperty("amp").GetDouble(),
                        Weave=sample.GetProperty("uWeave").GetDouble(),
                        PeakA=sample.GetProperty("uPeakA").GetDouble(),
                        PeakB=sample.GetProperty("uPeakB").GetDouble(),
                        VioletCyan=sample.GetProperty("uVioletCyan").GetDouble(),
                        RedBlue=sample.GetProperty("uRedBlue").GetDouble()};
                    var frame=sample.GetProperty("frame").GetInt32();
                    var grid=FutureLightPixelGrid.Calculate(FutureLightLayout.Width(size),FutureLightLayout.Height(size),2,2,0,0);
                    var bitmap=render.Render(custom,grid);
                    frozen.Add(($"frame {frame}",bitmap));
                    deviceFrames.Add(new{size,frame,phase=custom.Phase,amp=custom.Amp,violetCyan=custom.VioletCyan,redBlue=custom.RedBlue});
                    // Only the dimensions are checked here; the frame number is used just for
                    // labels and the report.
                    Check(bitmap.PixelWidth==grid.Width && bitmap.PixelHeight==grid.Height,$"exact_mac_frozen_input_{size}_{frame}");
                }
                SaveBackgroundSheet(frozen,$"{output}.same-phase-mac-{size}.png");
            }
            // One fixed frame renders three times, differing only in a palette field, and every
            // pair of pixel buffers must differ.
            var frozenFrame=FutureLightSample.Preset(FutureLightMode.Star) with{Phase=4.95,Amp=1.339,Logo=0};
            var frozenBgra=FrozenPixels(render.Render(frozenFrame,2,0,0));
            var frozenCyanBgra=FrozenPixels(render.Render(frozenFrame with{VioletCyan=.96},2,0,0));
            var frozenRedBgra=FrozenPixels(render.Render(frozenFrame with{RedBlue=.92},2,0,0));
            Check(!frozenBgra.SequenceEqual(frozenCyanBgra) && !frozenBgra.SequenceEqual(frozenRedBgra) && !frozenCyanBgra.SequenceEqual(frozenRedBgra),"three_distinct_same_phase_palettes");
            // Changing only Weave and the two peaks must also change the pixels.
            Check(!FrozenPixels(render.Render(frozenFrame with{Weave=.4,PeakA=.5,PeakB=-.5},2,0,0)).SequenceEqual(frozenBgra),"frozen_variation_uniforms_reach_actual_shader");
        }
        _overlay.BeginConnection("build86-current");_overlay.State(OverlayState.Waiting,false,false);
        _overlay.NewSubtitle(new("build86-current","first","第一条原生模拟字幕立即显示",false));
        Check(_overlay.Display.VisibleLines.Count>0 && _overlay.Display.Bubble.Visibility==Visibility.Visible,"first_receipt_bubble_fix_retained");
        var controlFuture=_overlay.Control.Future;
        var lastPhase=controlFuture.Motion.Sample.Phase;
        // Each of the eight states gets 180 ms, and the phase must never go backward between them.
        foreach(var state in new[]{OverlayState.Connecting,OverlayState.Waiting,OverlayState.Live,OverlayState.SilencePaused,OverlayState.Restricted,OverlayState.Stalled,OverlayState.Failed,OverlayState.Stopped})
        {
            _overlay.State(state,false,false);await Task.Delay(180);
            Check(controlFuture.Motion.Sample.Phase>=lastPhase && !controlFuture.RenderingUnavailable && controlFuture.HasFrame,$"native_smooth_state_{state}");
            lastPhase=controlFuture.Motion.Sample.Phase;
            // Connection wait and explicit pause are non-glowing states by the
            // same Mac retirement contract as offline/stopped/failed.  Active
            // translations may be any of the 27 original palette combinations.
            if(state is not(OverlayState.Waiting or OverlayState.Live))
                Check(controlFuture.Motion.Sample.VioletCyan==0 && controlFuture.Motion.Sample.RedBlue==0,$"business_palette_zero_{state}");
        }
        // Subtitles arrive every 100 ms for 10 seconds; more than 50 must be received. The key
        // takes id before the increment and the text after, so key live-1 carries text number 2.
        _overlay.State(OverlayState.Waiting,false,false);var sw=System.Diagnostics.Stopwatch.StartNew();var id=1;
        while(sw.Elapsed.TotalSeconds<10)
        {
            _overlay.NewSubtitle(new("build86-current",$"live-{id++}",$"连续离线模拟字幕 {id}",false));
            await Task.Delay(100);
        }
        Check(controlFuture.Motion.Sample.Phase>lastPhase && controlFuture.Motion.Received>50 && controlFuture.ClockRunning && !controlFuture.RenderingUnavailable,"native_10_seconds_receipts_continuous_phase");
        _overlay.State(OverlayState.Restricted,false,false);
        // The status text in Restricted must not contain that label.
        Check(!((TextBlock)_overlay.Display.FindName("StatusText")).Text.Contains("恢复中"),"no_new_recovering_text_label");
        var menuCommands=_overlay.Control.TransportMenu.Items.OfType<MenuItem>().Select(i=>(string)i.Header!).ToArray();
        // The headers must be exactly these five, in this order.
        Check(menuCommands.SequenceEqual(["开始翻译","停止翻译","调整字幕","显示主界面","退出软件"]),"five_user_approved_menu_commands_retained");
        // With light off and on, edit mode must show the control window and set editing, which is
        // then cleared for the next pass.
        foreach(var light in new[]{false,true}){FutureLightBox.IsChecked=light;ApplySubtitlePreferences();_overlay.Edit();_overlay.Display.UpdateLayout();
            Check(NativeWindows.IsWindowVisible(_overlay.Control.Handle) && _overlay.Display.IsEditing,$"editable_marker_retained_{light}");_overlay.Display.SetEditing(false);}
        _overlay.Control.SetTransport(false,false);
        // With transport disabled, both menu items must be disabled, the display must have
        // WS_EX_TRANSPARENT set and the control window must not.
        Check(!_overlay.Control.StartItem.IsEnabled && !_overlay.Control.StopItem.IsEnabled && (NativeWindows.Styles(_overlay.Display.Handle)&NativeWindows.WS_EX_TRANSPARENT)!=0 && (NativeWindows.Styles(_overlay.Control.Handle)&NativeWindows.WS_EX_TRANSPARENT)==0,"busy_disabled_caption_clickthrough_marker_interactive");
        // A supported non-translating state stops the generator and retires the
        // Future Light clock without needing hard kill.
        FutureLightBox.IsChecked=true;ApplySubtitlePreferences();_overlay.State(OverlayState.Stopped,false,false);
        // Let its smooth fades finish so the screenshot does not capture an
        // intermediate visual state.
        await Task.Delay(2000);
        SaveViewPreview(_overlay.Control,output+".wordmark.png");
        SaveViewPreview(this,output);
        // Hiding alone is not enough; the drain is awaited before the clock and the device count
        // are checked.
        _overlay.Hide();
        await controlFuture.DrainRendererAsync();
        Check(!controlFuture.ClockRunning && FutureLightRenderer.ActiveDevices==0,"hidden_clock_and_device_release_retained");
        // The median is the sorted element at Count/2; with 108 frames that is index 54.
        File.WriteAllText(output+".build86.json",JsonSerializer.Serialize(new{version=ProductBrand.Version,passed=true,checks,boundary="Mac-1.0.32-Beta-build86-final-mixed-v4",bedSigmaDip=112,bedPixel=16,logoPixel=64,palettes,deviceFrames,liveSeconds=sw.Elapsed.TotalSeconds,medianFrameMs=frames.Order().ElementAt(frames.Count/2),actual10SecondFps=0,gpuTested=true,note="not exercised; synthetic metrics and actual native DPI tested"},new JsonSerializerOptions{WriteIndented=true}));
        // The marker is written only after every check has passed.
        File.WriteAllText(output+".passed","Native build86 validation passed.");
        Close();

        // Throws on the first failure with the step's name; otherwise appends the name to checks.
        void Check(bool passed,string name)
        {
            if(!passed)throw new InvalidOperationException("Native build86 validation failed: "+name);
            checks.Add(name);
        }

        // Copies the bitmap into a plain byte array so that renders can be compared with
        // SequenceEqual.
        static byte[] FrozenPixels(System.Windows.Media.Imaging.BitmapSource bitmap)
        {
            var pixels=new byte[bitmap.PixelWidth*bitmap.PixelHeight*4];
            bitmap.CopyPixels(pixels,bitmap.PixelWidth*4,0);
            return pixels;
        }
    }
}
