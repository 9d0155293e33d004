/*
 * Connects the window to a public HTTPS translation service and runs several isolated validation
 * routines, plus the tray show, hide and exit helpers. ConnectPublicBackendAsync drops any earlier
 * connection, replaces the account and reports each outcome in the status text. The validation
 * routines share one pattern: a local Check throws InvalidOperationException on the first failed
 * condition, passed names are collected, results go to files named from an output path prefix, and
 * the window closes only after every stage succeeds. Shared fields link the parts: _activations is
 * counted by NoteActivation and asserted by the security and startup checks, and _closing and
 * _exitRequested guard the tray helpers.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs with _busy set for its whole duration, and every outcome ends in the same finally
    /// block, which clears the busy state and refreshes the backend labels, account view and
    /// controls.
    /// </summary>
    private async Task ConnectPublicBackendAsync()
    {
        _busy = true;
        // The source is linked to the window lifetime, so closing the window cancels the connect,
        // as does cancelling through _privateConnectCancellation. It is disposed only in the outer
        // finally, after the inner finally has already cleared that field.
        var cancellation = global::System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _privateConnectCancellation = cancellation;
            PrivateStatus.Text = "正在验证 HTTPS 服务并恢复该服务登录…";
            UpdateControls();
            try
            {
                // The previous connection is released and _account is cleared before the new
                // connect. If ConnectAsync throws, no account from the old backend remains.
                await ReleasePrivateConnectionAsync();
                _account = null;
                // The address is trimmed before use. Address problems come back as
                // ArgumentException or UriFormatException, and the two catches below turn them
                // into input hints instead of the generic Friendly message.
                _publicConnection = await PublicTranslationConnection.ConnectAsync(
                    PublicAddressBox.Text.Trim(), IsValidation, cancellation.Token);
                _account = _publicConnection.Account;
                // A missing user gives an empty email box. The status text depends on whether the
                // restored snapshot already holds a session.
                EmailBox.Text = _account.Snapshot.User?.Email ?? "";
                PrivateStatus.Text = _account.Snapshot.HasSession ? "公网服务已连接 · 登录已恢复" : "公网服务已连接 · 待登录";
                LoginStatus.Text = "公网账号独立保存；请使用邮箱验证码登录。";
                TranslationStatus.Text = "已连接公网服务；开始翻译会发送所选音频并消耗额度。";
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general handler so that it gets its own
                // message rather than Friendly(ex).
                PrivateStatus.Text = "连接已取消，保存的登录保留。";
            }
            catch (ArgumentException)
            {
                PrivateStatus.Text = "请输入 HTTPS 域名根地址，不含账号、路径或查询参数。";
            }
            catch (UriFormatException)
            {
                PrivateStatus.Text = "请输入有效的 HTTPS 域名根地址。";
            }
            catch (Exception ex)
            {
                PrivateStatus.Text = Friendly(ex);
            }
            finally
            {
                // Both flags are reset before the refresh calls, so those calls run with no
                // connect in progress.
                _privateConnectCancellation = null;
                _busy = false;
                RefreshBackendLabels();
                RefreshAccountView();
                UpdateControls();
            }
        }
        finally { cancellation.Dispose(); }
    }

    /// <summary>
    /// Runs in stages: an optional renderer diagnostic, 30 subtitle-settings round trips, preview
    /// captures, a history-window check and a timed synthetic soak. Any failed Check throws and
    /// stops the remaining stages, so the .passed marker and the Close call are reached only when
    /// every stage has passed.
    /// </summary>
    private async Task ReleasePathsValidationAsync(string output)
    {
        var checks = new List<string>();
        // Records a check name only after its condition holds. A failure throws with that name as
        // the message.
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        // The diagnostic runs only when the argument equals the exact string "yes".
        if (Argument("--white-core-diagnostic") == "yes")
        {
            var diagnostics = new List<object>();
            using (var diagnosticRenderer = new FutureLightRenderer(false))
            {
                // There are 3 widths × 3 scales × 24 frames = 216 renders, matching the count
                // given in the method text of the JSON report.
                foreach (int bodyWidth in new[] { 100, 125, 150 })
                    foreach (double deviceScale in new[] { 1.0, 1.25, 1.5 })
                    {
                        var bodyFrames = new List<(string Name, BitmapSource Frame)>();
                        for (int i = 0; i < 24; i++)
                        {
                            // The phase sweeps from 3.8 in steps of 0.12. For example, frame 23
                            // gets 3.8 + 23 × 0.12 = 6.56.
                            double phase = 3.8 + i * 0.12;
                            var sample = FutureLightSample.Preset(FutureLightMode.White) with
                            { Phase = phase, Amp = 1.339, Logo = 0 };
                            // The same simulated scale is used for both axes, and the grid gets
                            // the fixed fractional offsets 0.25 and 0.375.
                            var grid = FutureLightPixelGrid.Calculate(
                                FutureLightLayout.Width(bodyWidth),
                                FutureLightLayout.Height(bodyWidth),
                                deviceScale,
                                deviceScale,
                                0.25, 0.375);
                            var pixels = diagnosticRenderer.Render(sample, grid);
                            // The buffer holds 4 bytes per pixel with a stride of width × 4. The
                            // loop reads each group as blue, green, red, alpha.
                            var bgra = new byte[pixels.PixelWidth * pixels.PixelHeight * 4];
                            pixels.CopyPixels(bgra, pixels.PixelWidth * 4, 0);
                            int brightPixels = 0, premultipliedInvalid = 0;
                            for (int b = 0; b < bgra.Length; b += 4)
                            {
                                // In premultiplied alpha no colour channel may exceed alpha. For
                                // example, alpha 128 with blue 200 counts as invalid.
                                if (bgra[b] > bgra[b + 3] || bgra[b + 1] > bgra[b + 3] || bgra[b + 2] > bgra[b + 3]) premultipliedInvalid++;
                                // A pixel counts as bright only when all three colour channels are
                                // at least 220.
                                if (bgra[b] >= 220 && bgra[b + 1] >= 220 && bgra[b + 2] >= 220) brightPixels++;
                            }
                            // The check name uses diagnostics.Count before the Add, so it equals
                            // the capture index 0–215.
                            Check(premultipliedInvalid == 0, "diagnostic_premultiplied_" + diagnostics.Count);
                            diagnostics.Add(new
                            {
                                bodyWidth,
                                deviceScale,
                                frame = i,
                                phase,
                                width = pixels.PixelWidth,
                                height = pixels.PixelHeight,
                                brightPixels,
                                premultipliedInvalid
                            });
                            // Each frame is saved raw under a name built from width, scale and the
                            // two-digit frame index, for example ".core-125-…-07-raw.png".
                            SaveBitmap(pixels, output + $".core-{bodyWidth}-{deviceScale}-{i:D2}-raw.png");
                            bodyFrames.Add(($"frame {i} phase {phase:F2}", pixels));
                        }
                        // One sheet is written per width/scale pair, which gives nine sheets.
                        SaveBackgroundSheet(bodyFrames, output + $".core-{bodyWidth}-{deviceScale}-sheet.png");
                    }
                string diagnosticPath = output + ".core-diagnostic.json";
                string diagnosticJson = JsonSerializer.Serialize(new
                {
                    captures = diagnostics,
                    method = "216 native GPU frames; target sizes 100/125/150, simulated grid DPI 96/120/144, fractional offsets .25/.375; white/dark/pattern sheets; fixed high gate phase sweep, no physical DPI changes",
                }, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(diagnosticPath, diagnosticJson);
            }
        }

        // The starting preferences are kept so the overlay can be reset to them after the soak.
        var initial = _subtitlePreferences;
        // Each pass cycles the inputs: size index i % 3, font 20 on even passes and 28 on odd
        // ones, rows index i % 6, and the light effect on even passes. For example, i = 7 gives
        // size 1, font 28, rows 1 and the effect off.
        for (int i = 0; i < 30; i++)
        {
            // 反复进入字幕调整并完成；实际位置须留在当前屏幕可见区。
            SelectPage(false);
            GeneralCategory.IsChecked = true;
            SelectPage(true);
            SubtitleCategory.IsChecked = true;
            ApplySettingsCategory();
            FutureLightSizeBox.SelectedIndex = i % 3;
            SubtitleFontSlider.Value = i % 2 == 0 ? 20 : 28;
            SubtitleRowsBox.SelectedIndex = i % 6;
            FutureLightBox.IsChecked = i % 2 == 0;
            ApplySubtitlePreferences();
            // OverlayEditClick toggles editing. The first call must enter edit mode and the second
            // must leave it.
            OverlayEditClick(this, new RoutedEventArgs());
            Check(_overlay.Display.IsEditing, "repeat_adjust_" + i);
            OverlayEditClick(this, new RoutedEventArgs());
            Check(!_overlay.Display.IsEditing, "repeat_done_" + i);
            // The overlay is hidden, shown again and given 20 ms. The bounds then pass only if
            // clamping them to the work area leaves them unchanged, which means they already lie
            // fully inside it.
            _overlay.Hide(); _overlay.Show();
            await Task.Delay(20);
            var bounds = NativeWindows.Bounds(_overlay.Display.Handle);
            Check(bounds == OverlayPlacement.Clamp(bounds, NativeWindows.WorkArea(_overlay.Display.Handle)), "visible_bounds_" + i);
        }
        // After a 300 ms pause the preferences are persisted and the file is read back. Its three
        // fields must match the last applied values, which come from pass 29: font 28, rows index
        // 5, size index 2.
        await Task.Delay(300);
        PersistSubtitlePreferences();
        var saved = new SubtitlePreferenceFile(Path.Combine(((App)Application.Current).ProfileDirectory, "subtitle-preferences-v1.json")).Load();
        Check(saved.FontSize == _subtitlePreferences.FontSize && saved.Rows == _subtitlePreferences.Rows &&
            saved.FutureLightSizePercent == _subtitlePreferences.FutureLightSizePercent, "last_change_persisted");

        SelectPage(false);
        // Give the layout a settled measure/arrange pass before bitmap capture.
        await Task.Delay(100);
        // The delay and a yield at Render priority let pending layout and rendering finish before
        // the bitmap is taken.
        await Dispatcher.Yield(DispatcherPriority.Render);
        SaveViewPreview(this, output + ".main.png");
        // Each category is selected in turn and captured, and the preview file name includes the
        // control's Name.
        foreach (var item in new[] { GeneralCategory, SubtitleCategory, AccountCategory })
        {
            item.IsChecked = true;
            SelectPage(true);
            SaveViewPreview(this, output + ".settings-" + item.Name + ".png");
        }
        // History is kept in its own directory under a fixed owner partition, so the check never
        // reads real sessions.
        var historyDirectory = Path.Combine(((App)Application.Current).ProfileDirectory, "SyntheticHistoryOnly");
        var history = new SubtitleSessionLibrary(historyDirectory);
        await history.SwitchOwnerAsync(SubtitleSessionLibrary.OwnerPartition("public-synthetic-release-check"));
        // The window is opened before any session exists, and its record actions must start
        // disabled.
        var emptyWindow = new SubtitleHistoryWindow(history, false) { Owner = this };
        emptyWindow.Show(); emptyWindow.UpdateLayout();
        Check(!emptyWindow.RecordActionsEnabled, "history_empty_actions_disabled");
        SaveViewPreview(emptyWindow, output + ".history-empty.png");
        emptyWindow.Close();
        // 两条合成公开字幕证明记录按行、摘要和当前确认记录正常。
        for (int n = 0; n < 2; n++)
        {
            history.Begin(new StartConfiguration("en", "zh", "standard"));
            history.Accept(new CaptionEvent("synthetic", n.ToString(),
                "这是公开合成字幕，用于验证本机字幕库显示。", true,
                "Public synthetic subtitle for history validation."));
            history.Finish("finished");
        }
        await history.FlushAsync();
        // Eight open and close cycles test repeated openings. Only the first pass saves a preview.
        for (int pass = 0; pass < 8; pass++)
        {
            var historyWindow = new SubtitleHistoryWindow(history, false) { Owner = this };
            historyWindow.Show();
            historyWindow.UpdateLayout();
            Check(historyWindow.BodyTopAligned, "history_body_top_aligned_" + pass);
            // The summary must contain the localized language pair and the localized finished
            // status, compared ordinally.
            Check(historyWindow.RecordActionsEnabled
                && historyWindow.Summary.Contains("英语 → 简体中文", StringComparison.Ordinal)
                && historyWindow.Summary.Contains("已完成", StringComparison.Ordinal),
                "history_localized_readable_" + pass);
            Check(historyWindow.IsVisible && history.Sessions.Count == 2, "history_open_" + pass);
            if (pass == 0) SaveViewPreview(historyWindow, output + ".history.png");
            historyWindow.Close();
        }

        // A long finite synthetic session never starts capture/translation and always hides its timer.
        _overlay.Captions([]);
        _overlay.BeginConnection("synthetic-soak");
        _overlay.State(OverlayState.Live, false, false);
        _overlay.Preferences(new SubtitlePreferences { FutureLightEnabled = true, FontSize = 24 });
        _overlay.Show(); SetOverlayState(OverlayState.Live);
        var samples = new List<object>();
        var watch = Stopwatch.StartNew();
        var process = Process.GetCurrentProcess();
        var cpuStart = process.TotalProcessorTime;
        double nextSample = 0;
        int receipts = 0;
        // The duration comes from the argument, clamped to 1–1800 seconds, with 300 as the
        // default. A non-numeric value makes int.Parse throw.
        int duration = Argument("--release-soak-seconds") is { } seconds
            ? Math.Clamp(int.Parse(seconds), 1, 1800) : 300;
        while (watch.Elapsed.TotalSeconds < duration)
        {
            // The id is computed from the value before the increment, so ten updates share an id
            // and the tenth of each group is final. For example, receipts 0–9 use id "0" and
            // receipt 9 is final.
            _overlay.NewSubtitle(new CaptionEvent("synthetic-soak", (receipts / 10).ToString(),
                $"连续合成字幕 · Clear captions and stable layout {receipts}", receipts++ % 10 == 9));
            // Samples are taken at 0, 30, 60 … seconds. Each sample rewrites the progress file, so
            // an interrupted run still leaves its latest samples.
            if (watch.Elapsed.TotalSeconds >= nextSample)
            {
                process.Refresh();
                samples.Add(new
                {
                    seconds = Math.Round(watch.Elapsed.TotalSeconds, 2),
                    privateMemoryBytes = process.PrivateMemorySize64,
                    workingSetBytes = process.WorkingSet64,
                    cpuSeconds = (process.TotalProcessorTime - cpuStart).TotalSeconds,
                    gpuFrames = _overlay.Control.Future.SubmittedFrames,
                    visibleRows = _overlay.Display.VisibleLines.Count,
                });
                nextSample += 30;
                await File.WriteAllTextAsync(output + ".progress.json",
                    JsonSerializer.Serialize(new { inProgress = true, updates = receipts, samples }));
            }
            // After every update, between one and three lines must be visible. The 100 ms pacing
            // gives about ten updates per second, so roughly 3000 updates in the default 300 s.
            Check(_overlay.Display.VisibleLines.Count is > 0 and <= 3, "bounded_visible_rows_" + receipts);
            await Task.Delay(100);
        }
        _overlay.State(OverlayState.Stopped, false, false);
        // After the overlay enters Stopped, the 5.5 s wait must be long enough for the last
        // caption to clear.
        await Task.Delay(5500);
        Check(_overlay.Display.VisibleLines.Count == 0, "soak_final_caption_clears");
        _overlay.Hide();
        // The renderer is drained before the clock is checked, so a frame still in flight cannot
        // keep it running.
        await _overlay.Control.Future.DrainRendererAsync();
        Check(!_overlay.Control.Future.ClockRunning, "hidden_clock_stops");
        // The preferences saved before the settings loop are applied again.
        _overlay.Preferences(initial);

        string pathsOutput = output + ".release-paths.json";
        string pathsJson = JsonSerializer.Serialize(new
        {
            validationOnly = true,
            releaseChecks = checks.Count,
            semanticUpdates = receipts,
            durationSeconds = watch.Elapsed.TotalSeconds,
            soakSamples = samples,
            quadConfigured = 96,
            quadMeasured = "not tested",
            audioNetworkTranslationStarted = false,
            audioBytesSent = 0,
            characterCharged = 0,
            disclaimer = "validation-only synthetic path; normal application not exercised, installed 0.9.5 unchanged",
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(pathsOutput, pathsJson);
        // This line is reached only if no Check threw, so the marker means every stage passed.
        File.WriteAllText(output + ".passed", "Release paths and bounded synthetic soak passed.");
        Close();
    }

    /// <summary>
    /// Counts activations, which the security and startup validations compare with exact expected
    /// values.
    /// </summary>
    internal void NoteActivation() => _activations++;

    /// <summary>
    /// Each step runs in a separate launch against the same isolated profile. Both arguments are
    /// required, and the output directory is created first. Any unmet condition throws before the
    /// .passed file is written.
    /// </summary>
    private async Task SecurityValidationAsync(string step)
    {
        if (Argument("--validation-profile") is null || Argument("--security-output") is not { } output)
            throw new InvalidOperationException("Security validation requires an isolated profile.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        switch (step)
        {
            case "save":
                // The save step needs a profile with no session. It requests a code, logs in, and
                // starts a renewal without awaiting it.
                if (_account!.Snapshot.HasSession) throw new InvalidOperationException("Expected a fresh test profile.");
                await RequestCodeAsync();
                await LoginAsync();
                _ = _account.RenewAsync();
                break;
            case "restore-activate-logout":
                // The restore step needs the restored and rotated flags, a live session, and an
                // email in the test domain.
                if (!_restored || !_restoreRotated || !_account!.Snapshot.HasSession ||
                    !_account.Snapshot.User!.Email.EndsWith("@example.test", StringComparison.Ordinal))
                    throw new InvalidOperationException("Restart restore/rotation failed.");
                WindowState = WindowState.Minimized;
                // A second copy starts with the same arguments. When the host executable is
                // dotnet, the assembly path is inserted first so the same app runs.
                var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
                if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase))
                    start.ArgumentList.Add(typeof(App).Assembly.Location);
                foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(arg);
                using (Process secondary = Process.Start(start) ?? throw new InvalidOperationException("Secondary launch failed."))
                {
                    try
                    {
                        // The copy must exit with code 0 within 8 seconds. On timeout WaitAsync
                        // throws, and the finally block kills the whole process tree and waits for
                        // it to end.
                        await secondary.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
                        if (secondary.ExitCode != 0) throw new InvalidOperationException("Secondary activation failed.");
                    }
                    finally
                    {
                        if (!secondary.HasExited)
                        {
                            secondary.Kill(entireProcessTree: true);
                            await secondary.WaitForExitAsync();
                        }
                    }
                }
                await Task.Delay(100);
                // Exactly one activation must have reached this window, and the window must be
                // back to Normal and visible.
                if (_activations != 1 || WindowState != WindowState.Normal || !IsVisible)
                    throw new InvalidOperationException("Existing main window did not restore.");
                // Logout must report success, the session must be gone, and the token store must
                // load nothing.
                if (!await _account!.LogoutAsync() || _account.Snapshot.HasSession || await _tokenStore!.LoadAsync() is not null)
                    throw new InvalidOperationException("Logout did not delete/revoke credentials.");
                break;
            case "empty":
                // In the launch after logout, nothing may be restored, either in memory or in the
                // token store.
                if (_restored || _account!.Snapshot.HasSession || await _tokenStore!.LoadAsync() is not null)
                    throw new InvalidOperationException("Deleted login unexpectedly restored.");
                break;
            case "hold-for-package-validation":
                // The hold step writes .ready and then waits 60 seconds. If the lifetime token is
                // cancelled first, the delay throws, so neither .passed nor Close is reached.
                File.WriteAllText(output + ".ready", "ready");
                await Task.Delay(TimeSpan.FromSeconds(60), _lifetime.Token);
                break;
            default:
                throw new InvalidOperationException("Unknown security validation step.");
        }
        File.WriteAllText(output + ".passed", JsonSerializer.Serialize(new
        {
            step, localLogin = true, restored = _restored, restoreRotated = _restoreRotated, activations = _activations,
            logoutRevoked = step == "restore-activate-logout", paymentCreated = 0, profileEmail = step != "save"
        }));
        Close();
    }

    /// <summary>
    /// In validation the registration is built from the executable in the base directory and the
    /// profile GUID, which must parse in the 32-digit "N" format. Outside validation it is built
    /// only without operator acceptance and when the process file is the app's executable. An
    /// ArgumentException there leaves the field as it was.
    /// </summary>
    private void InitializeStartupSettings()
    {
        var app = (App)Application.Current;
        if (IsValidation)
            _startupRegistration = new StartupRegistration(
                Path.Combine(AppContext.BaseDirectory, "ElroNix.Windows.exe"),
                Guid.ParseExact(Argument("--validation-profile")!, "N"));
        else if (app.OperatorAcceptance is null && string.Equals(
                     Path.GetFileName(Environment.ProcessPath),
                     "ElroNix.Windows.exe",
                     StringComparison.OrdinalIgnoreCase))
        {
            try { _startupRegistration = new StartupRegistration(Environment.ProcessPath!); }
            catch (ArgumentException) { }
        }
        RefreshStartupSettings();
    }

    /// <summary>
    /// A missing registration throws InvalidOperationException, which is caught like the I/O and
    /// permission errors. Each of these refreshes from the actual state and shows an explanation.
    /// Other exception types propagate.
    /// </summary>
    private void StartupWithWindowsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            (_startupRegistration ?? throw new InvalidOperationException("Startup registration is unavailable."))
                .SetEnabled(StartupWithWindowsBox.IsChecked == true);
            RefreshStartupSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or InvalidOperationException)
        {
            RefreshStartupSettings();
            StartupStatus.Text = "开机启动设置未保存，已恢复实际状态。请检查权限或其他安装的启动项。";
        }
    }

    /// <summary>
    /// Uses only the validation-scoped registration switch, restores the previous state, and
    /// leaves no start-time connection or translation behind.
    /// </summary>
    private void ValidateStartupSettings(string output, Action<bool, string> check)
    {
        // The key path comes from the profile GUID, so every write lands under the validation
        // subtree that the finally block deletes.
        if (!IsValidation) throw new InvalidOperationException("Startup checks require an isolated profile.");
        string validationKey = StartupRegistration.ValidationKeyPath(Guid.ParseExact(Argument("--validation-profile")!, "N"));
        try
        {
            GeneralCategory.IsChecked = true;
            SelectPage(true);
            UpdateLayout();
            check(StartupWithWindowsBox.IsVisible && StartupWithWindowsBox.IsEnabled && StartupWithWindowsBox.IsChecked == false,
                "startup_switch_in_general_settings_defaults_off");

            // The checkbox is set first and then the handler is called directly, which is the
            // order a user click produces.
            StartupWithWindowsBox.IsChecked = true;
            StartupWithWindowsClick(this, new RoutedEventArgs());
            check(StartupWithWindowsBox.IsChecked == true && _startupRegistration?.Read() ==
                StartupRegistrationState.EnabledCurrent, "startup_switch_enables_isolated_registration");
            // Rebuilding the settings shows that the checkbox comes from the stored registration,
            // not from leftover UI state.
            InitializeStartupSettings();
            check(StartupWithWindowsBox.IsChecked == true, "startup_switch_reloads_actual_registration");
            SaveViewPreview(this, output + ".startup-settings.png");

            StartupWithWindowsBox.IsChecked = false;
            StartupWithWindowsClick(this, new RoutedEventArgs());
            check(StartupWithWindowsBox.IsChecked == false && _startupRegistration?.Read() ==
                StartupRegistrationState.Disabled, "startup_switch_disables_isolated_registration");

            // Simulate a foreign registration already existing. The UI must recognize the
            // executable is foreign, disable the switch, and write nothing to that entry.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(validationKey, true)!)
                key.SetValue("ElroNixWindows", "foreign fixture command", Microsoft.Win32.RegistryValueKind.String);
            // After the foreign value is written, the refresh must detect it, disable the switch
            // and show it unchecked.
            RefreshStartupSettings();
            check(!StartupWithWindowsBox.IsEnabled && StartupWithWindowsBox.IsChecked == false,
                "startup_foreign_installation_disables_switch");
            // This deliberately calls the exact click handler. It must roll back the switch
            // and leave the foreign fixture unchanged.
            StartupWithWindowsBox.IsChecked = true;
            // Enabling over the foreign entry must fail inside the handler. The check then
            // requires the switch back unchecked and disabled, with the foreign value unchanged
            // byte for byte.
            StartupWithWindowsClick(this, new RoutedEventArgs());
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(validationKey)!)
                check(StartupWithWindowsBox.IsChecked == false && !StartupWithWindowsBox.IsEnabled &&
                    string.Equals(key.GetValue("ElroNixWindows") as string, "foreign fixture command",
                        StringComparison.Ordinal), "startup_failed_save_restores_switch_and_preserves_foreign_registration");
        }
        finally
        {
            // The validation-scoped write key/value leaves no other HKCU side effect.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\ElroNixWindowsValidation\" + Argument("--validation-profile")!, throwOnMissingSubKey: false);
            // The subtree is deleted even if a check threw, and throwOnMissingSubKey false keeps
            // cleanup from failing when nothing was created.
            RefreshStartupSettings();
        }
    }

    /// <summary>
    /// Needs an isolated validation run that was started as a startup launch. It first checks the
    /// hidden-to-tray state, then hands off to an external harness through the .ready and .continue
    /// files, and then drives the tray and startup-setting checks through the same Check list.
    /// </summary>
    private async Task StartupValidationAsync(string output)
    {
        var checks = new List<string>();
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        if (!IsValidation || !((App)Application.Current).StartupLaunch) throw new InvalidOperationException("An isolated startup launch is required.");

        // At startup the main window must be hidden behind a registered tray icon while still set
        // to show in the taskbar.
        Check(_tray?.Registered == true && !IsVisible && ShowInTaskbar,
            "startup_launch_hides_main_to_registered_tray");
        Check(_overlay?.Visible == true && _overlayState == OverlayState.Stopped,
            "startup_launch_keeps_idle_marker");
        // No run, live session, connection, sent audio or caption event may exist after a startup
        // launch.
        Check(_run is null && _live is null && _session is null && _privateConnection is null &&
            _lastSentAudioMs == 0 && _captionEvents == 0,
            "startup_launch_does_not_connect_capture_or_translate");

        File.WriteAllText(output + ".ready", "Isolated startup primary ready.");
        var wait = Stopwatch.StartNew();
        // The harness is polled every 25 ms for up to 15 seconds. During this wait a duplicate
        // launch is expected to exit without activating this window, so _activations must still be
        // 0.
        while (!File.Exists(output + ".continue") && wait.Elapsed < TimeSpan.FromSeconds(15))
            await Task.Delay(25);
        Check(File.Exists(output + ".continue") && _activations == 0 && !IsVisible,
            "duplicate_startup_exits_without_activating_primary");

        // Tray restoration uses the same handler as its context menu.
        RestoreFromTray();
        Check(IsVisible && WindowState != WindowState.Minimized,
            "startup_tray_can_restore_main");
        // The local Check is passed in, so the startup-setting checks land in the same list and
        // fail the same way.
        ValidateStartupSettings(output, Check);

        // The same minimize-to-tray and restore actions remain available independently
        // of whether the validation-scoped login switch is enabled.
        HideToTray();
        RestoreFromTray();
        Check(IsVisible && _run is null && _privateConnection is null, "startup_settings_changes_do_not_start_translation");
        File.WriteAllText(output + ".startup.json", JsonSerializer.Serialize(new
        {
            isolated = true, checks, loginRegistrationWritten = false,
            audioBytesSent = 0, captionsEmitted = 0, paymentCreated = 0
        }, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(output + ".passed", "Isolated startup, tray, duplicate instance and settings checks passed.");
        Close();
    }

    /// <summary>
    /// Visual/API validation window: one synthetic WPF sibling and one real native status window.
    /// </summary>
    private async Task StatusDragUiAsync(string output)
    {
        if (!IsValidation) throw new InvalidOperationException("An isolated drag profile is required.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        Title = "ElroNix 拖动验收";
        _overlay!.Preferences(new SubtitlePreferences { FontSize = 20, Width = 720, Height = 200, WidthAutomatic = true });
        _overlay.Show();
        _overlay.State(OverlayState.Stopped, false, false);
        // The overlay control is made owned by this window for the drag test.
        _overlay.Control.Owner = this;
        var owner = NativeWindows.Bounds(new WindowInteropHelper(this).Handle);
        NativeWindows.Move(_overlay.Display.Handle, owner.X, owner.Y + 50);
        _overlay.PreviewCaptions([new CaptionEvent("drag-ui", "1", "拖动验收：按住状态图标移动整个字幕框。", true)]);
        await Task.Delay(300);
        var start = NativeWindows.Bounds(_overlay.Display.Handle);
        var placements = new List<object>();
        void Write()
        {
            Directory.CreateDirectory(Path.Combine(((App)Application.Current).ProfileDirectory, "SyntheticSavedOnly"));
            File.WriteAllText(output + ".json", JsonSerializer.Serialize(new
            {
                status = "waiting", synthetic = true, savedValidationDirectoryOnly = true,
                startBounds = new { start.X, start.Y, start.Width, start.Height }, placements, savedCount = placements.Count
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        void Saved(SubtitlePreferences preferences)
        {
            placements.Add(new { preferences.X, preferences.Y, preferences.Width, preferences.Height, edited = false });
            Write();
        }
        _overlay.PreferencesCommitted += Saved;
        Write();
        File.WriteAllText(output + ".ready", "Interactive synthetic drag validation ready.");
        try { await Task.Delay(TimeSpan.FromMinutes(3)); }
        finally { _overlay.PreferencesCommitted -= Saved; }
        if (!_closing) Close();
    }

    /// <summary>
    /// Ignored once closing has begun. The window is shown and un-minimized before Activate, so
    /// activation targets a visible, normal window.
    /// </summary>
    private void RestoreFromTray()
    {
        if (_closing) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Guarded against repeats. _exitRequested is set before Close, so the close is marked as a
    /// requested exit.
    /// </summary>
    private void ExitFromTray()
    {
        if (_closing || _exitRequested) return;
        _exitRequested = true;
        Close();
    }

    /// <summary>
    /// An update exit takes the same guarded path as the tray's exit command.
    /// </summary>
    internal void ExitForUpdate() => ExitFromTray();

    /// <summary>
    /// Without a registered tray icon the window only minimizes, which keeps it reachable from the
    /// taskbar. With one, owned windows are hidden first and then the main window.
    /// </summary>
    private void HideToTray()
    {
        if (_tray?.Registered != true)
        {
            WindowState = WindowState.Minimized;
            return;
        }
        foreach (Window owned in OwnedWindows) owned.Hide();
        Hide();
    }

    /// <summary>
    /// When the user session ends, the window is only marked as exit-requested. The event is not
    /// cancelled.
    /// </summary>
    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e) => _exitRequested = true;
}
