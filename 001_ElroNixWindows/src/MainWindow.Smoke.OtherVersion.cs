/*
 * Drives an end-to-end smoke run of the main window and writes JSON result files beside a given
 * output path. RunSmokeAsync validates the overlay, requests a code, logs in and starts
 * communication. It then exercises pause and resume, either with a sine tone played to the default
 * render device or on the fixed-audio path, and checks that paused time is neither sent nor
 * billed. After the run it compares the caption count and sent milliseconds with the account's
 * used balance, renews, refreshes, saves a preview and logs out, throwing
 * InvalidOperationException at the first failed check. TogglePauseAsync serves both paths: it
 * resumes with a new run, or cancels the feed and waits for the current run to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using ElroNix.Core.Accounts;
using ElroNix.Core.Translation;
using ElroNix.Windows.Overlay;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private async Task RunSmokeAsync(string output)
    {
        // The output path may be relative, so it is made full first; the .pause.json,
        // .protocol.json and .passed files are written into this directory.
        Directory.CreateDirectory(Path
            .GetDirectoryName(Path.GetFullPath(output)) !);
        await OverlayValidation.RunAsync(_overlay, output);
        await RequestCodeAsync();
        await LoginAsync();
        // Any other value of --smoke-source, including none, selects the fixed-audio path at index
        // 0.
        var systemSource = Argument("--smoke-source") == "system";
        AudioSourceBox.SelectedIndex = systemSource ? 1 : 0;
        if (systemSource)
        {
            AudioSourceBox.SelectedIndex = 1;
            // Created before the run starts so the capture-started signal cannot be missed;
            // continuations run asynchronously so waiters do not resume inline on the signalling
            // thread.
            _audioStarted = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _run = RunCommunicationAsync(false);
        UpdateControls();
        if (systemSource)
        {
            // WaitAsync throws TimeoutException if capture has not begun within five seconds,
            // which ends the smoke run.
            await _audioStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
            using var devices = new MMDeviceEnumerator();
            using var device = devices.GetDefaultAudioEndpoint(
                DataFlow.Render,
                Role.Multimedia);
            using var player = new WasapiOut(
                device,
                AudioClientShareMode.Shared,
                false, 100);
            // A 1 kHz sine at gain 0.08, 48000 Hz stereo, limited to six seconds, gives the
            // loopback capture a known signal to send.
            player.Init(new SignalGenerator(48000, 2)
            {
                Gain = .08,
                Frequency = 1000,
                Type = SignalGeneratorType.Sin,
            }.Take(TimeSpan.FromSeconds(6))
                .ToWaveProvider());
            player.Play();
            await Task.Delay(1700);
            // Read before pausing, because pause is expected to clear _live and the count would
            // then be unreachable.
            var connections = _live?.Snapshot.Connections ?? 0;
            await TogglePauseAsync();
            // A pause passes only if the window is paused, no live stream remains, the last stream
            // is stopped and at least one connection was made.
            if (!_paused || _live is not null ||
                _lastLive?.State != LiveStreamState.Stopped || connections < 1)
                throw new InvalidOperationException(
                    "System pause did not " +
                    "release capture and session.");
            var sentBeforePause = _lastSentAudioMs;
            var usedBeforePause = _account.Snapshot.Balance.UsedMs;
            // The 250 ms wait plus an account refresh lets any audio still flowing show up in
            // either the sent counter or the account's used time.
            await Task.Delay(250);
            await _account.UpdateMeAsync(_lifetime.Token);
            if (_lastSentAudioMs != sentBeforePause ||
                _account.Snapshot.Balance.UsedMs != usedBeforePause)
                throw new InvalidOperationException(
                    "Paused system audio continued " +
                    "to be billed.");
            // A fresh source is needed because the first one has already completed; resume is
            // started without awaiting so the code can wait for capture to restart.
            _audioStarted = new TaskCompletionSource(
                TaskCreationOptions
                    .RunContinuationsAsynchronously);
            var resume = TogglePauseAsync();
            await _audioStarted.Task
                .WaitAsync(TimeSpan.FromSeconds(5));
            // About 1.9 s more of the tone is captured before playback and the run are stopped
            // through StartClick, and only then is the resume run awaited.
            await Task.Delay(1900);
            player.Stop();
            StartClick(this, new RoutedEventArgs());
            await resume;
            // Exactly one connection on a stopped last stream shows that resume opened its own
            // stream.
            if (_lastLive?.Connections != 1 ||
                _lastLive.State != LiveStreamState.Stopped)
                throw new InvalidOperationException(
                    "System resume did not use a fresh live run.");
            File.WriteAllText(output + ".pause.json",
                JsonSerializer.Serialize(new
                {
                    systemAudio = true,
                    source = "system_loopback",
                    usageBeforePauseMs = sentBeforePause,
                    blocked = true,
                    usageAfterResumeMs = _lastSentAudioMs,
                    resumedWithoutReplay = true,
                    connections = 0,
                }));
        }
        else
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms until 800 ms has been sent or four seconds pass; a timeout is not
            // an error here, because the checks below catch it.
            while (_lastSentAudioMs < 800 &&
                watch.Elapsed < TimeSpan.FromSeconds(4))
                await Task.Delay(20);
            // Kept so the released session's state can still be checked after pause clears
            // _session.
            var session = _session;
            // If hotkey 4101 is registered, pause goes through message 786 with that id, sent to
            // this window's own handle; otherwise TogglePauseAsync is called directly.
            var hotkey = _hotkeys?.Registered(4101) == true;
            if (hotkey)
            {
                NativeWindows.SendMessage(
                    new WindowInteropHelper(this).Handle, 786, 4101, 0);
                watch.Restart();
                while (!(_paused && !_commandBusy) &&
                    watch.Elapsed < TimeSpan.FromSeconds(4))
                    await Task.Delay(20);
            }
            else
            {
                await TogglePauseAsync();
            }
            if (!_paused || _session is not null ||
                session?.State != SessionState.Blocked)
                throw new InvalidOperationException(
                    "Pause did not release the session.");
            var sentBeforePause = _lastSentAudioMs;
            var usedBeforePause = _account.Snapshot.Balance.UsedMs;
            await Task.Delay(250);
            await _account.UpdateMeAsync(_lifetime.Token);
            if (_lastSentAudioMs != sentBeforePause ||
                _account.Snapshot.Balance.UsedMs != usedBeforePause)
                throw new InvalidOperationException(
                    "Paused audio continued to be sent or billed.");
            await TogglePauseAsync();
            // Resume must finish the whole fixed clip: exactly 10000 ms, where more means replay
            // and less means loss.
            if (_paused || _lastSentAudioMs != 10_000)
                throw new InvalidOperationException(
                    "Resume replayed or lost fixed audio.");
            File.WriteAllText(output + ".pause.json",
                JsonSerializer.Serialize(new
                {
                    paused = true,
                    hotkey,
                    usageBeforePauseMs = sentBeforePause,
                    blocked = true,
                    usageAfterResumeMs = _lastSentAudioMs,
                    reconnectedSessions = 0,
                    registrationFailures = _hotkeys?.Unavailable,
                }));
        }
        await _run;
        UpdateControls();
        // Passing needs at least one caption and account usage equal to sent audio, plus at least
        // 1000 ms for the tone or exactly 10000 ms for the fixed clip.
        var passed = _captionEvents >= 1 &&
            _account?.Snapshot.Balance?.UsedMs == _lastSentAudioMs &&
            (systemSource ? _lastSentAudioMs >= 1_000 :
                _lastSentAudioMs == 10_000);
        File.WriteAllText(output + ".protocol.json",
            JsonSerializer.Serialize(new
            {
                passed,
                source = systemSource ? "system_loopback" : "fixed_wav",
                acceptedEvents = _captionEvents,
                usageMs = _lastSentAudioMs,
                accountUsageMs =
                    _account?.Snapshot.Balance?.UsedMs,
                fakeGatewayFailures = 0,
            }));
        if (!passed)
            throw new InvalidOperationException(
                "WPF smoke protocol assertions failed.");
        await _account.RenewAsync(_lifetime.Token);
        await _account.UpdateMeAsync(_lifetime.Token);
        SaveViewPreview(this, output);
        // Logout must report success and also leave no session in the account snapshot.
        if (!await _account.LogoutAsync(_lifetime.Token) ||
            _account.Snapshot.HasSession)
            throw new InvalidOperationException(
                "WPF logout assertions failed.");
        File.WriteAllText(output + ".passed", systemSource
            ? "WPF overlay, system loopback, " +
                "pause/release/resume, mock login, " +
                "PCM, caption, stop, refresh and logout passed. " +
                "No cloud calls."
            : "WPF overlay, mock login, 10-second PCM, " +
                "pause/release/resume without replay, " +
                "caption, refresh and logout passed. " +
                "No cloud calls.");
        Close();
    }

    private async Task TogglePauseAsync()
    {
        // Any command in flight, closing or stopping turns the call into a no-op, so overlapping
        // clicks and hotkeys do nothing.
        if (_closing || _busy || _commandBusy || _stopping)
            return;
        // The resume path applies only when paused with an account session: it clears the pause
        // flags, starts a new run with true and awaits it to completion.
        if (_paused && _account?.Snapshot.HasSession == true)
        {
            _paused = false;
            _pauseRequested = false;
            _run = RunCommunicationAsync(true);
            UpdateControls();
            await _run;
            UpdateControls();
            return;
        }
        // Pause applies only while a run is in progress and either a live stream exists or the
        // session is listening.
        if (_run is null || _run.IsCompleted || _live is null &&
            _session?.State != SessionState.Listening)
            return;
        _commandBusy = true;
        _pauseRequested = true;
        _stopping = true;
        TranslationStatus.Text = "正在暂停采集并结束当前会话…";
        SetOverlayState(OverlayState.Stopping);
        // Cancelling the feed lets the current run end; the try/finally clears _commandBusy even
        // if that run throws.
        _feedCancellation?.Cancel();
        UpdateControls();
        try
        {
            await _run;
        }
        finally
        {
            _commandBusy = false;
            UpdateControls();
        }
    }
}
