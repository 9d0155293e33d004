/*
 * Runs one live translation session from the main window: a cancellation source linked to the
 * window lifetime drives a LiveTranslationController, which is fed either by a validation source
 * or by system loopback audio, while a 250 ms dispatcher timer copies the controller's health
 * snapshot into the labels. The run ends when the controller or the capture task finishes first;
 * the other is then cancelled and awaited. Totals carry over between runs so that a resumed
 * session keeps counting. Afterwards the account is refreshed, and the overlay, status text and
 * history are settled as paused, failed or idle.
 */
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Protocol;
using ElroNix.Core.Security;
using ElroNix.Core.Diagnostics;
using ElroNix.Core.History;
using ElroNix.Core.Homophone;
using ElroNix.Core.Subtitles;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Net.Http;
using System.Net.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElroNix.Windows;

public partial class MainWindow
{
    private async Task StartLiveAsync(bool resume)
    {
        // Linked so that ending the window lifetime also cancels the feed; the field is cleared
        // again in the finally block.
        _feedCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellation = _feedCancellation;
        _pauseRequested = _stopping = false;
        if (!resume)
        {
            // Only a fresh start resets captions and totals; a resume keeps them so the labels
            // continue from earlier values.
            _captions.Clear(); _captionEvents = 0; _lastSentAudioMs = _sentBeforeRun = _forwardedBeforeRun = 0;
            _fixedCursor = null;
            _overlay?.Captions(Array.Empty<CaptionEvent>()); SentLabel.Text = RelayLabel.Text = "0.0 秒";
            CaptionCountLabel.Text = "0";
        }
        // The controller's snapshot counts from zero on each run, so these baselines are added to
        // it. For example, 12.0 s sent before a pause plus 3.5 s in this run shows 15.5 秒.
        var baseSent = _sentBeforeRun; var baseRelay = _forwardedBeforeRun; var baseCaptions = _captionEvents;
        var deviceId = (DeviceBox.SelectedItem as OutputDevice)?.Id;
        var live = new LiveTranslationController(ActiveEndpoint, ActiveAccessTokenAsync, item => Dispatcher.InvokeAsync(() => LiveEvent(item)).Task,
            null, new LiveStreamOptions { PauseOnSilence = true.Equals(AutoSilenceBox.IsChecked), Configuration = SelectedConfiguration(),
                MaximumRecoveries = ((App)Application.Current).OperatorAcceptance is null ? 3 : 0 },
            null, () => !RemoteMode || RemoteConnectionUsable);
        _live = live; _lastLive = null; _liveGeneration = 0;
        _overlay?.Show(); SetOverlayState(OverlayState.WaitingSound);
        TranslationStatus.Text = RemoteMode
            ? "正在监听所选播放设备，等待声音后发送至真实后台。"
            : "本地监听已启动；等待声音，字幕仍为模拟结果。";
        var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(250), System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
        {
            var health = live.Snapshot;
            SentLabel.Text = $"{(baseSent + health.SentMs) / 1000.0:F1} 秒";
            RelayLabel.Text = $"{(baseRelay + health.ForwardedMs) / 1000.0:F1} 秒";
            CaptionCountLabel.Text = (baseCaptions + health.CaptionEvents).ToString();
            HealthLabel.Text = $"{health.State} · Opus {Kilobits(health.OpusBitsPerSecond)}";
            // Marks an unhealthy session with a red background and clears it once health returns.
            if (!health.Unhealthy) HealthLabel.ClearValue(BackgroundProperty); else HealthLabel.Background = System.Windows.Media.Brushes.Firebrick;
        }, Dispatcher);
        timer.Start();
        UpdateControls();
        var runTask = live.RunAsync(cancellation.Token);
        var lastUpdate = 0L;
        Task captureTask = _validationLiveSource is { } source
            ? source(live, cancellation.Token)
            : new SystemLoopbackCapture().FeedTimestampedAsync(deviceId,
                (audio, at) => audio.IsEmpty ? Task.CompletedTask : (lastUpdate = Math.Max(lastUpdate + 1, at), live.AddPcm16Async(audio, lastUpdate, PauseOnSilence, cancellation.Token)).Item2,
                stats =>
                {
                    ActualFormatLabel.Text = $"{stats.DeviceName} · {stats.ChannelCount} 声道 · {stats.SampleRate / 1000.0:0.0} kHz";
                    PcmLabel.Text = stats.PcmBitsPerSecond == 0 ? "0 kbps" : $"{Kilobits(stats.PcmBitsPerSecond)} ({stats.MaximumBufferMs}ms 峰值)";
                    OpusLabel.Text = Kilobits(live.Snapshot.OpusBitsPerSecond);
                    RelayLabel.Text = $"{(baseRelay + live.Snapshot.ForwardedMs) / 1000.0:F1} 秒";
                    CaptionCountLabel.Text = (baseCaptions + live.Snapshot.CaptionEvents).ToString(); SilenceLabel.Text = stats.Paused ? "已暂停" : "检测中";
                }, cancellation.Token);
        Exception? failure = null;
        var localFailure = false;
        try
        {
            // Whichever task ends first cancels the other. A capture error takes precedence, and a
            // run error is kept only if capture had none.
            try { await Task.WhenAny(runTask, captureTask); cancellation.Cancel(); try { await captureTask; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception exception) { failure = exception; }
                try { await runTask; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception exception) { failure ??= exception; }
                if (failure is not null) throw failure; }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                localFailure = true; TranslationStatus.Text = Friendly(exception);
                // The acceptance report gets the backend or audio-capture code when there is one,
                // otherwise a generic check-failure code.
                if (((App)Application.Current).OperatorAcceptance is { } acceptance)
                    acceptance.Report.ErrorCode = OperatorAcceptance.FixedError(exception is BackendException backend ? backend.Code : exception is AudioCaptureException audio ? audio.Code : "operator_check_failed");
            }
        }
        finally
        {
            timer.Stop(); UpdateLiveHealth(live, baseSent, baseRelay, baseCaptions); _lastLive = live.Snapshot;
            _live = null; cancellation.Dispose(); _feedCancellation = null; _sentBeforeRun = _lastSentAudioMs;
            // The session counts as paused only if a pause was requested, nothing failed locally
            // and the window is not closing.
            _forwardedBeforeRun = baseRelay + _lastLive.ForwardedMs; _paused = _pauseRequested && !localFailure && !_closing; _stopping = false;
            // A failed account refresh is treated as a local failure and drops the paused state.
            if (!_closing) try { await _account.UpdateMeAsync(_lifetime.Token); RefreshAccountView(); } catch (Exception exception) { localFailure = true; _paused = false; TranslationStatus.Text = Friendly(exception); }
            if (!localFailure) TranslationStatus.Text = _paused ? "已手动暂停，采集和后台会话均已停止；恢复时只使用当前声音。" : "系统监听和字幕连接已结束。";
            HealthLabel.Text = localFailure ? "已停止，请检查设备或连接后重新开始" : _paused ? "手动暂停" : "已停止";
            SetOverlayState(localFailure ? OverlayState.Error : _paused ? OverlayState.Paused : OverlayState.Idle);
            // History is finished with the final paused and failure flags only after the status
            // text and overlay are settled.
            await FinishHistoryAsync(_paused, localFailure); UpdateControls();
        }
    }
}
