/*
 * Drives the main window through a scripted end-to-end acceptance run and records the outcome in
 * the operation's report. It checks the audio fixture, then either connects the private backend
 * (waiting for a login if needed) or signs in to the offline mock. It sets fixed controls and
 * plays the fixture through the default render device so the real capture path receives it. It
 * then starts, pauses, resumes and stops through the actual buttons, checking sessions, billing,
 * overlay signals and history along the way. Cleanup in the finally block releases playback, ends
 * the run, disconnects or logs out, writes the final status and closes the window.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Windows.Overlay;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ElroNix.Windows;

public partial class MainWindow
{
    private async Task RunOperatorAcceptanceAsync(OperatorAcceptance operation)
    {
        var report = operation.Report;
        // Kept outside the try so the finally block can stop and dispose playback however far the
        // run got.
        WasapiOut? firstPlayback = null;
        WaveFileReader? firstReader = null;
        try
        {
            try
            {
                operation.Write("running", "fixture_check");
                // The check needs a normal window, not validation mode: no validation live source,
                // and both icons loaded.
                OperatorRequire(!IsValidation && _validationLiveSource is null
                    && Icon is not null && BrandIcon.Source is not null,
                    "normal_main_controls_icon_and_actual_capture_path");
                // Hashes the whole fixture file and compares it with a fixed digest, so any change
                // to the sample fails the run here.
                var fixtureDigest = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_fixture)));
                OperatorRequire(fixtureDigest is "d82be9842ee37443ed8187885928d0783737d763a415bfab25cfe43203fcfabc",
                    "unchanged_public_english_sample");
                if (operation.Real)
                {
                    // Selecting index 1 switches to private mode through the box's own handler;
                    // the wait confirms that switch finished before connecting.
                    BackendModeBox.SelectedIndex = 1;
                    await OperatorWaitAsync(() => _privateMode && !_busy, "manual_private_mode_selected");
                    operation.Write("running", "private_connect");
                    await ConnectPrivateBackendAsync();
                    OperatorRequire(PrivateConnectionUsable && _privateConnection is not null, "owned_private_connection_health");
                    report.PrivateConnectionPassed = true;
                    report.SavedLoginRestored = _account?.Snapshot.HasSession == true;
                    // Without a restored session the run shows the login window and waits up to
                    // 300 seconds for a local login. ErrorCode stays "login_required" during that
                    // wait, so a timeout keeps that code.
                    if (_account?.Snapshot.HasSession != true)
                    {
                        report.ErrorCode = "login_required";
                        operation.Write("human_input_required", "private_login");
                        _loginWindow.Show();
                        _loginWindow.Activate();
                        await OperatorWaitAsync(() => _account?.Snapshot.HasSession == true,
                            "private_login_completed_locally", delaySeconds: 300);
                        report.ErrorCode = "";
                    }
                }
                else
                {
                    // The mock path requests a code and logs in directly, then confirms no private
                    // connection was made.
                    await RequestCodeAsync();
                    await LoginAsync();
                    OperatorRequire(!_privateMode && _privateConnection is null
                        && _account?.Snapshot.HasSession == true, "offline_mock_account_only");
                }
                // Balance at session start; the final account delta is measured from this value.
                var sessionStartBalance = _account!.Snapshot.Balance.RemainingMs;

                // Fixed selections make every run use the same language, model, audio source and
                // subtitle settings.
                SourceLanguageBox.SelectedIndex = 1;
                TargetLanguageBox.SelectedIndex = 0;
                ModelBox.SelectedIndex = 0;
                AudioSourceBox.SelectedIndex = 1;
                AutoSilenceBox.IsChecked = false;
                FutureLightBox.IsChecked = true;
                ApplySubtitlePreferences();
                SelectPage(false);
                UpdateControls();

                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // First throws if the default endpoint is missing from the device list, and the
                // catch block reports that as a generic check failure.
                DeviceBox.SelectedItem = ((IEnumerable<OutputDevice>)DeviceBox.ItemsSource)
                    .First(item => item.Endpoint.ID == device.ID);

                firstReader = new WaveFileReader(_fixture);
                // Output is scaled to 0.3 volume and capped at 19 seconds, so the 8-second and
                // 7-second capture windows fit within the sample.
                var volume = new VolumeSampleProvider(firstReader.ToSampleProvider()) { Volume = 0.3f };
                // Shared mode with event sync off and 100 ms latency, on the same endpoint
                // selected in DeviceBox.
                firstPlayback = new WasapiOut(device, AudioClientShareMode.Shared, false, 100);
                firstPlayback.Init(volume.Take(TimeSpan.FromSeconds(19)).ToWaveProvider());

                operation.Write("running", "first_main_start");
                OperatorRequire(StartButton.IsEnabled, "main_start_button_enabled");
                StartButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Requires one connection in the Ready state and a stable result before playback
                // starts. This means capture begins only after the session accepts audio.
                await OperatorWaitAsync(() =>
                {
                    var snapshot = _live?.Snapshot;
                    return snapshot is not null && snapshot.Connections == 1
                        && snapshot.State == LiveStreamState.Ready;
                }, "first_ready_actual_main_controller", delaySeconds: 12, requireStable: true);
                report.CaptureRuns++;
                firstPlayback.Play();
                operation.Write("running", "first_playback_capture");
                await Task.Delay(TimeSpan.FromSeconds(8), _lifetime.Token);
                OperatorRequire(_run is { IsCompleted: false } && PauseButton.IsEnabled, "actual_audio_run_and_pause_available");
                // The first overlay sample is taken 8 seconds into playback. Later samples are
                // OR-ed in, so a signal seen in either session counts.
                report.CaptionVisible = _overlay.Visible && _overlay.Display.VisibleLines.Any(line => !string.IsNullOrWhiteSpace(line.Text));
                report.FutureLightReceived = _overlay.Control.Future.Motion.Received > 0 && _overlay.Control.Future.HasFrame;
                report.BubbleReceived = _overlay.Display.Bubble.ReceiptAt > 0;

                operation.Write("running", "pause");
                PauseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Pause must clear the live session entirely; the stopped session is then read
                // from _lastLive.
                await OperatorWaitAsync(() => _paused && !_commandBusy && _live is null,
                    "pause_closes_real_capture_and_session", delaySeconds: 12);
                OperatorRequire(_lastLive is { State: LiveStreamState.Stopped, Connections: 1, Recoveries: 0 },
                    "first_session_stopped_without_recovery");
                report.CaptureRunsStopped++;
                report.ConfirmedUsedMs += _lastLive.ConfirmedUsedMs;
                report.AutomaticRecoveries += _lastLive.Recoveries;
                report.PauseClosedCaptureAndSocket = true;
                // Sent-audio and balance are snapshotted before a 2-second idle while the fixture
                // keeps playing. Both must be unchanged after refreshing the account.
                var idleSent = _lastSentAudioMs;
                var idleBalance = _account.Snapshot.Balance.RemainingMs;
                await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
                await _account.UpdateMeAsync(_lifetime.Token);
                OperatorRequire(_lastSentAudioMs == idleSent && _account.Snapshot.Balance.RemainingMs == idleBalance,
                    "playing_audio_during_pause_is_not_sent_or_billed");
                report.PauseQuotaStable = true;

                operation.Write("running", "resume");
                PauseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Resume must produce a fresh Ready session with one connection rather than
                // reviving the paused one.
                await OperatorWaitAsync(() => !_paused && _live?.Snapshot is { Connections: 1, State: LiveStreamState.Ready },
                    "resume_uses_fresh_main_live_run", delaySeconds: 12, requireStable: true);
                report.CaptureRuns++;
                await Task.Delay(TimeSpan.FromSeconds(7), _lifetime.Token);
                firstPlayback.Stop();
                report.CaptionVisible |= _overlay.Visible && _overlay.Display.VisibleLines.Any(line => !string.IsNullOrWhiteSpace(line.Text));
                report.FutureLightReceived |= _overlay.Control.Future.Motion.Received > 0 && _overlay.Control.Future.HasFrame;
                report.BubbleReceived |= _overlay.Display.Bubble.ReceiptAt > 0;

                operation.Write("running", "stop");
                // Clicking the start button while the run is still in progress issues the stop;
                // awaiting _run then waits for it to finish.
                if (_run is { IsCompleted: false }) StartButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (_run is not null) await _run;
                OperatorRequire(_lastLive is { State: LiveStreamState.Stopped, Connections: 1, Recoveries: 0 },
                    "second_session_stop_acknowledged_without_recovery");
                report.CaptureRunsStopped++;
                report.ConfirmedUsedMs += _lastLive.ConfirmedUsedMs;
                report.AutomaticRecoveries += _lastLive.Recoveries;
                report.SentAudioMs = _lastSentAudioMs;
                // For example, sessions confirming 8000 and 7000 ms give ConfirmedUsedMs 15000.
                // This must equal SentAudioMs, and a balance moving from 600000 to 585000 gives
                // the matching delta of 15000.
                report.AccountDeltaMs = sessionStartBalance - _account.Snapshot.Balance.RemainingMs;
                report.StopAcknowledged = report.ConfirmedUsedMs == report.SentAudioMs;
                // Two ready sessions are expected, one for the first start and one for the resume.
                report.ResumeFreshSession = report.ReadySessions == 2;
                OperatorRequire(report.ResumeFreshSession && report.SentAudioMs is > 0
                    and <= 20000 && report.StopAcknowledged
                    && report.AccountDeltaMs == report.SentAudioMs,
                    "two_sessions_stop_and_accounting_match_within_twenty_seconds");
                OperatorRequire(report.CaptionEvents > 0 && report.CaptionVisible
                    && report.FutureLightReceived && report.BubbleReceived,
                    "actual_caption_reaches_main_overlay_future_light_and_bubble");
                // Real runs also require Chinese caption events and no mock signature.
                if (operation.Real)
                    OperatorRequire(report.ChineseCaptionEvents > 0 && !report.MockDetected,
                        "private_chinese_captions_without_mock_signature");
                // Pause and resume must extend the same history entry, not create a second one.
                OperatorRequire(_historyLibrary.Sessions.Count == 1, "pause_resume_keeps_one_manual_history");
                using (var history = new OperatorWindowScope(
                    new SubtitleHistoryWindow(_historyLibrary, _privateMode) { Owner = this }))
                {
                    // The history window title must contain the fixed label for the backend in
                    // use. The scope object owns the window for this check.
                    OperatorRequire(history.Window.Title.Contains(
                        operation.Real ? "私有后台" : "本地模拟", StringComparison.Ordinal),
                        "history_title_uses_current_backend");
                }
                report.Passed = true;
            }
            catch (Exception exception)
            {
                // An error code set earlier, such as "login_required", is kept. Otherwise backend
                // and capture exceptions supply their own codes, and anything else gets
                // "operator_check_failed".
                if (string.IsNullOrEmpty(report.ErrorCode))
                    report.ErrorCode = OperatorAcceptance.FixedError(
                        exception is BackendException backend ? backend.Code :
                        exception is ElroNix.Audio.Windows.AudioCaptureException capture ? capture.Code : "operator_check_failed");
            }
        }
        finally
        {
            firstPlayback?.Stop();
            firstPlayback?.Dispose();
            firstReader?.Dispose();
            // Clears any pending pause and cancels the audio feed so the run can end before it is
            // awaited.
            _pauseRequested = false;
            _feedCancellation?.Cancel();
            if (_run is not null)
            {
                // A run that faults while finishing marks the report failed even if every check
                // passed.
                try { await _run; } catch { report.Passed = false; }
            }
            if (operation.Real)
            {
                try
                {
                    await DisconnectPrivateBackendAsync();
                    // Success here means the private connection was dropped without logging out,
                    // leaving the saved login in place.
                    report.DisconnectedWithoutLogout = _privateConnection is null;
                }
                catch
                {
                    report.Passed = false;
                }
            }
            else if (_account is not null)
            {
                // The mock account is logged out with no cancellation token, so the logout still
                // runs if the window's lifetime token was cancelled.
                await _account.LogoutAsync(CancellationToken.None);
            }
            operation.Write(report.Passed ? "passed" : "failed", "complete");
            // The final status is written before closing, on both passing and failing paths.
            Close();
        }
    }
}
