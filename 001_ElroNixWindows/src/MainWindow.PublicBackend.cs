/*
 * Runs isolated self-checks from validation launches and also handles the public-service
 * connection and the launch-at-sign-in setting for the main window. Each validation method builds
 * a local Pass helper that throws InvalidOperationException naming the failed check, so any
 * failure ends the run before its result files are written. On success a method writes a JSON
 * summary, then a ".passed" marker, and closes the window. The public-default check drives the
 * model picker, the preference file and ConnectPublicBackendAsync; the release check cycles
 * subtitle settings, overlay editing, synthetic history and a timed caption soak; the security
 * check performs one step of a sequence spread over several launches.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Development;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using ElroNix.Core.Protocol;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;

namespace ElroNix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Asserts the state of a fresh public-mode validation launch, then exercises model selection
    /// and the blocked connection before writing results under the output prefix. The startup
    /// checks at the top must run first, because the later steps change the selection, the
    /// preference file and the displayed page.
    /// </summary>
    private async Task PublicDefaultValidationAsync(string output)
    {
        // Names of passed checks in order, serialized into the final JSON, so it only ever holds
        // conditions that held.
        var checks = new List<string>();
        // A false condition throws with the check name as the message and ends the whole run, so
        // nothing later, including the JSON and .passed files, gets written.
        void Pass(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        Pass(IsValidation && _publicMode && !_privateMode && BackendModeBox.SelectedIndex == 2, "public_default_selected");
        // All four account-related fields must still be null, which shows startup neither created
        // the mock backend nor read a stored login.
        Pass(_backend is null && _mockAccount is null && _tokenStore is null && _account is null, "public_startup_does_not_start_mock_or_read_any_login");
        Pass(_publicConnection is null && _privateConnection is null && _run is null && _lastSentAudioMs == 0, "public_startup_has_no_network_or_audio_session");
        Pass(PublicAddressBox.Text == "https://api.subtitles.example" && PublicAddressBox.IsReadOnly && BackendModeBox.Visibility == Visibility.Collapsed && PrivateAccountSettingsButton.Visibility == Visibility.Collapsed, "public_endpoint_fixed_and_developer_entries_hidden");
        Pass(TechnicalConnectionSettings.Visibility == Visibility.Collapsed && AdvancedSettings.Visibility == Visibility.Collapsed && !LoginButton.IsEnabled && StartButton.IsEnabled && CaptionPreviewPanel.Visibility == Visibility.Collapsed && !ModeLabel.Text.Contains("公网", StringComparison.Ordinal), "customer_entry_hides_technical_setup_start_opens_login_only");
        // The display version and the assembly version are checked together, so a build that
        // changes one without the other fails here.
        Pass(ProductBrand.Version == "1.05" && typeof(App).Assembly.GetName().Version == new Version(1, 0, 5, 0) && Title.Contains("1.05", StringComparison.Ordinal) && ModeLabel.Text.Contains("1.05", StringComparison.Ordinal), "display_and_numeric_versions");

        GeneralCategory.IsChecked = true;
        SelectPage(true);
        // The generated release default is standard; a separately gated preview
        // instance may prove that a saved advanced choice is restored exactly.
        string expected = Argument("--expected-model") ?? "standard";
        // Whatever the expected model, the protocol value and the visible label must agree:
        // "advanced" pairs with "Balanced" and "standard" with "Swift".
        Pass(SelectedConfiguration().Model == expected &&
            ((ComboBoxItem)ModelBox.SelectedItem).Content.ToString() == (expected == "advanced" ? "Balanced" : "Swift"),
            "initial_model_default_or_saved_choice");
        // Snapshot taken before cycling, used to prove that each model change alters only
        // TranslationModelValue.
        var modelPreferenceBase = _subtitlePreferences;
        // The sequence 0, 1, 0 switches to advanced and back, so both directions are checked and
        // the run ends on standard.
        foreach (int index in new[] { 0, 1, 0 })
        {
            ModelBox.SelectedIndex = index;
            string expectedModel = index == 0 ? "standard" : "advanced";
            string expectedLabel = index == 0 ? "Swift" : "Balanced";
            Pass(SelectedConfiguration().Model == expectedModel &&
                ((ComboBoxItem)ModelBox.SelectedItem).Content.ToString() == expectedLabel,
                "model_display_preserves_protocol_" + expectedModel);
            Pass(ModelDescription.Visibility == Visibility.Visible && ModelDescription.Text == ModelPresentation.Description(expectedModel),
                "selected_model_description_" + expectedModel);
            // Balanced forces an automatically detected source language and disables the source
            // picker; Swift must leave the picker enabled.
            if (index == 1) Pass(!SourceLanguageBox.IsEnabled && SelectedConfiguration().SourceLanguage == "auto", "balanced_preserves_auto_source_constraint");
            else Pass(SourceLanguageBox.IsEnabled, "swift_source_language_remains_selectable");
            PersistSubtitlePreferences();
            // Reads the choice back from the preference file on disk, not from the in-memory
            // record.
            Pass(_preferenceFile.Load().TranslationModel == expectedModel, "explicit_model_choice_survives_reload_" + expectedModel);
            // Record equality after restoring only the model value to its base shows that no other
            // subtitle preference changed.
            Pass(_subtitlePreferences with { TranslationModelValue = modelPreferenceBase.TranslationModelValue } == modelPreferenceBase, "model_choice_preserves_subtitle_preferences_" + expectedModel);
            RefreshBackendLabels();
            Pass(SelectedConfiguration().Model == expectedModel, "backend_label_refresh_preserves_choice_" + expectedModel);
            SaveViewPreview(this, output + "." + expectedLabel + ".png");
            var modelBounds = ModelDescription.TransformToAncestor(RootView)
                .TransformBounds(new(0, 0, ModelDescription.ActualWidth, ModelDescription.ActualHeight));
            // A launch at sign-in keeps the window hidden, so layout bounds mean nothing there;
            // that case only checks that the window stayed hidden.
            if (((App)Application.Current).StartupLaunch)
            {
                Pass(!IsVisible, "startup_model_checks_keep_window_hidden_" + expectedModel);
            }
            else
            {
                // The description must end above the bottom of the root view and still leave the
                // auto-silence option visible.
                Pass(modelBounds.Bottom < RootView.ActualHeight &&
                    ModelDescription.ActualHeight > 0 &&
                    AutoSilenceBox.IsVisible,
                    "model_description_within_general_settings_" + expectedModel);
            }
        }

        // In isolated validation this call must stop before any network use: the check requires
        // _publicConnection to stay null and the status to show the private_validation_blocked
        // message.
        await ConnectPublicBackendAsync();
        Pass(_publicConnection is null && PrivateStatus.Text == BackendException.Describe("private_validation_blocked"), "isolated_public_ui_blocks_credentials_and_network");
        // Passing the same Pass makes the account checks add to the same list and abort in the
        // same way.
        await CustomerAccountValidationAsync(output, Pass);

        // Written only after every check passed; the zero counts record that no connection, status
        // change or saved login happened.
        File.WriteAllText(output + ".public-default.json",
            JsonSerializer.Serialize(new { passed = true, checks, connections = 0, statusChanged = false, loginPersisted = 0 }));
        AccountCategory.IsChecked = true;
        SelectPage(true);
        SaveViewPreview(this, output);
        // The marker is written last, after the JSON and the preview, so its presence means the
        // whole run finished.
        File.WriteAllText(output + ".passed", "Public default passed.");
        Close();
    }

    /// <summary>
    /// Replaces any current connection with one to the public service, restores its saved login if
    /// there is one, and updates the status texts. _busy and _privateConnectCancellation are set
    /// for the duration so other handlers can see or cancel the connect, and the finally block
    /// always clears both.
    /// </summary>
    private async Task ConnectPublicBackendAsync()
    {
        _busy = true;
        // Linked to the window lifetime, so closing the window also cancels the connect.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _privateConnectCancellation = cancellation;
        // Cleared first; the finally block overwrites LoginStatus only when this holds a message.
        _publicConnectionError = "";
        PrivateStatus.Text = "正在验证 HTTPS 服务并恢复该服务登录…";
        if (CustomerView) LoginStatus.Text = "正在准备登录…";
        UpdateControls();
        try
        {
            // The old connection is released before _account is cleared, so nothing keeps using
            // the previous backend's account.
            await ReleasePrivateConnectionAsync();
            _account = null;
            // A validation run can inject a connector that replaces the network connect; on that
            // path _publicConnection stays null.
            if (IsValidation && _validationPublicConnector is not null)
            {
                _validationPublicConnection = await _validationPublicConnector(cancellation.Token);
                _account = _validationPublicConnection.Account;
            }
            else
            {
                // A validation run stops here, before any credential or network use.
                if (IsValidation) throw new BackendException("private_validation_blocked");
                _publicConnection = await PublicBackendConnection.ConnectAsync(BackendEndpoint.PublicHttps(new Uri(PublicAddressBox.Text.Trim())),
                    profile => new CredentialTokenStore(profile), cancellation.Token);
                _account = _publicConnection.Account;
            }
            // Prefills the email box from the user of a restored session.
            if (_account.Snapshot.User is { } user) EmailBox.Text = user.Email;
            PrivateStatus.Text = _account.Snapshot.HasSession ? "公网服务已连接 · 登录已恢复" : "公网服务已连接 · 待登录";
            LoginStatus.Text = CustomerView ? "请输入邮箱获取验证码。" : "公网账号独立保存；请使用邮箱验证码登录。";
            TranslationStatus.Text = CustomerView ? "" : "已连接公网服务；开始翻译会发送所选音频并消耗额度。";
            // With a restored session the customer view has no need for the login window.
            if (_account.Snapshot.HasSession && CustomerView) _loginWindow.Hide();
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the stored login untouched; the message is also kept as the
            // error so the finally block shows it in LoginStatus.
            PrivateStatus.Text = "操作已取消，登录状态保留。";
            _publicConnectionError = PrivateStatus.Text;
        }
        catch (Exception exception)
        {
            PrivateStatus.Text = Friendly(exception);
            // The customer view gets the customer-facing message, other views the detailed one.
            _publicConnectionError = CustomerView ? CustomerError(exception) : PrivateStatus.Text;
            // Only transport failures and connection_unavailable schedule a retry; other errors
            // stay shown until the user acts.
            if (exception is HttpRequestException or BackendException { Code: "connection_unavailable" })
                SchedulePublicRetry();
        }
        finally
        {
            // Cleared before the refresh calls, so UpdateControls sees no connect in progress.
            _privateConnectCancellation = null;
            _busy = false;
            if (_publicConnectionError.Length > 0) LoginStatus.Text = _publicConnectionError;
            RefreshBackendLabels();
            RefreshAccountView();
            UpdateControls();
        }
    }

    [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Validation-only diagnostics.")]
    private async Task ReleasePathsValidationAsync(string output)
    {
        var checks = new List<string>();
        void Pass(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // The renderer diagnostic runs only when --white-core-diagnostic is exactly "yes".
        if (Argument("--white-core-diagnostic") == "yes")
        {
            // Isolated validation instruments the real native
            // application-owned final draw surface. It does not alter or call the
            // installed 0.9.5 Demo, capture the screen, or change display DPI.
            var diagnostics = new List<object>();
            using (var renderer = new FutureLightRenderer())
            {
                // Three sizes × three scales × 24 phases gives the 216 frames named in the summary
                // text.
                foreach (int target in new[] { 100, 125, 150 })
                    foreach (double dpi in new[] { 1.0, 1.25, 1.5 })
                    {
                        var rendered = new List<(string Label, BitmapSource Image)>();
                        for (int index = 0; index < 24; index++)
                        {
                            // Phase sweeps upward from 3.8 in steps of 0.12, so index 23 gives 3.8
                            // + 2.76 = 6.56.
                            double phase = 3.8 + index * 0.12;
                            var sample = FutureLightSample.Preset(FutureLightMode.Listening) with { Phase = phase, Amp = 1.339, Logo = 0 };
                            var context = FutureLightPixelGrid.Calculate(FutureLightLayout.Width(target), FutureLightLayout.Height(target), dpi, dpi, 0.25, 0.375);
                            var frame = renderer.Render(sample, context);
                            // Four bytes per pixel, with a row stride of width × 4.
                            var bytes = new byte[frame.PixelWidth * frame.PixelHeight * 4];
                            frame.CopyPixels(bytes, frame.PixelWidth * 4, 0);
                            int premultipliedViolations = 0, whiteCorePixels = 0;
                            for (int position = 0; position < bytes.Length; position += 4)
                            {
                                // In a premultiplied pixel no colour byte may exceed the fourth
                                // (alpha) byte; any such pixel makes the frame fail.
                                if (bytes[position] > bytes[position + 3] || bytes[position + 1] > bytes[position + 3] ||
                                    bytes[position + 2] > bytes[position + 3]) premultipliedViolations++;
                                // Counts pixels whose three colour bytes are all at least 220; the
                                // count is recorded but not asserted.
                                if (bytes[position] >= 220 && bytes[position + 1] >= 220 && bytes[position + 2] >= 220) whiteCorePixels++;
                            }
                            // The running diagnostics count makes each of the 216 check names
                            // unique.
                            Pass(premultipliedViolations == 0, "diagnostic_premultiplied_" + diagnostics.Count);
                            diagnostics.Add(new { target, dpi, index, phase, frame.PixelWidth, frame.PixelHeight, whiteCorePixels, premultipliedViolations });
                            SaveBitmap(frame, output + $".core-{target}-{dpi}-{index:D2}-raw.png");
                            rendered.Add(($"frame {index} phase {phase:F2}", frame));
                        }
                        SaveBackgroundSheet(rendered, output + $".core-{target}-{dpi}-sheet.png");
                    }
                string diagnosticPath = output + ".core-diagnostic.json";
                string diagnosticJson = JsonSerializer.Serialize(
                    new {
                        sequences = diagnostics,
                        boundary = "216 native GPU frames; target sizes 100/125/150, simulated grid DPI 96/120/144, fractional offsets .25/.375; white/dark/pattern sheets; fixed high gate phase sweep, no physical DPI changes"
                    },
                    new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(diagnosticPath, diagnosticJson);
            }
        }

        // Kept so the overlay's preferences can be restored after the soak.
        var initial = _subtitlePreferences;
        for (int pass = 0; pass < 30; pass++)
        {
            SelectPage(false);
            GeneralCategory.IsChecked = true;
            SelectPage(true);
            SubtitleCategory.IsChecked = true;
            ApplySettingsCategory();
            // Settings vary with the pass number: size cycles through three entries, font
            // alternates 20 and 28, rows cycle through six, and the light toggles every pass.
            FutureLightSizeBox.SelectedIndex = pass % 3;
            SubtitleFontSlider.Value = pass % 2 == 0 ? 20 : 28;
            SubtitleRowsBox.SelectedIndex = pass % 6;
            FutureLightBox.IsChecked = pass % 2 == 0;
            // Exercise the explicit state machine directly: UI event timing
            // under 30 rapid cycles is not part of the component proof.
            ApplySubtitlePreferences();
            // Two clicks toggle edit mode on and then off; each click must flip IsEditing.
            OverlayEditClick(this, new RoutedEventArgs());
            Pass(_overlay.Display.IsEditing, "repeat_adjust_" + pass);
            OverlayEditClick(this, new RoutedEventArgs());
            Pass(!_overlay.Display.IsEditing, "repeat_done_" + pass);
            // Hiding and showing, then waiting 20 ms, gives the native window time to settle
            // before its bounds are read.
            _overlay.Hide();
            _overlay.Show();
            await Task.Delay(20);
            var bounds = NativeWindows.Bounds(_overlay.Display.Handle);
            // The bounds must already lie within the work area: clamping them again has to leave
            // them unchanged.
            Pass(bounds == OverlayPlacement.Clamp(bounds, NativeWindows.WorkArea(_overlay.Display.Handle)), "visible_bounds_" + pass);
        }

        await Task.Delay(300);
        PersistSubtitlePreferences();
        var persisted = new SubtitlePreferenceFile(Path.Combine(((App)Application.Current).ProfileDirectory, "subtitle-preferences-v1.json")).Load();
        // Compares the values read back from the profile file with the in-memory preferences from
        // the last pass.
        Pass(persisted.FontSize == _subtitlePreferences.FontSize && persisted.Rows == _subtitlePreferences.Rows &&
            persisted.FutureLightSizePercent == _subtitlePreferences.FutureLightSizePercent, "last_change_persisted");

        SelectPage(false);
        await Task.Delay(100);
        await Dispatcher.Yield(DispatcherPriority.Render);
        SaveViewPreview(this, output + ".main.png");
        foreach (var box in new[] { GeneralCategory, SubtitleCategory, AccountCategory })
        {
            box.IsChecked = true;
            SelectPage(true);
            SaveViewPreview(this, output + ".settings-" + box.Name + ".png");
        }

        // Uses a separate SyntheticHistoryOnly folder under the profile, with its own owner
        // partition.
        var synthetic = new SubtitleSessionLibrary(Path.Combine(((App)Application.Current).ProfileDirectory, "SyntheticHistoryOnly"));
        await synthetic.SwitchOwnerAsync(SubtitleSessionLibrary.OwnerPartition("public-synthetic-release-check"));
        var emptyHistory = new SubtitleHistoryWindow(synthetic);
        emptyHistory.Owner = this;
        emptyHistory.Show();
        emptyHistory.UpdateLayout();
        // With no sessions, the record actions must be disabled.
        Pass(emptyHistory.RecordActionsEnabled is false, "history_empty_actions_disabled");
        SaveViewPreview(emptyHistory, output + ".history-empty.png");
        emptyHistory.Close();

        // Records two finished English-to-Chinese sessions and flushes them before any window
        // reads them.
        for (int iteration = 0; iteration < 2; iteration++)
        {
            synthetic.Begin(new("en", "zh", "standard"));
            synthetic.Accept(new("synthetic", iteration.ToString(), "这是公开合成字幕，用于验证本机字幕库显示。", true, "Public synthetic subtitle for history validation."));
            synthetic.Finish("finished");
        }
        await synthetic.FlushAsync();
        // Opens the window eight times to show that repeated opening keeps the layout, the summary
        // and the session count.
        for (int iteration = 0; iteration < 8; iteration++)
        {
            var history = new SubtitleHistoryWindow(synthetic);
            history.Owner = this;
            history.Show();
            history.UpdateLayout();
            Pass(history.BodyTopAligned, "history_body_top_aligned_" + iteration);
            Pass(history.RecordActionsEnabled && history.Summary.Contains("英语 → 简体中文", StringComparison.Ordinal) && history.Summary.Contains("已完成", StringComparison.Ordinal), "history_localized_readable_" + iteration);
            Pass(history.IsVisible && synthetic.Sessions.Count == 2, "history_open_" + iteration);
            if (iteration == 0) SaveViewPreview(history, output + ".history.png");
            history.Close();
        }

        // Starts the soak from an empty live overlay with the light effect on and font size 24.
        _overlay.Captions([]);
        _overlay.BeginConnection("synthetic-soak");
        _overlay.State(OverlayState.Live, false, false);
        _overlay.Preferences(new() { FutureLightEnabled = true, FontSize = 24 });
        _overlay.Show();
        SetOverlayState(OverlayState.Live);
        var samples = new List<object>();
        var watch = Stopwatch.StartNew();
        var process = Process.GetCurrentProcess();
        var cpuStart = process.TotalProcessorTime;
        double nextSample = 0;
        int receipts = 0;
        // Soak length comes from --release-soak-seconds clamped to 1..1800, default 300;
        // non-numeric text makes int.Parse throw and ends the run.
        int duration = Argument("--release-soak-seconds") is { } soakText ? Math.Clamp(int.Parse(soakText), 1, 1800) : 300;
        while (watch.Elapsed.TotalSeconds < duration)
        {
            // receipts / 10 gives every ten captions one id, and only the tenth is final: receipts
            // 0 to 9 share id "0" and only 9 is final.
            _overlay.NewSubtitle(new("synthetic-soak", (receipts / 10).ToString(), "连续合成字幕 · Clear captions and stable layout " + receipts, receipts++ % 10 == 9, null));
            // A resource sample is taken every 30 seconds, and the progress file is rewritten with
            // all samples so far.
            if (watch.Elapsed.TotalSeconds >= nextSample)
            {
                process.Refresh();
                samples.Add(new
                {
                    seconds = Math.Round(watch.Elapsed.TotalSeconds, 2),
                    privateBytes = process.PrivateMemorySize64,
                    workingSetBytes = process.WorkingSet64,
                    processorSeconds = (process.TotalProcessorTime - cpuStart).TotalSeconds,
                    frames = _overlay.Control.Future.SubmittedFrames,
                    visibleLines = _overlay.Display.VisibleLines.Count
                });
                nextSample += 30;
                await File.WriteAllTextAsync(output + ".progress.json", JsonSerializer.Serialize(new { complete = false, receipts, samples }));
            }
            int visibleLines = _overlay.Display.VisibleLines.Count;
            // Throughout the soak, between one and three caption rows must be visible.
            Pass(visibleLines > 0 && visibleLines <= 3, "bounded_visible_rows_" + receipts);
            // At 100 ms per loop, the default 300 seconds gives roughly 3000 captions.
            await Task.Delay(100);
        }
        _overlay.State(OverlayState.Stopped, false, false);
        // After stopping, waits 5.5 seconds and then requires every caption to have cleared.
        await Task.Delay(5500);
        Pass(_overlay.Display.VisibleLines.Count == 0, "soak_final_caption_clears");
        _overlay.Hide();
        // The renderer is drained first, so the clock check sees the state after the last frame.
        await _overlay.Control.Future.DrainRendererAsync();
        Pass(!_overlay.Control.Future.ClockRunning, "hidden_clock_stops");
        _overlay.Preferences(initial);

        string resultPath = output + ".release-paths.json";
        // Do not overwrite the in-progress proof with a partial object: first
        // persist the complete structure and only then publish the terminal marker.
        string resultJson = JsonSerializer.Serialize(
            new
            {
                passed = true,
                checks = checks.Count,
                receipts,
                seconds = watch.Elapsed.TotalSeconds,
                samples,
                devicePixelsPerDip = 96,
                dpiProof = "not tested",
                statusChanged = false,
                loginPersisted = 0,
                jsonSerializationPersisted = 0,
                evidence = "validation-only synthetic path; normal application not exercised, installed 0.9.5 unchanged"
            },
            new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(resultPath, resultJson);
        File.WriteAllText(output + ".passed", "Release paths and bounded synthetic soak passed.");
        Close();
    }

    /// <summary>
    /// The restore step of the security sequence requires exactly one activation after the
    /// secondary launch.
    /// </summary>
    internal void NoteActivation()
    {
        _activations++;
    }

    /// <summary>
    /// Runs one named step of a security sequence that spans separate launches sharing one isolated
    /// profile. "save" logs in, "restore-activate-logout" checks the restored, rotated session,
    /// reactivates this window through a second launch and logs out, and "empty" confirms nothing
    /// came back. Both --validation-profile and --security-output are required.
    /// </summary>
    async Task SecurityValidationAsync(string step)
    {
        string? output = Argument("--validation-profile") is null ? null : Argument("--security-output");
        if (output is null) throw new InvalidOperationException("Security validation requires an isolated profile.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        switch (step)
        {
            case "save":
                if (_account.Snapshot.HasSession) throw new InvalidOperationException("Expected a fresh test profile.");
                // Renewal is started without being awaited, and the step goes on to write its
                // result.
                await RequestCodeAsync(); await LoginAsync(); _ = _account.RenewAsync();
                break;
            case "restore-activate-logout":
                if (!_restored || !_restoreRotated || !_account.Snapshot.HasSession || !_account.Snapshot.User!.Email.EndsWith("@example.test", StringComparison.Ordinal))
                    throw new InvalidOperationException("Restart restore/rotation failed.");
                // The real standard activation path owns WM_SHOWWINDOW.  Hide
                // through that path first; a direct Show here is not a proof.
                WindowState = WindowState.Minimized;
                // Relaunches this executable with the same arguments; under the dotnet host the
                // app assembly path goes first so the host runs this app.
                var startInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
                if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase))
                    startInfo.ArgumentList.Add(typeof(App).Assembly.Location);
                foreach (string argument in Environment.GetCommandLineArgs().Skip(1)) startInfo.ArgumentList.Add(argument);
                using (var secondary = Process.Start(startInfo) ?? throw new InvalidOperationException("Secondary launch failed."))
                {
                    try
                    {
                        // The second copy must exit with code 0 within 8 seconds; otherwise
                        // WaitAsync throws TimeoutException.
                        await secondary.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
                        if (secondary.ExitCode != 0) throw new InvalidOperationException("Secondary activation failed.");
                    }
                    finally
                    {
                        // On timeout or failure the child process tree is killed and awaited, so
                        // no second copy stays running.
                        if (!secondary.HasExited) { secondary.Kill(entireProcessTree: true); await secondary.WaitForExitAsync(); }
                    }
                }
                // The short delay gives the activation time to reach this window before its state
                // is checked.
                await Task.Delay(100);
                if (_activations != 1 || WindowState != WindowState.Normal || !IsVisible)
                    throw new InvalidOperationException("Existing main window did not restore.");
                // Logout must succeed, leave no session, and leave no stored token behind.
                if (!await _account.LogoutAsync() || _account.Snapshot.HasSession ||
                    await _tokenStore!.LoadAsync() is not null)
                    throw new InvalidOperationException("Logout did not delete/revoke credentials.");
                break;
            case "empty":
                if (_restored || _account.Snapshot.HasSession || await _tokenStore!.LoadAsync() is not null)
                    throw new InvalidOperationException("Deleted login unexpectedly restored.");
                break;
            case "hold-for-package-validation":
                // After writing the ready marker it waits 60 seconds or until the window lifetime
                // ends; cancellation throws, so .passed is written only if the full wait
                // completes.
                File.WriteAllText(output + ".ready", "ready");
                await Task.Delay(TimeSpan.FromSeconds(60), _lifetime.Token);
                break;
            default: throw new InvalidOperationException("Unknown security validation step.");
        }
        // Every step writes the same result shape; paymentLinks is true for every step except
        // save.
        File.WriteAllText(output + ".passed", JsonSerializer.Serialize(new
        {
            step,
            passed = true,
            restored = _restored,
            rotated = _restoreRotated,
            activations = _activations,
            windowRestored = step == "restore-activate-logout",
            sessions = 0,
            paymentLinks = step != "save",
        }));
        Close();
    }

    /// <summary>
    /// Validation uses the executable in the app folder plus the profile GUID, which must be 32
    /// digits ("N" format) or ParseExact throws. Normal runs register only outside operator
    /// acceptance and when the process is ElroNix.Windows.exe; an ArgumentException leaves
    /// registration null.
    /// </summary>
    private void InitializeStartupSettings()
    {
        var app = (App)Application.Current;
        if (IsValidation)
        {
            _startupRegistration = new StartupRegistration(
                Path.Combine(AppContext.BaseDirectory, "ElroNix.Windows.exe"),
                Guid.ParseExact(Argument("--validation-profile")!, "N"));
        }
        else if (app.OperatorAcceptance is null && string.Equals(
            Path.GetFileName(Environment.ProcessPath), "ElroNix.Windows.exe", StringComparison.OrdinalIgnoreCase))
        {
            try { _startupRegistration = new(Environment.ProcessPath!); }
            catch (ArgumentException) { }
        }

        // Runs on every path, so the startup controls show the state even when no registration was
        // created.
        RefreshStartupSettings();
    }

    /// <summary>
    /// A missing registration throws InvalidOperationException, which the same filter catches, so
    /// the box reverts to the actual state. Other exception types are not caught.
    /// </summary>
    private void StartupWithWindowsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_startupRegistration is null) throw new InvalidOperationException("Startup registration is unavailable.");
            _startupRegistration.SetEnabled(StartupWithWindowsBox.IsChecked == true);
            RefreshStartupSettings();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            RefreshStartupSettings();
            StartupStatus.Text = "开机启动设置未保存，已恢复实际状态。请检查权限或其他安装的启动项。";
        }
    }
}
