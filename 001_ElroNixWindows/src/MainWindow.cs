/*
 * Runs scripted self-checks of the customer account flow and the live caption pipeline, and turns
 * live stream events and health snapshots into caption, status and overlay text. The account check
 * swaps in a fixture-backed connector and an in-memory token store, then drives connection, code
 * sign-in, refresh, reconnect, logout and cancellation, passing each result and its name to a
 * check callback. The live check feeds synthesized PCM through a replaceable source delegate and
 * polls controller snapshots for silence pause, sound resume, socket recovery and manual pause.
 * LiveEvent and UpdateLiveHealth both ignore input from a controller that is no longer current or
 * while the window closes, and they share _liveGeneration so captions from an older connection are
 * dropped.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Runs the account scenarios in a fixed order because each step relies on state left by the
    /// one before it: the connection, the session, and whether a code was sent. It throws before
    /// touching anything unless IsValidation is set.
    /// </summary>
    private async Task CustomerAccountValidationAsync(
        string output,
        Action<bool, string> check)
    {
        if (!IsValidation)
        {
            throw new InvalidOperationException(
                "Customer fixtures require an isolated profile.");
        }
        // The contact checks run first, while no connection or session exists, so they show the
        // contact entry works both signed out and offline.
        CheckDeveloperContact(output, check);
        var store = new MemoryTokenStore();
        var fixture = new CustomerAccountFixture();
        var stores = 0;
        // The connector counts every request for a token store. The count stays 0 until a probe
        // succeeds, which lets later checks show that credentials are never opened while the
        // network fails or a probe is cancelled.
        _validationPublicConnector = token => PublicBackendConnection.ConnectAsync(
            BackendEndpoint.PublicHttps(new Uri("https://customer.fixture.test")),
            _ =>
            {
                stores++;
                return store;
            },
            token,
            new CustomerFixtureHandler(fixture));
        // An offline fixture makes the probe fail, so the network notice and the retry button must
        // appear before any credential store is requested.
        fixture.Offline = true;
        await EnsurePublicConnectionAsync();
        check(stores == 0 && !RemoteConnectionUsable &&
            CustomerNoticePanel.Visibility == System.Windows.Visibility.Visible &&
            CustomerRetryButton.Visibility == System.Windows.Visibility.Visible &&
            CustomerNotice.Text.Contains("网络", StringComparison.Ordinal),
            "customer_network_failure_visible_before_credentials");
        fixture.Offline = false;
        // HoldProbe keeps the probe pending so two overlapping calls can be compared. Both must
        // return the same task, and the fixture must count only one new probe: 2 in total,
        // including the failed one.
        fixture.HoldProbe = true;
        var first = EnsurePublicConnectionAsync();
        var second = EnsurePublicConnectionAsync();
        check(ReferenceEquals(first, second) && fixture.Probes == 2,
            "customer_connect_single_flight");
        // Cancelling the held probe must finish the shared task with no usable connection, no
        // store request and the busy flag cleared.
        CustomerCancelClick(this, new System.Windows.RoutedEventArgs());
        await first;
        check(!RemoteConnectionUsable && stores == 0 && !_busy,
            "customer_cancel_probe_preserves_credentials");
        fixture.HoldProbe = false;
        // Once the hold is released, a plain connect call must reach the signed-out view with code
        // requests enabled, so retrying needs no separate connect step.
        await EnsurePublicConnectionAsync();
        check(RemoteConnectionUsable && _account?.Snapshot.HasSession == false &&
            stores == 1 && SignedOutAccount.Visibility ==
                System.Windows.Visibility.Visible &&
            RequestCodeButton.IsEnabled &&
            CustomerNoticePanel.Visibility == System.Windows.Visibility.Collapsed,
            "customer_retry_ready_without_manual_connect");
        // UpdateLayout forces a measure pass so ScrollableWidth and ScrollableHeight reflect the
        // newly selected page before they are checked.
        SelectPage(false);
        UpdateLayout();
        check(TranslationPage.ScrollableWidth < 1 &&
            TranslationPage.ScrollableHeight < 1 &&
            TranslationStatus.Visibility == System.Windows.Visibility.Collapsed,
            "customer_home_fits_without_technical_status");
        SaveViewPreview(this, output + ".customer-home.png");
        AccountCategory.IsChecked = true;
        SelectPage(true);
        SaveViewPreview(this, output + ".customer-account-out.png");
        var contact = DeveloperContactButton.TransformToAncestor(RootView)
            .TransformBounds(new System.Windows.Rect(DeveloperContactButton.RenderSize));
        // In a startup launch the position check passes without measuring.
        check(((App)System.Windows.Application.Current).StartupLaunch ||
            (DeveloperContactButton.IsVisible && contact.Top >= 0 &&
                contact.Bottom <= RootView.ActualHeight),
            "contact_entry_visible_without_scrolling_signed_out");
        // In a startup launch, the login and history windows are never shown and their previews
        // are skipped. The later dismiss step cancels through CancelCustomerOperation instead of
        // closing the window.
        var startup = ((App)System.Windows.Application.Current).StartupLaunch;
        if (!startup)
        {
            _loginWindow.Show();
            _loginWindow.UpdateLayout();
        }
        if (!startup) SaveViewPreview(_loginWindow, output + ".customer-login.png");
        // A malformed address must be rejected locally, so the fixture counts zero code requests.
        EmailBox.Text = "invalid";
        await AccountActionAsync(RequestCodeAsync);
        check(fixture.Codes == 0 && !_codeSent &&
            AccountFeedback.Visibility == System.Windows.Visibility.Visible,
            "customer_invalid_email_feedback");
        EmailBox.Text = "preview@example.test";
        // A second request starts while the first is still in flight. The fixture must count only
        // one, and the code box must stay empty, so no code is filled in for the user.
        var firstRequest = AccountActionAsync(RequestCodeAsync);
        await AccountActionAsync(RequestCodeAsync);
        await firstRequest;
        check(fixture.Codes == 1 && _codeSent && !EmailBox.IsEnabled &&
            LoginButton.IsEnabled && CodeBox.Text.Length == 0,
            "customer_code_single_flight_and_no_development_code");
        // Change email must clear the sent-code state, re-enable email entry and hide the code
        // panel.
        _loginWindow.ChangeEmailButton.RaiseEvent(
            new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check(!_codeSent && EmailBox.IsEnabled &&
            _loginWindow.CodePanel.Visibility ==
                System.Windows.Visibility.Collapsed,
            "customer_change_email_retained");
        await AccountActionAsync(RequestCodeAsync);
        // A rejected code must leave no session but keep the code step and a status message, so
        // the user can retry without requesting a new code.
        CodeBox.Text = "000000";
        await AccountActionAsync(LoginAsync);
        check(_account?.Snapshot.HasSession == false && _codeSent &&
            LoginStatus.Text.Length > 0,
            "customer_invalid_code_keeps_retry_step");
        CodeBox.Text = "123456";
        await AccountActionAsync(LoginAsync);
        // The expected label text comes from the balance the fixture reports, and the check shows
        // it survives sign-in unchanged.
        check(_account?.Snapshot.HasSession == true &&
            !_loginWindow.IsVisible && SignedInAccount.Visibility ==
                System.Windows.Visibility.Visible &&
            AccountButtonLabel.Text == "账户" && StartButton.IsEnabled &&
            BalanceLabel.Text == "120.0 分钟",
            "customer_login_and_balance_preserved");
        // Signing in must not start capture: there is no run task and no audio has been sent.
        check(_run is null && _lastSentAudioMs == 0,
            "customer_login_never_starts_audio");
        SaveViewPreview(this, output + ".customer-account-in.png");
        // A refresh attempted offline must keep the session both in memory and in the store, and
        // must surface feedback instead of signing out.
        fixture.Offline = true;
        await AccountActionAsync(async () =>
        {
            await _account.RenewAsync(AccountCancellation);
            await _account.UpdateMeAsync(AccountCancellation);
        });
        check(_account.Snapshot.HasSession &&
            await store.LoadAsync() is not null &&
            AccountFeedback.Visibility == System.Windows.Visibility.Visible,
            "customer_refresh_failure_keeps_session_and_reports_error");
        fixture.Offline = false;
        await AccountActionAsync(async () =>
        {
            await _account.RenewAsync(AccountCancellation);
            await _account.UpdateMeAsync(AccountCancellation);
        });
        check(_account.Snapshot.HasSession && fixture.Refreshes > 0,
            "customer_refresh_recovers");
        // Releasing the connection and clearing _account forces EnsurePublicConnectionAsync to
        // rebuild the account from the saved store. A Refreshes count above 1 shows the restored
        // login was refreshed again.
        await ReleasePrivateConnectionAsync();
        _account = null;
        await EnsurePublicConnectionAsync();
        check(_account.Snapshot.HasSession && fixture.Refreshes > 1,
            "customer_reconnect_restores_saved_login");
        await EnsureHistoryOwnerAsync();
        var history = new SubtitleHistoryWindow(_historyLibrary!, true)
        {
            Owner = this
        };
        using (var preview = new WindowPreviewScope(history))
        {
            if (!startup) preview.Window.Show();
            check(preview.Window.Title == "字幕记录",
                "customer_history_entry_retains_library_window");
            if (!startup) SaveViewPreview(preview.Window,
                output + ".customer-history.png");
        }
        // Logout while offline: LogoutAsync reports no confirmation, so the unconfirmed message is
        // chosen, yet the local store must still end up empty.
        fixture.Offline = true;
        await AccountActionAsync(async () =>
        {
            var cleared = await _account.LogoutAsync(AccountCancellation);
            ResetLoggedOutView();
            SetAccountFeedback(cleared ? "已退出登录。" :
                "本机登录已清除，暂未收到服务确认。");
            RefreshAccountView();
        });
        check(!_account.Snapshot.HasSession && await store.LoadAsync() is null &&
            SignedOutAccount.Visibility == System.Windows.Visibility.Visible &&
            AccountFeedback.Text.Contains("未收到", StringComparison.Ordinal),
            "customer_offline_logout_clears_local_login_and_reports_unconfirmed_server");
        fixture.Offline = false;
        // HoldCode keeps the code request pending, so dismissing the login window, or cancelling
        // in a startup launch, must cancel it and leave no sent code or busy flag.
        fixture.HoldCode = true;
        if (!startup) _loginWindow.Show();
        var pending = AccountActionAsync(RequestCodeAsync);
        if (!startup) _loginWindow.Close();
        else CancelCustomerOperation();
        await pending;
        check(!_codeSent && !_busy && !_account.Snapshot.HasSession,
            "customer_dismiss_login_cancels_pending_code");
        fixture.HoldCode = false;
        // Confirms the fixture run never created the real retry timer, token store or public
        // connection, and never sent audio.
        check(_publicRetryTimer is null && _run is null &&
            _lastSentAudioMs == 0 && _tokenStore is null &&
            _publicConnection is null,
            "customer_fixture_has_no_real_credentials_network_timer_or_audio");
        // Resets to a clean signed-out state, then starts a held probe and discards its task,
        // leaving a pending connection and cancellation source for the exit path to cancel.
        await ReleasePrivateConnectionAsync();
        _account = null;
        _publicConnectionError = "";
        SetAccountFeedback("");
        LoginStatus.Text = "请输入邮箱获取验证码。";
        ResetLoggedOutView();
        RefreshAccountView();
        fixture.HoldProbe = true;
        _ = EnsurePublicConnectionAsync();
        check(_privateConnectTask is { IsCompleted: false } &&
            _privateConnectCancellation is not null,
            "customer_exit_fixture_has_pending_connection_to_cancel");
    }

    /// <summary>
    /// Checks that the contact window opens on demand as a single non-modal instance and releases
    /// its field on close. It then checks copying through an injected clipboard writer for both
    /// success and failure.
    /// </summary>
    private void CheckDeveloperContact(string output, Action<bool, string> check)
    {
        var startup = ((App)System.Windows.Application.Current).StartupLaunch;
        check(_developerContactWindow is null,
            "contact_not_opened_on_startup");
        check(DeveloperContactButton.IsEnabled,
            "contact_available_without_login_or_connection");
        if (!startup)
        {
            // A second click must reuse the same window, and the main window must stay enabled,
            // which shows the window is not modal.
            DeveloperContactButton.RaiseEvent(
                new System.Windows.RoutedEventArgs(
                    System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var first = _developerContactWindow;
            DeveloperContactButton.RaiseEvent(
                new System.Windows.RoutedEventArgs(
                    System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check(ReferenceEquals(first, _developerContactWindow) &&
                IsEnabled && first?.IsVisible == true,
                "contact_single_nonmodal_window");
            SaveViewPreview(first!, output + ".developer-contact.png");
            // Compares the image's pixel size and displayed width with fixed expected values and
            // requires no horizontal scrolling.
            check(first.QrImage.Source is System.Windows.Media.Imaging.BitmapSource qr &&
                qr.PixelWidth == 736 && qr.PixelHeight == 736 &&
                first.QrImage.ActualWidth == 320 &&
                first.ContactScroll.ScrollableWidth < 1,
                "contact_embedded_original_crop_and_scan_size");
            // Closing the window must clear _developerContactWindow so the next click opens a new
            // one.
            first.Close();
            check(_developerContactWindow is null && _run is null &&
                _lastSentAudioMs == 0,
                "contact_close_releases_window_without_audio");
        }
        string? copied = null;
        // The constructor receives the clipboard writer as a delegate, so the copied text can be
        // captured here without the system clipboard.
        var copyWindow = new DeveloperContactWindow(text => copied = text);
        copyWindow.CopyWeChatButton.RaiseEvent(
            new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check(copied == "example_contact_id" &&
            copyWindow.WeChatIdBox.Text == copied &&
            copyWindow.CopyStatus.Text == "已复制微信号",
            "contact_copy_exact_id_and_success_feedback");
        copyWindow.Close();
        // A writer that throws ExternalException drives the failure path. The status must point to
        // manual copying, and the box stays read-only so its text can still be selected.
        var failureWindow = new DeveloperContactWindow(_ =>
            throw new ExternalException());
        failureWindow.CopyWeChatButton.RaiseEvent(
            new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check(failureWindow.CopyStatus.Text.Contains("手动复制", StringComparison.Ordinal) &&
            failureWindow.WeChatIdBox.IsReadOnly,
            "contact_clipboard_failure_has_manual_fallback");
        failureWindow.Close();
    }

    /// <summary>
    /// Drops the event when there is no controller, when the window is closing, or when the event's
    /// generation differs from the controller's current one.
    /// </summary>
    private void LiveEvent(LiveStreamEvent item)
    {
        if (_live is null || _closing || item.Generation != _live.Snapshot.Generation)
            return;
        // During operator acceptance this only counts: ready sessions, captions, captions with any
        // character in the CJK range U+4E00–U+9FFF, final captions, and sentence ids that start
        // with "mock-".
        if (System.Windows.Application.Current is App app &&
            app.OperatorAcceptance is { } acceptance)
        {
            if (item.Event is ReadyEvent) acceptance.Report.ReadySessions++;
            if (item.Event is CaptionEvent acceptedCaption)
            {
                acceptance.Report.CaptionEvents++;
                if (acceptedCaption.Text.Any(c => c is >= '\u4e00' and <= '\u9fff'))
                    acceptance.Report.ChineseCaptionEvents++;
                if (acceptedCaption.IsFinal) acceptance.Report.FinalCaptionEvents++;
                if (acceptedCaption.SentenceId.StartsWith("mock-",
                    StringComparison.Ordinal))
                    acceptance.Report.MockDetected = true;
            }
        }
        // Ready opens a new caption session and records its generation. Later captions are taken
        // only when their generation equals _liveGeneration. For example, after a resume at
        // generation 2, a generation-2 caption that arrives before its Ready still fails this test
        // and is ignored.
        if (item.Event is ReadyEvent ready)
        {
            _liveGeneration = item.Generation;
            _captions.BeginSession(ready.SessionId, true);
            _overlay?.BeginConnection(ready.SessionId);
            _overlay?.Captions(_captions.Captions);
            SetOverlayState(OverlayState.Waiting);
            CaptionPreview.Text = RemoteMode ? "等待新的字幕" : "等待新的模拟字幕";
            CaptionKind.Text = "新连接";
        }
        else if (item.Generation == _liveGeneration &&
            item.Event is CaptionEvent caption && _captions.Accept(caption))
        {
            // Only captions that _captions.Accept approves reach the preview, the overlay and the
            // history library.
            CaptionPreview.Text = caption.Text;
            CaptionKind.Text = CaptionLabel(caption.IsFinal);
            _overlay?.Captions(_captions.Captions);
            SetOverlayState(OverlayState.Live);
            _overlay?.NewSubtitle(caption);
            _historyLibrary?.Accept(caption);
        }
    }

    /// <summary>
    /// Displayed totals add the base values to the current controller's counters, so earlier
    /// controllers' totals carry over. For example, baseSent 4000 plus SentMs 1500 gives 5500 ms,
    /// shown as "5.5 秒".
    /// </summary>
    private void UpdateLiveHealth(LiveTranslationController live, long baseSent,
        long baseRelay, int baseCaptions)
    {
        // Snapshots from a replaced controller are ignored so they cannot overwrite the labels.
        if (!ReferenceEquals(_live, live) || _closing) return;
        var snapshot = live.Snapshot;
        _lastSentAudioMs = baseSent + snapshot.SentMs;
        _captionEvents = baseCaptions + snapshot.CaptionEvents;
        SentLabel.Text = $"{_lastSentAudioMs / 1000.0:0.0} 秒";
        RelayLabel.Text = $"{(baseRelay + snapshot.ForwardedMs) / 1000.0:0.0} 秒";
        CaptionCountLabel.Text = _captionEvents.ToString();
        HealthLabel.Text = snapshot.Health switch
        {
            StreamHealth.WaitingSound => snapshot.State == LiveStreamState.Paused
                ? "静音已暂停连接，有声音自动继续" : "等待播放声音",
            StreamHealth.Connecting => "正在建立字幕连接",
            StreamHealth.Recovering => "连接中断，正在有限次数恢复",
            StreamHealth.RelayDelayed => "后台转发进度延迟",
            StreamHealth.CaptionDelayed => "有声音，但字幕事件尚未更新",
            StreamHealth.Receiving => "音频与字幕正在通信",
            StreamHealth.WaitingCaption => RemoteMode ? "音频正在发送，等待字幕" :
                "音频正在发送，等待模拟字幕",
            StreamHealth.Failed => "通信已停止",
            _ => "已停止"
        };
        // A missing age is shown as "尚无" rather than as a number.
        static string Age(double? seconds) => seconds is { } value
            ? $"{value:0.0} 秒前" : "尚无";
        HealthDetail.Text = "最近音频 RMS " + $"{snapshot.Rms:0.000} · " +
            $"音频包 {Age(snapshot.CaptureAgeSeconds)} · " +
            $"转发进展 {Age(snapshot.RelayAgeSeconds)} · " +
            $"字幕事件 {Age(snapshot.CaptionAgeSeconds)}\n" +
            $"连接 {snapshot.Connections} 次 · 自动恢复 {snapshot.Recoveries} 次 · " +
            $"丢弃旧音频 {snapshot.DroppedMs / 1000.0:0.0} 秒；" +
            "音量判断不等于人声识别。";
        // While stopping, the counters still update, but the status text and the overlay state are
        // left as they are.
        if (_stopping) return;
        // A stopped or failed stream leaves the status text as it was; the text of the stop or
        // failure is set by the run that ended.
        if (snapshot.State is not (LiveStreamState.Stopped or LiveStreamState.Failed))
        {
            TranslationStatus.Text = snapshot.State switch
            {
                LiveStreamState.Paused => "字幕连接已结束，本地继续监听；有声音时自动建立新连接。",
                LiveStreamState.Recovering => "正在等待恢复连接；等待期间的音频会被丢弃。",
                LiveStreamState.Connecting => "正在建立新连接，随后只发送当前声音。",
                LiveStreamState.Streaming => RemoteMode
                    ? "正在发送播放声音并接收真实字幕。"
                    : "本地监听与字幕连接进行中；字幕仍为模拟结果。",
                _ => "本地监听中；等待播放声音。"
            };
        }
        // Silence maps to SilencePaused only when the stream is Paused. StreamHealth.WaitingCaption
        // and any unlisted value fall to Waiting.
        SetOverlayState(snapshot.Health switch
        {
            StreamHealth.WaitingSound => snapshot.State == LiveStreamState.Paused
                ? OverlayState.SilencePaused : OverlayState.WaitingSound,
            StreamHealth.Connecting => OverlayState.Connecting,
            StreamHealth.Recovering => OverlayState.Recovering,
            StreamHealth.RelayDelayed or StreamHealth.CaptionDelayed
                => OverlayState.Warning,
            StreamHealth.Receiving => OverlayState.Live,
            StreamHealth.Failed => OverlayState.Failed,
            StreamHealth.Stopped => OverlayState.Stopped,
            _ => OverlayState.Waiting
        });
    }

    /// <summary>
    /// Requires a --validation-profile argument and signs in before anything else. Close runs only
    /// after every check passes; on a failure the finally block cleans up and the exception
    /// propagates.
    /// </summary>
    private async Task LiveHealthValidationAsync(string output)
    {
        _ = Argument("--validation-profile") ??
            throw new InvalidOperationException("An isolated validation profile is required.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        await RequestCodeAsync();
        await LoginAsync();

        var checks = new List<string>();
        var sound = false;
        var producers = 0;
        var stoppedProducers = 0;

        // Throws at the first failing step, which aborts the rest. The names of passed steps are
        // collected for the JSON report.
        void check(bool passed, string name)
        {
            if (!passed)
                throw new InvalidOperationException("Live health validation failed: " + name);
            checks.Add(name);
        }

        // Polls every 50 ms against a TickCount64 deadline and throws TimeoutException once the
        // deadline passes while the condition is still false.
        async Task WaitUntilAsync(Func<bool> condition, int timeoutMs)
        {
            var deadline = Environment.TickCount64 + timeoutMs;
            while (!condition())
            {
                if (Environment.TickCount64 >= deadline)
                    throw new TimeoutException("Live health validation timed out.");
                await Task.Delay(50);
            }
        }

        // Each 200 ms tick offers one 6400-byte frame of 16 kHz mono PCM16: 3200 samples, or 200 ms
        // of audio. While sound is true every sample is 1500, otherwise the frame is silent.
        // producers and stoppedProducers count each start and each exit of this loop.
        _validationLiveSource = async (live, token) =>
        {
            producers++;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var frame = new byte[6_400];
                    if (sound)
                        for (var i = 0; i < frame.Length; i += 2)
                            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(i), 1500);
                    live.Offer(frame);
                    await Task.Delay(200, token);
                }
            }
            finally
            {
                stoppedProducers++;
            }
        };
        AudioSourceBox.SelectedIndex = 1;
        AutoSilenceBox.IsChecked = true;
        AudioStats.Text = "界面验证音频：本地合成 PCM16，不使用播放设备或真实录音。";
        _run = RunCommunicationAsync(false);
        UpdateControls();
        try
        {
            // After 450 ms with no sound, no connection may exist and no audio may have been sent,
            // yet manual pause must be available.
            await Task.Delay(450);
            check(_live!.Snapshot.Connections == 0 && _lastSentAudioMs == 0 &&
                PauseButton.IsEnabled,
                "quiet_start_no_connection_manual_pause_available");
            check(_overlay.Visible && _overlay.Control.IsVisible &&
                _overlay.Control.Future.Motion.Mode == FutureLightMode.Paused,
                "quiet_listening_has_visible_neutral_marker_not_idle_logo");
            // Turning sound on must open exactly one connection and send at least 400 ms, about
            // four buffers.
            sound = true;
            await WaitUntilAsync(() => _live.Snapshot.Connections == 1 &&
                _live.Snapshot.SentMs >= 400, 5_000);
            await WaitUntilAsync(() => _live.Snapshot.CaptionEvents >= 1 &&
                _overlay.Display.VisibleLines.Count > 0, 5_000);
            check(_overlay.Display.VisibleLines.Count > 0,
                "first_actual_live_caption_bubble_visible_without_restart_or_sound_toggle");
            check(_live.Snapshot.Recoveries == 0, "normal_connection_no_recovery");
            sound = false;
            // The check at 6 s of silence and the following 4.5 s wait for Paused bracket the
            // 8-second threshold recorded in the report.
            await Task.Delay(6_000);
            check(_live.Snapshot.State == LiveStreamState.Streaming,
                "silence_not_paused_before_eight_seconds");
            await WaitUntilAsync(() => _live.Snapshot.State == LiveStreamState.Paused, 4_500);
            // Records quota use and sent audio, waits 450 ms, then requires both unchanged while
            // paused.
            var quiet = await _account!.UpdateMeAsync();
            var quietUsed = quiet.UsedMs;
            var quietSent = _live.Snapshot.SentMs;
            await Task.Delay(450);
            await _account.UpdateMeAsync();
            check(_account.Snapshot.Balance.UsedMs == quietUsed &&
                _live.Snapshot.SentMs == quietSent,
                "paused_silence_quota_and_pcm_unchanged");
            check(HealthLabel.Text.Contains("静音已暂停", StringComparison.Ordinal),
                "ui_reports_silence_and_local_monitoring");
            // Sound resumes the stream through a second connection, so Generation and
            // _liveGeneration must both reach 2.
            sound = true;
            await WaitUntilAsync(() => _live.Snapshot.CaptionEvents >= 2 &&
                _live.Snapshot.Generation == 2 && _liveGeneration == 2, 5_000);
            check(_live.Snapshot.Generation == 2 && _liveGeneration == 2,
                "sound_resume_new_caption_namespace");
            // Abort drops the socket. The controller must recover once, reach a third connection
            // and show dropped audio that was captured while connecting.
            _live.Abort();
            await WaitUntilAsync(() => _live.Snapshot.Recoveries == 1, 5_000);
            await WaitUntilAsync(() => _live.Snapshot.Connections == 3 &&
                _live.Snapshot.CaptionAgeSeconds.HasValue &&
                _captions.Captions.Count > 0, 5_000);
            check(_live.Snapshot.DroppedMs > 0, "recovery_discards_connecting_audio");
            // Zero bases make the labels show this controller's raw counters just before the
            // preview is saved.
            UpdateLiveHealth(_live, 0, 0, 0);
            SaveLivePreview(output);
            // A manual pause must stop the controller and end the first producer loop.
            await TogglePauseAsync();
            check(_paused && _live is null && stoppedProducers == 1,
                "manual_pause_stops_capture_and_supervision");
            var pausedSent = _lastSentAudioMs;
            var pausedUsed = _account.Snapshot.Balance.UsedMs;
            await Task.Delay(250);
            await _account.UpdateMeAsync();
            check(_lastSentAudioMs == pausedSent &&
                _account.Snapshot.Balance.UsedMs == pausedUsed,
                "manual_pause_has_no_retained_audio_or_quota_growth");
            // The resume task stays pending while the stream runs. StartClick stops it, so the
            // await completes and the second producer both starts and exits.
            var resumed = TogglePauseAsync();
            await WaitUntilAsync(() => !_paused && _live?.Snapshot.Health ==
                StreamHealth.Receiving, 5_000);
            StartClick(this, new System.Windows.RoutedEventArgs());
            await resumed;
            check(producers == 2 && stoppedProducers == 2 && !_paused &&
                _live is null, "manual_resume_fresh_capture_and_stop_cleanup");
            // Quota used must equal the audio actually sent.
            check(_account.Snapshot.Balance.UsedMs == _lastSentAudioMs,
                "all_go_mock_sessions_match_successful_writes");
            // Logout must also delete the stored credential. credentialRemoved requires both.
            var loggedOut = await _account.LogoutAsync();
            var credentialRemoved = loggedOut && await _tokenStore!.LoadAsync() is null;
            check(credentialRemoved, "validation_credential_deleted");
            File.WriteAllText(output + ".live.json", JsonSerializer.Serialize(new
            {
                scenario = 5,
                ok = true,
                checks,
                silenceThresholdSeconds = 8,
                capture = "scripted_pcm_not_hardware",
                producers,
                stoppedProducers,
                sentAudioMs = _lastSentAudioMs,
                recoveries = 1,
                validationConnections = 3,
                credentialRemoved = true
            }, new JsonSerializerOptions { WriteIndented = true }));
            File.WriteAllText(output + ".passed",
                "Live health, default 8-second silence, noise resume, socket recovery, " +
                "manual pause/resume, accounting and cleanup passed. " +
                "Scripted PCM only; no cloud calls.");
        }
        finally
        {
            // Runs even on failure: cancels the feed, waits for the run to finish, then removes
            // the scripted source delegate.
            _feedCancellation?.Cancel();
            if (_run is not null) await _run;
            _validationLiveSource = null;
        }
        Close();
    }

    private void SaveLivePreview(string output) =>
        SaveViewPreview(this, output);
}
