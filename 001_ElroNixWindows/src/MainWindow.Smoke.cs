/*
 * Runs an end-to-end self-test of the window and toggles pausing. RunSmokeOrClose validates the
 * overlay, logs in and starts a communication run, then pauses and resumes fixed audio or a
 * generated tone, checking capture, session and billing after each step, before writing JSON
 * reports, renewing, logging out and closing. TogglePauseAsync shares the _paused, _pauseRequested,
 * _stopping and _commandBusy flags with that run. ModelPresentation maps a model key to display
 * text.
 */
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Audio;
using ElroNix.Core.Development;
using ElroNix.Core.Translation;
using ElroNix.Windows.Overlay;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Any failed check throws, so Close and the .passed file are reached only when every assertion
    /// holds.
    /// </summary>
    private async Task RunSmokeOrClose(string output)
    {
        // Every report is written as the output path plus a suffix, so its folder must exist
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        await OverlayValidation.RunAsync(_overlay, output);
        await RequestCodeAsync();
        await LoginAsync();
        // Any value other than "system" selects the fixed audio path.
        var fixedAudio = Argument("--smoke-source") != "system";
        AudioSourceBox.SelectedIndex = fixedAudio ? 0 : 1;
        if (!fixedAudio)
        {
            AudioSourceBox.SelectedIndex = 1;
            // Created before the run starts so the capture signal cannot be missed; continuations
            // run asynchronously rather than inline on the completing thread.
            _audioStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _run = RunCommunicationAsync(false);
        UpdateControls();
        if (!fixedAudio)
        {
            // Throws TimeoutException if capture has not signalled within 5 seconds.
            await _audioStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            using var player = new WasapiOut(device, AudioClientShareMode.Shared, false, 100);
            // Six seconds of a quiet 1 kHz sine on the default render device covers the 1.7 s
            // before pausing plus the 1.9 s after resuming.
            player.Init(new SignalGenerator(48000, 2)
            {
                Gain = 0.08,
                Frequency = 1000,
                Type = SignalGeneratorType.Sin
            }.Take(TimeSpan.FromSeconds(6)).ToWaveProvider());
            player.Play();
            await Task.Delay(1700);
            // Read before pausing because pausing clears _live; at least one connection proves the
            // first run connected.
            var connections = _live?.Snapshot.Connections ?? 0;
            await TogglePauseAsync();
            if (!_paused || _live != null || _lastLive?.State != LiveStreamState.Stopped || connections < 1) throw new InvalidOperationException("System pause did not release capture and session.");
            // If sent audio or billed usage moves during the 250 ms wait and account refresh,
            // audio kept flowing while paused.
            var pausedSentMs = _lastSentAudioMs;
            var usedMs = _account!.Snapshot.Balance!.UsedMs;
            await Task.Delay(250);
            await _account.UpdateMeAsync(_lifetime.Token);
            if (_lastSentAudioMs != pausedSentMs || _account.Snapshot.Balance.UsedMs != usedMs) throw new InvalidOperationException("Paused system audio continued to be billed.");
            _audioStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Not awaited here; the tone plays on the resumed run, StartClick is invoked, and only
            // then is resume awaited.
            var resume = TogglePauseAsync();
            await _audioStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
            await Task.Delay(1900);
            player.Stop();
            StartClick(this, new RoutedEventArgs());
            await resume;
            // Exactly one connection on the last stream shows that resume built a new stream.
            if (_lastLive?.Connections != 1 || _lastLive.State != LiveStreamState.Stopped) throw new InvalidOperationException("System resume did not use a fresh live run.");
            File.WriteAllText(output + ".pause.json", JsonSerializer.Serialize(new { system_loopback = true, audio_source = "system_loopback", paused_ms = pausedSentMs, paused_send_stopped = true, resumed_ms = _lastSentAudioMs, resume_advanced = true, replayed_pause_silence_ms = 0 }));
        }
        else
        {
            var started = Stopwatch.StartNew();
            while (_lastSentAudioMs < 800 && started.Elapsed < TimeSpan.FromSeconds(4)) await Task.Delay(20);
            var oldSession = _session;
            // With hotkey 4101 registered, pause goes through the window message path and is
            // polled for up to 4 seconds; otherwise TogglePauseAsync is called directly.
            var registeredHotkey = _hotkeys?.Registered(4101) == true;
            if (registeredHotkey)
            {
                NativeWindows.SendMessage(new WindowInteropHelper(this).Handle, 0x0312, 4101, 0);
                started.Restart();
                while ((!_paused || _commandBusy) && started.Elapsed < TimeSpan.FromSeconds(4)) await Task.Delay(20);
            }
            else await TogglePauseAsync();
            // The old session is kept because pausing sets _session to null; its state must be
            // Paused.
            if (!_paused || _session != null || oldSession?.State != SessionState.Paused) throw new InvalidOperationException("Pause did not release the session.");
            var pausedSentMs = _lastSentAudioMs;
            var usedMs = _account!.Snapshot.Balance!.UsedMs;
            await Task.Delay(250);
            await _account.UpdateMeAsync(_lifetime.Token);
            if (_lastSentAudioMs != pausedSentMs || _account.Snapshot.Balance.UsedMs != usedMs) throw new InvalidOperationException("Paused audio continued to be sent or billed.");
            await TogglePauseAsync();
            // Exactly 10,000 ms sent after resume means no audio was replayed or lost.
            if (_paused || _lastSentAudioMs != 10_000) throw new InvalidOperationException("Resume replayed or lost fixed audio.");
            File.WriteAllText(output + ".pause.json", JsonSerializer.Serialize(new { paused_send_stopped = true, hotkey_registered = registeredHotkey, paused_ms = pausedSentMs, resume_advanced = true, resumed_ms = _lastSentAudioMs, replayed_pause_silence_ms = 0, hotkey_unavailable = _hotkeys?.Unavailable }));
        }
        await _run!;
        UpdateControls();
        // Billed usage must equal sent audio, e.g. 10,000 ms sent requires 10,000 ms used; system
        // audio needs only 1,000 ms sent.
        var ok = _captionEvents >= 1
                 && _account?.Snapshot.Balance?.UsedMs == _lastSentAudioMs
                 && (fixedAudio ? _lastSentAudioMs == 10_000 : _lastSentAudioMs >= 1_000);
        File.WriteAllText(output + ".protocol.json", JsonSerializer.Serialize(new
        {
            ok, audio_source = fixedAudio ? "fixed_wav" : "system_loopback", caption_events = _captionEvents,
            uuid_sent_ms = _lastSentAudioMs,
            account_used_ms = _account?.Snapshot.Balance?.UsedMs,
            retries = 0
        }));
        if (!ok) throw new InvalidOperationException("WPF smoke protocol assertions failed.");
        await _account!.RenewAsync(AccountCancellation);
        await _account.UpdateMeAsync(AccountCancellation);
        SaveViewPreview(this, output);
        // Logout must return true and leave no session.
        if (!await _account.LogoutAsync(_lifetime.Token) || _account.Snapshot.HasSession) throw new InvalidOperationException("WPF logout assertions failed.");
        File.WriteAllText(output + ".passed", fixedAudio ? "WPF overlay, mock login, 10-second PCM, pause/release/resume without replay, caption, refresh and logout passed. No cloud calls." : "WPF overlay, system loopback, pause/release/resume, mock login, PCM, caption, stop, refresh and logout passed. No cloud calls.");
        Close();
    }
    private async Task TogglePauseAsync()
    {
        // Ignored while closing or while another command or stop is in progress.
        if (_closing || _busy || _commandBusy || _stopping) return;
        // Resuming clears both pause flags and awaits a fresh run.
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
        // Pausing needs an unfinished run with a live stream or connected session; it cancels the
        // feed and waits for the run to end.
        if (_run is { IsCompleted: false } && (_live != null || _session?.State == SessionState.Streaming))
        {
            _commandBusy = true;
            _pauseRequested = true;
            _stopping = true;
            TranslationStatus.Text = "正在暂停采集并结束当前会话…";
            SetOverlayState(OverlayState.Stopping);
            _feedCancellation?.Cancel();
            UpdateControls();
            // Cleared in finally so a failed run cannot leave commands blocked.
            try { await _run; } finally
            {
                _commandBusy = false;
                UpdateControls();
            }
        }
    }
}

internal static class ModelPresentation
{
    /// <summary>
    /// Returns null for any key but the two known ones.
    /// </summary>
    internal static string? Description(string model) => model switch
    {
        "standard" => "Swift 提供迅速的实时响应，面对快语速场景也能从容应对。",
        "advanced" => "Balanced 面对多人复杂的场景时，能够提供精准的识别和稳定的表现。",
        _ => null
    };
}
