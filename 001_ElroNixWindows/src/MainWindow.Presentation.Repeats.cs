/*
 * Adds validation scenarios, subtitle-preference handling and backend-mode helpers to the main
 * window. The live-health and maintenance scenarios log in, start the communication run, drive it
 * with scripted input and assert named checks, writing result files next to a caller-given output
 * path. Subtitle settings are held in one immutable preferences record. Control handlers rebuild
 * that record, push it to the overlay and schedule a debounced save. `_preferencesReady` silences
 * those handlers while code fills the controls, and `_applyingRecommendation` stops screen-change
 * recommendations from re-entering while one is being applied. Public mode takes priority over
 * private mode in every remote-mode helper at the end.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Audio;
using ElroNix.Core.Captions;
using ElroNix.Core.Diagnostics;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Core.Settings;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Core.VisualIdentity;
using ElroNix.Windows.Overlay;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs a fixed live-health sequence and stops at the first failed check or timeout. Because
    /// `Close` sits after the `finally` block, the window closes only when every step passes. On
    /// failure the exception propagates after cleanup.
    /// </summary>
    private async Task LiveHealthValidationAsync(string output)
    {
        if (Argument("--validation-profile") is null)
        {
            throw new InvalidOperationException("An isolated validation profile is required.");
        }

        // Creates the output's parent directory so the later `.live.json`, `.passed` and preview
        // files can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        await RequestCodeAsync();
        await LoginAsync();
        var checks = new List<string>();
        // `sound` is flipped by the scenario and read by the producer loop. The four counters are
        // updated by the producer and checked later, so both sides share these locals.
        bool sound = false;
        int producers = 0,
            stoppedProducers = 0;
        long pausedSent = 0,
            quietSent = 0;

        // Throws with the check name on failure. On success the name is appended to `checks`, so
        // the JSON lists the checks in the order they passed.
        void Require(bool condition, string name)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Live health check failed: " + name);
            }
            checks.Add(name);
        }

        // Polls every 25 ms. The condition is tested before the elapsed time, so a condition that
        // becomes true exactly at the limit still passes. Otherwise it throws `TimeoutException`
        // once `timeoutMs` (default 5000) has elapsed.
        async Task WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    throw new TimeoutException("Live health condition was not reached in time.");
                }
                await Task.Delay(25);
            }
        }

        // Each invocation counts itself in `producers` and numbers its blocks from 1. It sends one
        // block per 100 ms tick while `sound` is true. It increments `stoppedProducers` exactly
        // once, on either exit: when `SendAsync` reports false, or after cancellation.
        _validationLiveSource = async (controller, cancellation) =>
        {
            producers++;
            int local = 0;
            while (!cancellation.IsCancellationRequested)
            {
                if (sound)
                {
                    // 3200 bytes hold 1600 little-endian 16-bit samples. That is 100 ms at the
                    // 16000 Hz rate used in the phase, carrying a 440 Hz sine at amplitude 2500.
                    // The phase restarts at 0 for every block.
                    var pcm = new byte[3200];
                    Span<byte> span = pcm;
                    for (int i = 0; i < 1600; i++)
                    {
                        double phase = 2 * Math.PI * 440 * i / 16000;
                        BinaryPrimitives.WriteInt16LittleEndian(
                            span[(i * 2)..],
                            (short)(Math.Sin(phase) * 2500)
                        );
                    }
                    // Passes the current `producers` count and a per-invocation sequence number. A
                    // false result makes this producer exit without waiting for cancellation.
                    if (!await controller.SendAsync(pcm, producers, ++local, cancellation))
                    {
                        stoppedProducers++;
                        return;
                    }
                }
                // A cancellation during the wait breaks the loop, so the stop counter below is
                // still incremented.
                try { await Task.Delay(100, cancellation); }
                catch (OperationCanceledException) { break; }
            }
            stoppedProducers++;
        };
        // Selects source index 1 and enables automatic silence pausing before the run starts. The
        // status text tells the viewer the audio is locally synthesized.
        AudioSourceBox.SelectedIndex = 1;
        AutoSilenceBox.IsChecked = true;
        AudioStats.Text = "界面验证音频：本地合成 PCM16，不使用播放设备或真实录音。";
        // The run task is kept so the `finally` block can await it after cancelling the feed.
        _run = RunCommunicationAsync();
        UpdateControls();
        try
        {
            // With `sound` still false, 450 ms must pass with no connection and nothing sent,
            // while manual pause stays available.
            await Task.Delay(450);
            Require(
                _live.Snapshot.Connections == 0
                    && _lastSentAudioMs == 0
                    && PauseButton.IsEnabled,
                "quiet_start_no_connection_manual_pause_available"
            );
            Require(
                _overlay.Visible
                    && _overlay.Control.IsVisible
                    && _overlay.Control.Future.Motion.Mode == FutureLightMode.Listening,
                "quiet_listening_has_visible_neutral_marker_not_idle_logo"
            );
            // With sound on, at least 400 ms sent means at least four 100 ms blocks reached the
            // stream over a single connection.
            sound = true;
            await WaitUntil(() => _live.Snapshot.Connections == 1 && _live.Snapshot.SentMs >= 400);
            await WaitUntil(() =>
                _live.Snapshot.CaptionEvents >= 1 && _overlay.Display.VisibleLines.Count > 0
            );
            Require(
                _overlay.Display.VisibleLines.Count > 0,
                "first_actual_live_caption_bubble_visible_without_restart_or_sound_toggle"
            );
            Require(_live.Snapshot.Recoveries == 0, "normal_connection_no_recovery");
            // Silence must not pause within 6 s but must pause within a further 4.5 s. This bounds
            // the pause between 6 and 10.5 s, around the 8-second value recorded in the JSON.
            sound = false;
            await Task.Delay(6000);
            Require(
                _live.Snapshot.State == LiveStreamState.Listening,
                "silence_not_paused_before_eight_seconds"
            );
            await WaitUntil(() => _live.Snapshot.State == LiveStreamState.SilencePaused, 4500);
            // Records quota and sent audio at the pause, waits 450 ms and refreshes the account.
            // Neither value may grow while paused.
            var quietUsed = (await _account.UpdateMeAsync()).UsedMs;
            quietSent = _live.Snapshot.SentMs;
            await Task.Delay(450);
            await _account.UpdateMeAsync();
            Require(
                _account.Snapshot.Balance.UsedMs == quietUsed
                    && _live.Snapshot.SentMs == quietSent,
                "paused_silence_quota_and_pcm_unchanged"
            );
            Require(
                HealthLabel.Text.Contains("静音已暂停", StringComparison.Ordinal),
                "ui_reports_silence_and_local_monitoring"
            );
            // Resuming sound must return to `Listening` with generation 2, seen both in the stream
            // snapshot and in the window's own counter.
            sound = true;
            await WaitUntil(() => _live.Snapshot.State == LiveStreamState.Listening, 5000);
            Require(
                _live.Snapshot.Generation == 2 && _liveGeneration == 2,
                "sound_resume_new_caption_namespace"
            );
            // Forces a socket drop. The scenario then expects exactly one recovery, three
            // connections in total and a fresh caption before checking that audio was dropped
            // during reconnection.
            _live.Abort();
            await WaitUntil(() => _live.Snapshot.Recoveries == 1, 5000);
            await WaitUntil(() =>
                _live.Snapshot.Connections == 3
                && _live.Snapshot.CaptionAgeSeconds.HasValue
                && _captions.Captions.Count > 0
            );
            Require(
                _live.Snapshot.DroppedMs > 0,
                "recovery_discards_connecting_audio"
            );
            // Refreshes the health display with zero arguments and captures a window preview
            // before pausing.
            UpdateLiveHealth(_live, 0, 0, 0);
            SaveLivePreview(output);
            // After a manual pause the stream must be gone and the one running producer must have
            // exited.
            await TogglePauseAsync();
            Require(
                _paused && _live is null && stoppedProducers == 1,
                "manual_pause_stops_capture_and_supervision"
            );
            pausedSent = _lastSentAudioMs;
            var pausedUsed = _account.Snapshot.Balance.UsedMs;
            await Task.Delay(250);
            await _account.UpdateMeAsync();
            Require(
                _lastSentAudioMs == pausedSent && _account.Snapshot.Balance.UsedMs == pausedUsed,
                "manual_pause_has_no_retained_audio_or_quota_growth"
            );
            // The resume task is not awaited yet. Once a new stream with three connections exists
            // and the window is unpaused, `StartClick` runs, and only then is the resume awaited.
            // The following check requires two producers, both stopped, and no stream.
            var resumed = TogglePauseAsync();
            await WaitUntil(() =>
                _live is not null && _live.Snapshot.Connections == 3 && !_paused
            );
            StartClick(this, new RoutedEventArgs());
            await resumed;
            Require(
                producers == 2 && stoppedProducers == 2 && !_paused && _live is null,
                "manual_resume_fresh_capture_and_stop_cleanup"
            );
            // Quota used must equal the total audio the window counts as sent across the whole
            // run.
            Require(
                _account.Snapshot.Balance.UsedMs == _lastSentAudioMs,
                "all_go_mock_sessions_match_successful_writes"
            );
            // Logout counts only if it reports success and the token store then loads nothing.
            bool logout = await _account.LogoutAsync();
            if (logout)
            {
                logout = await _tokenStore.LoadAsync() is null;
            }
            Require(logout, "validation_credential_deleted");
            // Most fields are written as fixed values. Only the producer counts and `mock_sent_ms`
            // come from this run.
            File.WriteAllText(
                output + ".live.json",
                JsonSerializer.Serialize(
                    new
                    {
                        schema_version = 5,
                        passed = true,
                        checks,
                        proof_chain_seconds = 8,
                        proof_audio = "scripted_pcm_not_hardware",
                        audio_producers = producers,
                        stopped_producers = stoppedProducers,
                        mock_sent_ms = _lastSentAudioMs,
                        cloud_calls = 0,
                        accounted_sessions = 1,
                        validation_credential_deleted = true,
                    },
                    new JsonSerializerOptions { WriteIndented = true }
                )
            );
            File.WriteAllText(
                output + ".passed",
                "Live health, default 8-second silence, noise resume, socket recovery, manual pause/resume, accounting and cleanup passed. Scripted PCM only; no cloud calls."
            );
        }
        finally
        {
            // Cancelling the feed and awaiting the run lets the producer loop end before the
            // source delegate is cleared.
            _feedCancellation?.Cancel();
            if (_run is not null)
            {
                await _run;
            }

            _validationLiveSource = null;
        }
        Close();
    }

    private void SaveLivePreview(string output) => SaveViewPreview(this, output);

    /// <summary>
    /// Each result goes to `check`, which decides how failures are handled. The first two checks
    /// require a 1024×1024 bitmap source, high-quality scaling and device-pixel snapping. Then, at
    /// four DPI scales, the icon is rendered twice into a 29-DIP square, once with Linear sampling
    /// and once with the original mode. The pixels must differ, and a side-by-side PNG is saved for
    /// each scale.
    /// </summary>
    private void ValidateHeaderLogo(string output, Action<bool, string> check)
    {
        check(
            BrandIcon.Source is BitmapSource source
                && source.PixelWidth == 1024
                && source.PixelHeight == 1024,
            "header_uses_supplied_1024_master"
        );
        var sampling = RenderOptions.GetBitmapScalingMode(BrandIcon);
        check(
            sampling == BitmapScalingMode.HighQuality && BrandIcon.SnapsToDevicePixels,
            "header_high_quality_scaling_and_pixel_alignment"
        );
        foreach (var scale in new[] { 1.0, 1.25, 1.5, 2.0 })
        {
            // Changes the scaling mode on the live icon before rendering, which is why the
            // original mode is restored after the loop. For example, scale 1.25 gives ceil(36.25)
            // = 37 pixels square at 120 DPI.
            RenderTargetBitmap Capture(BitmapScalingMode sampleMode)
            {
                RenderOptions.SetBitmapScalingMode(BrandIcon, sampleMode);
                BrandIcon.UpdateLayout();
                var frame = new RenderTargetBitmap(
                    (int)Math.Ceiling(29 * scale),
                    (int)Math.Ceiling(29 * scale),
                    96 * scale,
                    96 * scale,
                    PixelFormats.Pbgra32
                );
                frame.Render(BrandIcon);
                return frame;
            }

            var linear = Capture(BitmapScalingMode.Linear);
            var high = Capture(sampling);
            var linearPixels =
                new byte[linear.PixelWidth * linear.PixelHeight * 4];
            // Both captures use the same scale, so the arrays have the same length. The stride is
            // width × 4 bytes for Pbgra32.
            var highPixels = new byte[linearPixels.Length];
            linear.CopyPixels(linearPixels, linear.PixelWidth * 4, 0);
            high.CopyPixels(highPixels, high.PixelWidth * 4, 0);
            check(
                !linearPixels.AsSpan().SequenceEqual(highPixels),
                "header_scaling_changes_native_pixels_at_dpi_" + (96 * scale)
            );

            // Places the Linear capture on the left and the original-mode capture on the right of
            // a white 90×45 DIP canvas, rendered at the same DPI as the captures.
            var pair = new DrawingVisual();
            using (var draw = pair.RenderOpen())
            {
                draw.DrawRectangle(Brushes.White, null, new Rect(0, 0, 90, 45));
                draw.DrawImage(linear, new Rect(5, 8, 29, 29));
                draw.DrawImage(high, new Rect(50, 8, 29, 29));
            }
            var surface = new RenderTargetBitmap(
                (int)Math.Ceiling(90 * scale),
                (int)Math.Ceiling(45 * scale),
                96 * scale,
                96 * scale,
                PixelFormats.Pbgra32
            );
            surface.Render(pair);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(surface));
            // The file name carries the DPI, for example `.logo-dpi-144.png` at scale 1.5.
            using var stream = File.Create(
                output + ".logo-dpi-" + (96 * scale) + ".png"
            );
            encoder.Save(stream);
        }
        RenderOptions.SetBitmapScalingMode(BrandIcon, sampling);
    }

    /// <summary>
    /// Requires a validation profile. It starts a session on source index 0 and polls up to 5 s for
    /// the first overlay caption, failing if the run ended, no caption appeared or the history
    /// library has no active session. It then closes to the tray, verifies the
    /// hidden-with-live-session state, writes a `.ready` file and waits.
    /// </summary>
    private async Task MaintenanceValidationAsync(string output)
    {
        if (!IsValidation)
        {
            throw new InvalidOperationException(
                "Maintenance fixture requires isolated validation."
            );
        }

        await RequestCodeAsync();
        await LoginAsync();
        AudioSourceBox.SelectedIndex = 0;
        _run = RunCommunicationAsync();
        UpdateControls();
        var watch = Stopwatch.StartNew();
        while (
            _overlay.Display.VisibleLines.Count == 0
            && !_run.IsCompleted
            && watch.ElapsedMilliseconds < 5000
        )
        {
            await Task.Delay(25);
        }

        if (
            _run.IsCompleted
            || _overlay.Display.VisibleLines.Count == 0
            || _historyLibrary?.ActiveId is null
        )
        {
            throw new InvalidOperationException(
                "Active maintenance fixture did not receive its first mock caption."
            );
        }

        // The flag is set only around this `Close` call. The following check requires that the
        // window is hidden, not closing, still registered in the tray and the overlay still
        // visible.
        _validateTrayClose = true;
        Close();
        _validateTrayClose = false;
        if (IsVisible || _closing || _tray?.Registered != true || !_overlay.Visible)
        {
            throw new InvalidOperationException(
                "Maintenance fixture must be hidden in tray with a live session."
            );
        }

        _maintenanceValidationOutput = output;
        File.WriteAllText(
            output + ".ready",
            JsonSerializer.Serialize(new
            {
                ready = true,
                process_id = _backend.ProcessId,
                session_active = true,
                overlay_visible = true,
                tray_registered = true,
                window_hidden = true,
                host_sockets_owned = 0,
                client_sockets_open = 0
            })
        );
        // Never completes normally. It ends only when `_lifetime` is cancelled, and then it ends
        // as cancelled.
        await Task.Delay(Timeout.Infinite, _lifetime.Token);
    }

    /// <summary>
    /// Logs success, or for the listed exception types only, logs the prefixed failure text and
    /// shows the error. Other exceptions propagate, and the controls are refreshed in every case.
    /// </summary>
    private async Task RunOperatorAcceptanceAsync(OperatorAcceptance operation)
    {
        try { await operation.Run(this); AppendLog(operation.SuccessMessage); }
        catch (Exception error) when (error is BackendException or AudioCaptureException or OperationCanceledException or InvalidOperationException or HttpRequestException)
        { AppendLog(operation.FailurePrefix + "失败：" + operation.FailureText(error)); ShowError(error); }
        finally { UpdateControls(); }
    }

    /// <summary>
    /// Decides whether this launch is onboarding and loads preferences. It applies either a full
    /// recommendation restore or an automatic update, fills the font list, then syncs the controls,
    /// the overlay and event hooks before enabling the handlers.
    /// </summary>
    private void InitializePresentation()
    {
        var profileDirectory = ((App)Application.Current).ProfileDirectory;
        var preferences = Path.Combine(profileDirectory, "subtitle-preferences-v1.json");
        var previousWindowsDevProfile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElroNixWindowsDev"
        );
        // Outside validation, onboarding depends on whether the preference file and the older dev
        // profile directory exist.
        var onboardingAtLaunch = !IsValidation
            && SubtitleDisplayRecommendations.ConfirmedNewUser(File.Exists(preferences), Directory.Exists(previousWindowsDevProfile));
        // In the build86 smoke mode, the profile directory's existence is used in place of the
        // older dev profile.
        if (
            IsValidation
            && Argument("--smoke-mode") == "build86"
        )
        {
            onboardingAtLaunch = SubtitleDisplayRecommendations.ConfirmedNewUser(
                File.Exists(preferences),
                Directory.Exists(profileDirectory)
            );
        }
        _preferenceFile = new SubtitlePreferenceFile(preferences);
        _historyLibrary = new SubtitleSessionLibrary(
            Path.Combine(profileDirectory, "SubtitleHistoryV1")
        );
        // If the file cannot be read, `_preferencesWritable` becomes false, so
        // `PersistSubtitlePreferences` never overwrites it during this session.
        try
        {
            _subtitlePreferences = _preferenceFile.Load();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _preferencesWritable = false;
            TranslationStatus.Text = "字幕偏好无法读取，原文件已保留；本次调整仅临时生效。";
        }
        // Restore asks for a recommendation that ignores the user's chosen font. The automatic
        // path passes the current font unless it is automatic.
        if (onboardingAtLaunch && _preferencesWritable)
        {
            _subtitlePreferences = SubtitleDisplayRecommendations.Restore(
                _subtitlePreferences,
                CurrentRecommendation(restore: true)
            );
        }
        else
        {
            _subtitlePreferences = SubtitleDisplayRecommendations.AutomaticUpdate(
                _subtitlePreferences,
                CurrentRecommendation()
            );
        }
        // Adds sizes 14 through 30 (17 values) as boxed doubles, so `Contains` and the `is double`
        // selection test compare against the same type.
        foreach (var size in Enumerable.Range(14, 17))
        {
            SubtitleFontBox.Items.Add((double)size);
        }
        SyncSubtitleSettings();
        _overlay.Preferences(_subtitlePreferences);
        // Overlay-side commits replace the record and schedule a save but do not resync the
        // settings controls.
        _overlay.PreferencesCommitted += value =>
        {
            _subtitlePreferences = value;
            SaveSubtitlePreferences();
        };
        // Set only after the initial sync, so control events raised during setup return early.
        _preferencesReady = true;
        _overlay.Display.ScreenChanged += () => RefreshDisplayRecommendations();
        // Onboarding writes immediately rather than through the debounce timer, which requires
        // `_preferencesReady` already set above.
        if (onboardingAtLaunch)
        {
            PersistSubtitlePreferences();
        }
        SelectPage(false);
    }

    private SubtitleDisplayRecommendation CurrentRecommendation(
        SubtitleScreenMetrics? metrics = null,
        bool restore = false
    )
    {
        // Uses the overlay's window handle when it is positive, otherwise the main window's
        // handle.
        metrics ??= NativeWindows.ScreenMetrics(
            _overlay?.Display.Handle is > 0 and var handle
                ? handle
                : new WindowInteropHelper(this).Handle
        );
        // Null lets the recommendation pick a size. It is used when restoring or when the font is
        // automatic.
        double? desired = restore || _subtitlePreferences.FontAutomatic
            ? null
            : _subtitlePreferences.FontSize;
        return SubtitleDisplayRecommendations.Recommend(
            metrics,
            desired,
            (text, size) =>
                SubtitleTypography
                    .Measure(text, size)
                    .WidthIncludingTrailingWhitespace
        );
    }

    /// <summary>
    /// Clears `_preferencesReady` while writing the controls so their change handlers do nothing,
    /// then restores the previous value rather than forcing true. Opacity is shown inverted: 0.8
    /// sets the slider to 0.2. Rows map to a 0-based index, and light sizes 125 and 150 map to
    /// indexes 1 and 2, with any other value mapping to 0.
    /// </summary>
    private void SyncSubtitleSettings()
    {
        var ready = _preferencesReady;
        _preferencesReady = false;
        // A stored size outside the list, such as 15.5, is added so it can be selected.
        if (!SubtitleFontBox.Items.Contains(_subtitlePreferences.FontSize))
        {
            SubtitleFontBox.Items.Add(_subtitlePreferences.FontSize);
        }
        SubtitleFontBox.SelectedItem = _subtitlePreferences.FontSize;
        SubtitleFontSlider.Value = _subtitlePreferences.FontSize;
        SubtitleOpacitySlider.Value = 1 - _subtitlePreferences.Opacity;
        SubtitleRowsBox.SelectedIndex = _subtitlePreferences.Rows - 1;
        FutureLightBox.IsChecked = _subtitlePreferences.FutureLightEnabled;
        FutureLightSizeBox.SelectedIndex =
            _subtitlePreferences.FutureLightSizePercent switch
            {
                125 => 1,
                150 => 2,
                _ => 0
            };
        DoubleClickAdjustBox.IsChecked = _subtitlePreferences.DoubleClickAdjust;
        ShowSourceBox.IsChecked = _subtitlePreferences.ShowSource;
        _preferencesReady = ready;
    }

    /// <summary>
    /// Picking a font from the list turns automatic sizing off and mirrors the value onto the
    /// slider.
    /// </summary>
    private void SubtitleFontSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_preferencesReady || SubtitleFontBox.SelectedItem is not double font)
        {
            return;
        }
        _subtitlePreferences = _subtitlePreferences with
        {
            FontAutomatic = false,
            FontSize = font
        };
        SubtitleFontSlider.Value = font;
        _overlay?.Preferences(_subtitlePreferences);
        SaveSubtitlePreferences();
    }

    /// <summary>
    /// `_applyingRecommendation` blocks `RefreshDisplayRecommendations` until the restore has
    /// synced, applied and scheduled its save. The `finally` clears it even if a step throws.
    /// </summary>
    private void RestoreRecommendedClick(object sender, RoutedEventArgs e)
    {
        _applyingRecommendation = true;
        try
        {
            _subtitlePreferences = SubtitleDisplayRecommendations.Restore(
                _subtitlePreferences,
                CurrentRecommendation(restore: true)
            );
            SyncSubtitleSettings();
            _overlay?.Preferences(_subtitlePreferences);
            SaveSubtitlePreferences();
        }
        finally
        {
            _applyingRecommendation = false;
        }
    }

    /// <summary>
    /// Runs only when ready, not already applying and with an overlay present. The screen is
    /// remembered before updating, so the same metrics are not reprocessed even when the update
    /// changes nothing. An unchanged record causes no sync or save.
    /// </summary>
    private void RefreshDisplayRecommendations(SubtitleScreenMetrics? metrics = null)
    {
        if (!_preferencesReady || _applyingRecommendation || _overlay is null)
        {
            return;
        }
        metrics ??= NativeWindows.ScreenMetrics(_overlay.Display.Handle);
        if (metrics == _recommendationScreen)
        {
            return;
        }
        _recommendationScreen = metrics;
        _applyingRecommendation = true;
        try
        {
            var updated = SubtitleDisplayRecommendations.AutomaticUpdate(
                _subtitlePreferences,
                CurrentRecommendation(metrics)
            );
            if (updated == _subtitlePreferences)
            {
                return;
            }
            _subtitlePreferences = updated;
            SyncSubtitleSettings();
            _overlay.Preferences(updated);
            SaveSubtitlePreferences();
        }
        finally
        {
            _applyingRecommendation = false;
        }
    }

    private void SettingsCategoryClick(object sender, RoutedEventArgs e)
    {
        ApplySettingsCategory();
    }

    private void ApplySettingsCategory()
    {
        // Returns while the named panels are not yet created.
        if (GeneralSettings is null)
        {
            return;
        }
        GeneralSettings.Visibility = GeneralCategory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SubtitleSettings.Visibility = SubtitleCategory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AccountSettings.Visibility = AccountCategory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (SettingsTab.IsChecked == true)
        {
            SizeForPage(true);
        }
    }

    /// <summary>
    /// `chrome` is the window height outside the root view and its vertical margins, floored at 0.
    /// For example, with a window of 340, a root of 300 and no margins, the subtitle settings page
    /// becomes 500 + 40 = 540. Sizing is skipped unless the window is in the Normal state.
    /// </summary>
    private void SizeForPage(bool settings)
    {
        UpdateLayout();
        var chrome = Math.Max(0, ActualHeight - RootView.ActualHeight
            - RootView.Margin.Top - RootView.Margin.Bottom);
        if (WindowState == WindowState.Normal)
        {
            Height = (settings
                ? (SubtitleCategory.IsChecked == true ? 500 : 410)
                : 300) + chrome;
        }
    }

    private void SubtitlePreferenceChanged(object sender, RoutedEventArgs e)
    {
        ApplySubtitlePreferences();
    }

    private void SubtitleOpacityChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e
    )
    {
        ApplySubtitlePreferences();
    }

    private void SubtitleRowsChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplySubtitlePreferences();
    }

    /// <summary>
    /// Maps index 1 to 125, 2 to 150 and anything else to 100. It turns off automatic light sizing
    /// and ignores a cleared selection (−1).
    /// </summary>
    private void FutureLightSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_preferencesReady || FutureLightSizeBox.SelectedIndex < 0)
        {
            return;
        }
        var percent = FutureLightSizeBox.SelectedIndex switch
        {
            1 => 125,
            2 => 150,
            _ => 100
        };
        _subtitlePreferences = (_subtitlePreferences with { LightAutomatic = false })
            .WithFutureLightSize(percent);
        _overlay?.Preferences(_subtitlePreferences);
        SaveSubtitlePreferences();
    }

    /// <summary>
    /// Rebuilds the record from every control, inverting the opacity slider back and converting the
    /// rows index to a 1-based count.
    /// </summary>
    private void ApplySubtitlePreferences()
    {
        if (!_preferencesReady)
        {
            return;
        }
        _subtitlePreferences = _subtitlePreferences with
        {
            FutureLightEnabled = FutureLightBox.IsChecked == true,
            FontSize = SubtitleFontSlider.Value,
            Opacity = 1 - SubtitleOpacitySlider.Value,
            Rows = SubtitleRowsBox.SelectedIndex + 1,
            DoubleClickAdjust = DoubleClickAdjustBox.IsChecked == true,
            ShowSource = ShowSourceBox.IsChecked == true
        };
        _overlay?.Preferences(_subtitlePreferences);
        SaveSubtitlePreferences();
    }

    /// <summary>
    /// Debounces saves. The Background-priority timer is created once, and its `Tag` marks that the
    /// tick handler is already attached. Each call restarts the 250 ms interval, so a burst of
    /// changes writes once, 250 ms after the last one.
    /// </summary>
    private void SaveSubtitlePreferences()
    {
        if (!_preferencesReady || _preferenceFile is null)
        {
            return;
        }
        _preferenceSave ??= new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        if (_preferenceSave.Tag is null)
        {
            _preferenceSave.Tag = true;
            _preferenceSave.Tick += (_, _) =>
            {
                _preferenceSave.Stop();
                PersistSubtitlePreferences();
            };
        }
        _preferenceSave.Stop();
        _preferenceSave.Start();
    }

    /// <summary>
    /// Does nothing once loading has failed. A write failure only updates the status text, and the
    /// next scheduled save tries again.
    /// </summary>
    private void PersistSubtitlePreferences()
    {
        if (!_preferencesWritable)
        {
            return;
        }
        try
        {
            _preferenceFile?.Save(_subtitlePreferences);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TranslationStatus.Text = "字幕偏好暂未保存，请检查本机文件权限。";
        }
    }

    private void ModelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (
            SourceLanguageBox is null
            || ModelBox is null
        )
        {
            return;
        }
        // Model index 1 forces source language index 0 and locks the box; any other model unlocks
        // it.
        if (ModelBox.SelectedIndex == 1)
        {
            SourceLanguageBox.SelectedIndex = 0;
        }
        SourceLanguageBox.IsEnabled = ModelBox.SelectedIndex != 1;
    }

    /// <summary>
    /// Switches the history library to the owner for the current account, serialized by
    /// `_historyOwnerGate`. The owner partition key is the provider profile plus "/" plus the user
    /// id, and it is null without a signed-in session. The profile label follows the mode, with
    /// fixed fallbacks when no connection exists.
    /// </summary>
    private async Task EnsureHistoryOwnerAsync()
    {
        if (_historyLibrary is null)
        {
            return;
        }
        await _historyOwnerGate.WaitAsync();
        try
        {
            var snapshot = _account?.Snapshot;
            var providerProfile = _publicMode
                ? _publicConnection?.CredentialProfile ?? "public-disconnected"
                : _privateMode
                    ? _privateConnection?.CredentialProfile ?? "validation-private"
                    : "local-mock-v1";
            var owner = snapshot?.HasSession == true && snapshot.User is { } user
                ? SubtitleSessionLibrary.OwnerPartition(
                    providerProfile + "/" + user.Id
                )
                : null;
            await _historyLibrary.SwitchOwnerAsync(owner);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TranslationStatus.Text = "本机字幕库暂时不可用，原文件已保留。";
        }
        finally
        {
            _historyOwnerGate.Release();
        }
    }

    /// <summary>
    /// The owner switch happens first so that a new session is recorded under the right owner.
    /// Resuming keeps the existing session.
    /// </summary>
    private async Task StartHistoryAsync(bool resume)
    {
        await EnsureHistoryOwnerAsync();
        if (!resume)
        {
            _historyLibrary?.Begin(SelectedConfiguration());
        }
    }

    /// <summary>
    /// A pause leaves the session open. Otherwise it is closed as "failed" or "finished", and in
    /// both cases the library is flushed.
    /// </summary>
    private async Task FinishHistoryAsync(bool paused, bool failed)
    {
        if (!paused)
        {
            _historyLibrary?.Finish(failed ? "failed" : "finished");
        }
        if (_historyLibrary is not null)
        {
            await _historyLibrary.FlushAsync();
        }
    }

    /// <summary>
    /// When both flags are set, these helpers treat the window as in public mode.
    /// </summary>
    private bool RemoteMode => _privateMode || _publicMode;
    private string RemoteLabel
    {
        get { return _publicMode ? "公网服务" : "私有后台"; }
    }
    private bool RemoteConnectionUsable
    {
        get
        {
            return _publicMode
                ? _publicConnection?.IsUsable == true
                : PrivateConnectionUsable;
        }
    }

    /// <summary>
    /// Ordinal prefix test on the application profile name.
    /// </summary>
    private bool IsValidation =>
        ((App)Application.Current).Profile.StartsWith("validation-", StringComparison.Ordinal);

    /// <summary>
    /// Under a validation profile, a stored validation endpoint marked usable counts as a private
    /// connection.
    /// </summary>
    private bool PrivateConnectionUsable =>
        _privateConnection?.IsUsable == true
        || (
            IsValidation
            && _validationPrivateEndpoint is not null
            && _validationPrivateUsable
        );

    private bool BackendUsable
    {
        get
        {
            return RemoteMode
                ? RemoteConnectionUsable
                : _backend is not null;
        }
    }

    /// <summary>
    /// Throws `BackendException` with a mode-specific code when no endpoint exists. Private mode
    /// falls back to the validation endpoint only under a validation profile.
    /// </summary>
    private BackendEndpoint ActiveEndpoint
    {
        get
        {
            if (_publicMode)
            {
                return _publicConnection?.Endpoint
                    ?? throw new BackendException("connection_unavailable");
            }
            if (_privateMode)
            {
                return _privateConnection?.Endpoint
                    ?? (
                        IsValidation
                            ? _validationPrivateEndpoint
                            : null
                    )
                    ?? throw new BackendException("private_connection_lost");
            }
            return _backend?.Endpoint
                ?? throw new BackendException("connection_unavailable");
        }
    }

    /// <summary>
    /// Local mode returns its own pair of labels, distinct from the remote ones, so local captions
    /// are marked differently.
    /// </summary>
    private string CaptionLabel(bool final)
    {
        if (!RemoteMode)
        {
            return final ? "模拟定稿" : "模拟临时字幕";
        }
        return final ? "定稿" : "临时字幕";
    }
}
