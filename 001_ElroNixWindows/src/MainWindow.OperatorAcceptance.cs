/*
 * Runs an end-to-end acceptance pass on the main window by clicking its real buttons and polling
 * its private fields, not by calling the session code directly. Setup is login on a mock backend,
 * or in real mode a private backend with a saved or interactive login. A fixed sample is then
 * played at reduced volume to the default output while capture runs, is paused and is resumed on a
 * fresh session, and is then stopped. The report gathers overlay, session and billing results
 * along the way. The finally block always tears down audio, the run and the backend, then records
 * pass or fail and closes the window.
 */
using System.Runtime.CompilerServices;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow
{
    private async Task RunOperatorAcceptanceAsync(OperatorAcceptance operation)
    {
        var report = operation.Report;
        // A passed check goes into the report; the first failed one throws with its name.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            report.Checks.Add(name);
        }
        // Polls every 30 ms until the condition holds or the timeout passes, then checks it once
        // more. With watchRun set, a finished run ends the wait early. The delays use the window's
        // lifetime token, so closing the window ends the wait by throwing, not by failing a check.
        async Task Until(Func<bool> condition, string name, int timeoutSeconds, bool watchRun)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(timeoutSeconds))
            {
                if (watchRun && _run is { IsCompleted: true }) break;
                await Task.Delay(30, _lifetime.Token);
            }
            Check(condition(), name);
        }
        WasapiOut? player = null;
        WaveFileReader? input = null;
        try
        {
            operation.Write("running", "fixture_check");
            // The run must start in normal mode with no validation live source, so that it
            // exercises the real capture path.
            Check(!IsValidation && _validationLiveSource == null && Icon != null && BrandIcon.Source != null, "normal_main_controls_icon_and_actual_capture_path");
            Check(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_fixture))) == "d82be9842ee37443ed8187885928d0783737d763a415bfab25cfe43203fcfabc", "unchanged_public_english_sample");
            if (operation.Real)
            {
                // Index 1 of the backend box selects private mode; the wait lets the selection
                // handler finish before connecting.
                BackendModeBox.SelectedIndex = 1;
                await Until(() => _privateMode && !_busy, "manual_private_mode_selected", 12, false);
                operation.Write("running", "private_connect");
                await ConnectPrivateBackendAsync();
                Check(PrivateConnectionUsable && _privateConnection != null, "owned_private_connection_health");
                report.PrivateConnectionPassed = true;
                // Records whether a saved session survived before the login window is offered.
                report.SavedLoginRestored = _account?.Snapshot.HasSession == true;
                if (_account?.Snapshot.HasSession != true)
                {
                    // The error code is set before the wait and cleared only after a login
                    // appears, so a timed-out login leaves "login_required" in the report, because
                    // the catch keeps an existing code.
                    report.ErrorCode = "login_required";
                    operation.Write("human_input_required", "private_login");
                    _loginWindow.Show();
                    _loginWindow.Activate();
                    await Until(() => _account?.Snapshot.HasSession == true, "private_login_completed_locally", 300, false);
                    report.ErrorCode = "";
                }
            }
            else
            {
                await RequestCodeAsync();
                await LoginAsync();
                Check(!_privateMode && _privateConnection == null && _account?.Snapshot.HasSession == true, "offline_mock_account_only");
            }
            // The balance is taken before any capture, so the final delta covers both runs.
            long quotaBefore = _account!.Snapshot.Balance.RemainingMs;
            SourceLanguageBox.SelectedIndex = 1;
            TargetLanguageBox.SelectedIndex = 0;
            ModelBox.SelectedIndex = 0;
            AudioSourceBox.SelectedIndex = 1;
            AutoSilenceBox.IsChecked = false;
            // Future light is enabled so that the later future-light checks have something to
            // receive.
            FutureLightBox.IsChecked = true;
            ApplySubtitlePreferences();
            SelectPage(false);
            UpdateControls();
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Capture picks the default render endpoint the sample plays to; First throws if it is
            // not listed, which ends the run with the generic error code.
            DeviceBox.SelectedItem = DeviceBox.ItemsSource.Cast<OutputDevice>().First(item => item.Id == device.ID);
            input = new WaveFileReader(_fixture);
            // The 19 s cap limits playback to 19,000 ms, below the 20,000 ms bound checked at the
            // end.
            var shaped = new NAudio.Wave.SampleProviders.VolumeSampleProvider(input.ToSampleProvider()) { Volume = 0.30f }.Take(TimeSpan.FromSeconds(19));
            player = new WasapiOut(device, AudioClientShareMode.Shared, false, 100);
            // The player is only initialised here, and Play waits until the session is running, so
            // no sample audio plays before capture is connected.
            player.Init(shaped.ToWaveProvider());

            operation.Write("running", "first_main_start");
            Check(StartButton.IsEnabled, "main_start_button_enabled");
            StartButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Exactly one connection in the Streaming state rules out a reconnect during start-up.
            await Until(() =>
            {
                var live = _live?.Snapshot;
                return live != null && live.Connections == 1 && live.State == LiveStreamState.Streaming;
            }, "first_ready_actual_main_controller", 12, true);
            report.CaptureRuns++;
            player.Play();
            operation.Write("running", "first_playback_capture");
            await Task.Delay(TimeSpan.FromSeconds(8), _lifetime.Token);
            Check(_run is { IsCompleted: false } && PauseButton.IsEnabled, "actual_audio_run_and_pause_available");
            // The overlay is sampled mid-run, and the resume step ORs in a second sample, so
            // either run can satisfy each flag.
            report.CaptionVisible = _overlay.Visible && _overlay.Display.VisibleLines.Any(line => !string.IsNullOrWhiteSpace(line.Text));
            report.FutureLightReceived = _overlay.Control.Future.Motion.Received > 0 && _overlay.Control.Future.HasFrame;
            report.BubbleReceived = _overlay.Display.Bubble.ReceiptAt > 0;

            operation.Write("running", "pause");
            PauseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Pause must clear _live, which closes both the capture and the session rather than
            // only muting them.
            await Until(() => _paused && !_commandBusy && _live == null, "pause_closes_real_capture_and_session", 12, false);
            Check(_lastLive is { State: LiveStreamState.Stopped, Connections: 1, Recoveries: 0 }, "first_session_stopped_without_recovery");
            report.CaptureRunsStopped++;
            report.ConfirmedUsedMs += _lastLive.ConfirmedUsedMs;
            report.AutomaticRecoveries += _lastLive.Recoveries;
            report.PauseClosedCaptureAndSocket = true;
            // Playback continues through the pause, so sent audio and balance are frozen here and
            // compared after 2 s and a fresh account refresh; any growth means paused audio was
            // sent or billed.
            long pausedAudioMs = _lastSentAudioMs;
            long pausedQuota = _account!.Snapshot.Balance.RemainingMs;
            await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
            await _account.UpdateMeAsync(_lifetime.Token);
            Check(_lastSentAudioMs == pausedAudioMs && _account.Snapshot.Balance.RemainingMs == pausedQuota, "playing_audio_during_pause_is_not_sent_or_billed");
            report.PauseQuotaStable = true;

            operation.Write("running", "resume");
            PauseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Resume must produce a new live snapshot with one connection, which shows a fresh
            // session rather than the paused one continuing.
            await Until(() => !_paused && _live?.Snapshot is { Connections: 1, State: LiveStreamState.Streaming }, "resume_uses_fresh_main_live_run", 12, true);
            report.CaptureRuns++;
            await Task.Delay(TimeSpan.FromSeconds(7), _lifetime.Token);
            // The player is stopped before the stop step so that no more audio reaches capture.
            player.Stop();
            report.CaptionVisible |= _overlay.Visible && _overlay.Display.VisibleLines.Any(line => !string.IsNullOrWhiteSpace(line.Text));
            report.FutureLightReceived |= _overlay.Control.Future.Motion.Received > 0 && _overlay.Control.Future.HasFrame;
            report.BubbleReceived |= _overlay.Display.Bubble.ReceiptAt > 0;

            operation.Write("running", "stop");
            // The start button acts as stop here and is clicked only while the run is still
            // active.
            if (_run is { IsCompleted: false }) StartButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (_run != null) await _run;
            Check(_lastLive is { State: LiveStreamState.Stopped, Connections: 1, Recoveries: 0 }, "second_session_stop_acknowledged_without_recovery");
            report.CaptureRunsStopped++;
            report.ConfirmedUsedMs += _lastLive.ConfirmedUsedMs;
            report.AutomaticRecoveries += _lastLive.Recoveries;
            report.SentAudioMs = _lastSentAudioMs;
            report.AccountDeltaMs = quotaBefore - _account.Snapshot.Balance.RemainingMs;
            // For example, with 8 s and 7 s of capture, sent, confirmed and billed must each come
            // to the same total of about 15,000 ms.
            report.StopAcknowledged = report.ConfirmedUsedMs == report.SentAudioMs;
            report.ResumeFreshSession = report.ReadySessions == 2;
            Check(report.ResumeFreshSession && report.SentAudioMs is > 0 and <= 20_000 && report.StopAcknowledged && report.AccountDeltaMs == report.SentAudioMs, "two_sessions_stop_and_accounting_match_within_twenty_seconds");
            Check(report.CaptionEvents > 0 && report.CaptionVisible && report.FutureLightReceived && report.BubbleReceived, "actual_caption_reaches_main_overlay_future_light_and_bubble");
            if (operation.Real) Check(report.ChineseCaptionEvents > 0 && !report.MockDetected, "private_chinese_captions_without_mock_signature");
            // Pause and resume must still add up to a single history session.
            Check(_historyLibrary.Sessions.Count == 1, "pause_resume_keeps_one_manual_history");
            using var history = new OperatorWindowScope(new SubtitleHistoryWindow(_historyLibrary, _privateMode) { Owner = this });
            // The history window title must contain the label of the backend that was used.
            Check(history.Window.Title.Contains(operation.Real ? "私有后台" : "本地模拟", StringComparison.Ordinal), "history_title_uses_current_backend");
            report.Passed = true;
        }
        catch (Exception exception)
        {
            // An existing error code, such as "login_required", is kept; otherwise a backend or
            // audio code is used, with a generic code as the fallback.
            if (string.IsNullOrEmpty(report.ErrorCode)) report.ErrorCode = OperatorAcceptance.FixedError(exception is BackendException backend
                ? backend.Code
                : exception is AudioCaptureException audio ? audio.Code : "operator_check_failed");
        }
        finally
        {
            // The player is stopped and disposed before its source reader, because it reads from
            // that reader.
            player?.Stop();
            player?.Dispose();
            input?.Dispose();
            _pauseRequested = false;
            _feedCancellation?.Cancel();
            // A run that faults during teardown marks the report failed, even after every check
            // has passed.
            if (_run != null) try { await _run; } catch { report.Passed = false; }
            if (operation.Real) try
            {
                await DisconnectPrivateBackendAsync();
                // In real mode the backend is disconnected without logging out, so the saved login
                // survives; mock runs log out instead.
                report.DisconnectedWithoutLogout = _privateConnection == null;
            }
            catch { report.Passed = false; }
            else if (_account != null) _ = await _account.LogoutAsync(default);
            operation.Write(report.Passed ? "passed" : "failed", "complete");
            Close();
        }
    }
}
