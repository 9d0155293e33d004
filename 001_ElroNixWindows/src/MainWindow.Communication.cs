/*
 * Runs one communication run and cleans up after it, pausable and resumable. After checking the
 * sign-in it starts the history entry and either hands system audio to RunSystemCommunicationAsync
 * or streams the fixed sample through a new TranslationSession. The caption store, the sample
 * cursor and the audio counters persist across pause and resume, while _session and
 * _feedCancellation live for a single run. Cleanup always stops and disposes the session,
 * refreshes the balance, decides whether the run counts as paused, then finishes the history
 * entry.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Audio;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Windows;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private async Task RunCommunicationAsync(bool resume)
    {
        // A null account fails the `!= true` check, so it counts as not signed in.
        if (!BackendUsable || _account?.Snapshot.HasSession != true)
        {
            TranslationStatus.Text = "请先连接并登录所选后台。";
            return;
        }

        // History starts before the source branch, so both audio sources record it; index 1 is
        // system audio.
        await StartHistoryAsync(resume);
        if (AudioSourceBox.SelectedIndex == 1)
        {
            await RunSystemCommunicationAsync(resume);
            return;
        }

        // Linking to the lifetime token means closing the window also cancels the feed;
        // CancelFeedOnSessionEndAsync cancels this source when the session ends.
        _feedCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var session = new TranslationSession(ActiveEndpoint, null, null);
        _session = session;
        _pauseRequested = false;
        _stopping = false;
        // A fresh run resets captions, counters and the sample cursor; a resume keeps them so
        // totals accumulate and the sample continues.
        if (!resume)
        {
            _captions.Clear();
            _captionEvents = 0;
            _lastSentAudioMs = _sentBeforeRun = _forwardedBeforeRun = 0L;
            _fixedCursor = null;
            _overlay?.Captions(Array.Empty<CaptionEvent>());
        }
        _overlay?.Show();
        SetOverlayState(OverlayState.Connecting);
        CaptionPreview.Text = "正在连接…";
        CaptionKind.Text = RemoteMode ? "等待翻译结果" : "等待模拟结果";
        if (!resume)
        {
            SentLabel.Text = RelayLabel.Text = "0.0 秒";
            CaptionCountLabel.Text = "0";
        }
        TranslationStatus.Text = RemoteMode ? "正在连接真实字幕服务…" : "正在连接模拟字幕服务…";
        HealthLabel.Text = "固定样本验证";
        HealthDetail.Text = "固定样本不自动重连，不重放已经发送的音频。";

        Task eventsTask = null;
        Task sessionEndTask = null;
        var failed = false;
        try
        {
            try
            {
                // The cursor is built once and kept across pauses, so a resumed run feeds only the
                // audio not yet sent.
                if (_fixedCursor == null)
                    _fixedCursor = new PcmPlaybackCursor(PcmWaveFile.Read(_fixture), TimeSpan.FromSeconds(10));
                var accessToken = await ActiveAccessTokenAsync(_lifetime.Token);
                EnsurePrivateConnection();
                var ready = await session.ConnectAsync(accessToken, SelectedConfiguration(), _feedCancellation.Token);
                _captions.BeginSession(ready.SessionId, resume);
                _overlay?.BeginConnection(ready.SessionId);
                _overlay?.Captions(_captions.Captions);
                eventsTask = ReadEventsAsync(session);
                sessionEndTask = CancelFeedOnSessionEndAsync(session, _feedCancellation);
                TranslationStatus.Text = RemoteMode ? "正在发送固定样本并接收真实字幕。" : "正在发送固定样本，字幕为本地模拟结果。";
                SetOverlayState(OverlayState.Waiting);
                UpdateControls();
                await _fixedCursor.FeedAsync(chunk => SendFixedChunkAsync(session, chunk), _feedCancellation.Token);
            }
            catch (OperationCanceledException) when (_feedCancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Marks the run as failed so cleanup skips the success text and the paused state.
                failed = true;
                TranslationStatus.Text = Friendly(ex);
            }
        }
        finally
        {
            try
            {
                try
                {
                    // Only a Streaming or Paused session is stopped; for example, UsedMs 12345 shows
                    // as 12.3 seconds. An Error state with no earlier failure awaits Completion to
                    // show its exception, except while closing.
                    if (session.State is SessionState.Streaming or SessionState.Paused)
                    {
                        var stopped = await session.StopAsync(_lifetime.Token);
                        if (!failed)
                            TranslationStatus.Text = $"本段通信已结束，后台确认使用 {stopped.UsedMs / 1000d:0.0} 秒。";
                    }
                    else if (session.State == SessionState.Error && !failed && !_closing)
                    {
                        failed = true;
                        try
                        {
                            await session.Completion;
                        }
                        catch (Exception ex)
                        {
                            TranslationStatus.Text = Friendly(ex);
                        }
                    }

                    // The event reader and the session-end watcher are awaited so they finish
                    // before the session is disposed.
                    if (eventsTask != null)
                        await eventsTask;
                    if (sessionEndTask != null)
                        await sessionEndTask;
                    // The balance is refreshed after use, but not while the window is closing.
                    if (!_closing)
                    {
                        await _account.UpdateMeAsync(_lifetime.Token);
                        RefreshAccountView();
                    }
                }
                catch (OperationCanceledException) when (_closing)
                {
                }
                catch (Exception ex)
                {
                    failed = true;
                    TranslationStatus.Text = Friendly(ex);
                }
            }
            finally
            {
                // The inner finally disposes the session and the token source even if stopping or
                // the refresh throws.
                await session.DisposeAsync();
                // Clears the field only if no other run has replaced it.
                if (ReferenceEquals(_session, session))
                    _session = null;
                _feedCancellation.Dispose();
                _feedCancellation = null;
                // Carries the totals into the next run; forwarded audio adds up, so runs of 4000
                // ms and 3000 ms give 7000.
                _sentBeforeRun = _lastSentAudioMs;
                _forwardedBeforeRun += session.ForwardedAudioMs;
                // A pause holds only if it was requested, nothing failed, the window isn't
                // closing, and there is more to send: system audio always, the fixed sample only
                // while the cursor has audio left.
                _paused = _pauseRequested && !failed && !_closing
                    && (AudioSourceBox.SelectedIndex == 1 || _fixedCursor?.HasRemaining == true);
                _stopping = false;
                if (_paused)
                    TranslationStatus.Text = "已暂停，采集和后台会话均已停止；恢复时建立新会话。";
                SetOverlayState(failed ? OverlayState.Failed : (_paused ? OverlayState.Paused : OverlayState.Stopped));
                await FinishHistoryAsync(_paused, failed);
                UpdateControls();
            }
        }
    }
}
