/*
 * Runs one live captioning session on the UI thread: it resets or keeps the running totals, starts
 * a translation controller and an audio feed that share one cancellable token, and waits until
 * either side ends. It then cancels the other side and collects both outcomes. After that it
 * records the final totals and pause state, refreshes the account unless the window is closing,
 * updates the status and overlay, and saves history. Any deferred exception is thrown only at the
 * very end.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using ElroNix.Core.Protocol;
using ElroNix.Core.Accounts;
using ElroNix.Core.Translation;
using ElroNix.Windows.Overlay;
using WpfApplication = System.Windows.Application;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace ElroNix.Windows;

public partial class MainWindow
{
    private async Task RunSystemCommunicationAsync(bool resume = false)
    {
        // Linking to the window lifetime means closing the window also stops this run.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _feedCancellation = cancellation;
        _pauseRequested = _stopping = false;
        // A resume keeps the captions and totals from earlier runs, while a fresh start zeroes
        // them.
        if (!resume)
        {
            _captions.Clear();
            _captionEvents = 0;
            _lastSentAudioMs = _sentBeforeRun = _forwardedBeforeRun = 0;
            _fixedCursor = null;
            _overlay?.Captions([]); SentLabel.Text = RelayLabel.Text = "0.0 秒"; CaptionCountLabel.Text = "0";
        }
        // The totals from earlier runs are fixed here, so the health display adds only this run's
        // figures on top of them.
        var baseSent = _sentBeforeRun; var baseRelay = _forwardedBeforeRun; var baseCaptions = _captionEvents;
        var sourceDeviceId = (DeviceBox.SelectedItem as Audio.Windows.OutputDevice)?.Id;
        // When an operator acceptance is present, automatic recovery is off (0 instead of 3). In
        // local mode the transport always counts as usable.
        var live = new LiveTranslationController(ActiveEndpoint, ActiveAccessTokenAsync, item => Dispatcher.InvokeAsync(() => LiveEvent(item)).Task, options: new() { PauseOnSilence = AutoSilenceBox.IsChecked == true, Configuration = SelectedConfiguration(), MaximumRecoveries = ((App)WpfApplication.Current).OperatorAcceptance is null ? 3 : 0 }, connectionUsable: () => !RemoteMode || RemoteConnectionUsable);
        _live = live; _lastLive = null; _liveGeneration = 0; _overlay?.Show(); SetOverlayState(OverlayState.WaitingSound);
        TranslationStatus.Text = RemoteMode ? "正在监听所选播放设备，等待声音后发送至真实后台。" : "本地监听已启动；等待声音，字幕仍为模拟结果。";
        // Every 250 ms the health display is refreshed on the dispatcher until the timer is
        // stopped after the run.
        var healthTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => UpdateLiveHealth(live, baseSent, baseRelay, baseCaptions), Dispatcher); healthTimer.Start();
        UpdateControls(); var translation = live.RunAsync(cancellation.Token); long lastUpdate = 0;
        // A validation source, when set, replaces real loopback capture and receives the same
        // controller and token.
        var capture = _validationLiveSource is { } launch ? launch(live, cancellation.Token)
            : new Audio.Windows.SystemLoopbackCapture().FeedTimestampedAsync(sourceDeviceId, (data, elapsed) =>
        {
            var now = NonNegativeMilliseconds(elapsed);
            if (now - lastUpdate >= 20) lastUpdate = now;
            // A frame the acceptance harness refuses is dropped and ends the capture; every other
            // chunk is offered with its capture timestamp.
            var acceptance = ((App)WpfApplication.Current).OperatorAcceptance;
            if (acceptance is not null && !acceptance.AdmitCaptureFrame()) cancellation.Cancel();
            else live.OfferCaptured(data, elapsed);
            return Task.CompletedTask;
        }, statistics =>
        {
            _audioStarted?.TrySetResult(); ((App)WpfApplication.Current).OperatorAcceptance?.RecordCapture(statistics);
            // Reported from a worker thread: the device format reaches the health panel through the dispatcher.
            Dispatcher.InvokeAsync(() => { if (ReferenceEquals(_live, live) && !_closing) AudioStats.Text = $"设备输入：{statistics.InputSampleRate} Hz · {statistics.InputChannels} 声道 · {statistics.InputBits} 位；输出：16 kHz 单声道 PCM16"; });
        }, cancellation.Token);
        var failed = false;
        Exception? runFailure = null; Exception? deferredFailure = null;
        try
        {
            // Whichever task ends first triggers cancellation so the other one stops. Both are
            // then awaited. Cancellations are ignored, and the first real failure, checked from
            // capture before translation, is rethrown to the handler below.
            try { await Task.WhenAny(translation, capture); cancellation.Cancel(); try { await capture; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { } catch (Exception e) { runFailure = e; } try { await translation; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { } catch (Exception e) { runFailure ??= e; } if (runFailure is not null) throw runFailure; }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception ex) { failed = true; TranslationStatus.Text = Friendly(ex); ((App)WpfApplication.Current).OperatorAcceptance?.Report.ErrorCode = OperatorAcceptance.FixedError(ex is BackendException backend ? backend.Code : ex is Audio.Windows.AudioCaptureException audio ? audio.Code : "operator_check_failed"); }
        }
        catch (Exception captureOrCleanupFailure) { deferredFailure = captureOrCleanupFailure; }
        // One final update after stopping the timer makes the labels show the finished totals.
        healthTimer.Stop(); UpdateLiveHealth(live, baseSent, baseRelay, baseCaptions);
        _lastLive = live.Snapshot; _live = null; cancellation.Dispose(); _feedCancellation = null;
        // The forwarded total adds this run to the earlier ones, for example 5000 + 3000 = 8000.
        // The session counts as paused only when a pause was requested, nothing failed and the
        // window is not closing.
        _sentBeforeRun = _lastSentAudioMs; _forwardedBeforeRun = baseRelay + _lastLive.ForwardedMs; _paused = _pauseRequested && !failed && !_closing; _stopping = false;
        if (!_closing)
        {
            // A failed account refresh also marks the session failed and clears the pause.
            try { await _account.UpdateMeAsync(_lifetime.Token); RefreshAccountView(); }
            catch (Exception accountInvalid) { failed = true; _paused = false; TranslationStatus.Text = Friendly(accountInvalid); }
        }
        if (!failed) TranslationStatus.Text = _paused ? "已手动暂停，采集和后台会话均已停止；恢复时只使用当前声音。" : "系统监听和字幕连接已结束。";
        HealthLabel.Text = failed ? "已停止，请检查设备或连接后重新开始" : _paused ? "手动暂停" : "已停止";
        SetOverlayState(failed ? OverlayState.Failed : _paused ? OverlayState.Paused : OverlayState.Stopped);
        await FinishHistoryAsync(_paused, failed); UpdateControls();
        // Rethrowing after the UI and history are settled keeps the original stack trace.
        if (deferredFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(deferredFailure).Throw();
    }
}
