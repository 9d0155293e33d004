/*
 * Runs one communication pass. It streams a fixed PCM sample into a translation session, or hands
 * off to the system-audio path, and keeps captions, the overlay, status labels and history in
 * step. A feed cancellation source is linked to the window lifetime, and a helper cancels it when
 * the session completes, so the feed loop ends with the session. Cleanup stops a still-live
 * session, awaits the event reader and the helper, and refreshes the account. It then disposes
 * everything and picks the problem, paused or idle state. A resumed run keeps the captions,
 * counters and playback cursor of the previous run.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ElroNix.Core.Accounts;
using ElroNix.Core.Audio;
using ElroNix.Core.History;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using Microsoft.Win32;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private async Task RunFixedCommunicationAsync(bool resume)
    {
        if (!BackendUsable || _account?.Snapshot.HasSession != true)
        {
            TranslationStatus.Text = "请先连接并登录所选后台。";
            return;
        }

        await StartHistoryAsync(resume);
        // Index 1 selects system audio. History has already been started here, so that path
        // handles everything else for the run.
        if (AudioSourceBox.SelectedIndex == 1)
        {
            await RunSystemCommunicationAsync(resume);
            return;
        }
        _feedCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var session = new TranslationSession(ActiveEndpoint);
        _session = session;
        _pauseRequested = _stopping = false;
        // A fresh run clears the captions, counters and cursor. A resumed run leaves them so the
        // counts and playback continue.
        if (!resume)
        {
            _captions.Clear();
            _captionEvents = 0;
            _lastSentAudioMs = _sentBeforeRun = _forwardedBeforeRun = 0;
            _fixedCursor = null;
            _overlay?.Captions(Array.Empty<CaptionEvent>());
        }
        _overlay?.Show();
        SetOverlayState(OverlayState.Connecting);
        CaptionPreview.Text = "正在连接…";
        CaptionKind.Text = RemoteMode ? "等待翻译结果" : "等待模拟结果";
        if (!resume) SentLabel.Text = RelayLabel.Text = "0.0 秒";
        if (!resume) CaptionCountLabel.Text = "0";
        TranslationStatus.Text = RemoteMode ? "正在连接真实字幕服务…" : "正在连接模拟字幕服务…";
        HealthLabel.Text = "固定样本验证";
        HealthDetail.Text = "固定样本不自动重连，不重放已经发送的音频。";
        Task? events = null;
        Task? feedEnded = null;
        var failure = false;
        try
        {
            // The cursor is created only when it is null, so a resumed run continues from where
            // the previous feed stopped.
            _fixedCursor ??= new PcmPlaybackCursor(PcmWaveFile.Read(_fixture), TimeSpan.FromSeconds(10));
            var token = await ActiveAccessTokenAsync(_lifetime.Token);
            EnsurePrivateConnection();
            var ready = await session.ConnectAsync(
                token,
                SelectedConfiguration(),
                _feedCancellation.Token);
            _captions.BeginSession(ready.SessionId, resume);
            _overlay?.BeginConnection(ready.SessionId);
            _overlay?.Captions(_captions.Captions);
            // The event reader and the completion watcher start before feeding and run alongside
            // it. They are assigned only after the connect succeeds, so cleanup awaits them only
            // in that case.
            events = ReadEventsAsync(session);
            feedEnded = CancelFeedOnSessionEndAsync(session, _feedCancellation);
            TranslationStatus.Text = RemoteMode
                ? "正在发送固定样本并接收真实字幕。"
                : "正在发送固定样本，字幕为本地模拟结果。";
            SetOverlayState(OverlayState.Waiting);
            UpdateControls();
            await _fixedCursor.FeedAsync(frame => session.SendPcmAsync(frame, _feedCancellation.Token),
                _feedCancellation.Token);
        }
        catch (OperationCanceledException) when (_feedCancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            failure = true;
            TranslationStatus.Text = Friendly(error);
        }
        finally
        {
            try
            {
                // Only Connected or Streaming sessions need an explicit stop. A session that
                // Faulted without an earlier failure has its completion exception shown as the
                // status instead.
                if (session.State is SessionState.Connected or SessionState.Streaming)
                {
                    var stopped = await session.StopAsync(_lifetime.Token);
                    if (!failure) TranslationStatus.Text = $"本段通信已结束，后台确认使用 {stopped.UsedMs / 1000d:0.0} 秒。";
                }
                else if (session.State == SessionState.Faulted && !failure && !_closing)
                {
                    failure = true;
                    try
                    {
                        await session.Completion;
                    }
                    catch (Exception error)
                    {
                        TranslationStatus.Text = Friendly(error);
                    }
                }
                if (events is not null) await events;
                if (feedEnded is not null) await feedEnded;
                if (!_closing)
                {
                    await _account.UpdateMeAsync(_lifetime.Token);
                    RefreshAccountView();
                }
            }
            catch (OperationCanceledException) when (_closing) { }
            catch (Exception error)
            {
                failure = true;
                TranslationStatus.Text = Friendly(error);
            }
            finally
            {
                await session.DisposeAsync();
                if (_session == session) _session = null;
                _feedCancellation.Dispose();
                _feedCancellation = null;
                // Sent and forwarded audio totals are carried forward, so a later resumed run adds
                // to them.
                _sentBeforeRun = _lastSentAudioMs;
                _forwardedBeforeRun += session.ForwardedAudioMs;
                // The pause stands only if it was requested, nothing failed and the window is not
                // closing. For the fixed sample, audio must also remain. If a pause is requested
                // after the cursor has used all its audio, _paused is false and the overlay goes
                // Idle.
                _paused = _pauseRequested && !failure && !_closing
                    && ((AudioSourceBox.SelectedIndex != 1 && _fixedCursor?.HasRemaining == true) || AudioSourceBox.SelectedIndex == 1);
                _stopping = false;
                if (_paused) TranslationStatus.Text = "已暂停，采集和后台会话均已停止；恢复时建立新会话。";
                SetOverlayState(failure ? OverlayState.Problem : _paused ? OverlayState.Paused : OverlayState.Idle);
                await FinishHistoryAsync(_paused, failure);
                UpdateControls();
            }
        }
    }

    /// <summary>
    /// Waits for the session to finish on its own or with a fault, then ends the feed.
    /// </summary>
    private static async Task CancelFeedOnSessionEndAsync(
        TranslationSession session, CancellationTokenSource feed)
    {
        await session.Completion;
        // Cancels only if the source has not already been cancelled.
        if (!feed.IsCancellationRequested) feed.Cancel();
    }

}
