/*
 * Coordinates account actions, the translation run, pause and stop, the subtitle overlay and the
 * enabled state of every control in the main window. Account actions run one at a time under a
 * busy flag, with a cancellation source linked to the window lifetime. The start button also stops
 * a run, ends a pause or opens sign-in. Translation events from the current session go to the
 * caption preview, the overlay and the history library. Almost every handler ends by calling
 * UpdateControls, which recomputes enablement, labels and overlay transport from shared fields
 * such as _run, _paused, _busy, _stopping and _closing.
 */
using System.Windows;
using System.Windows.Automation;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs one account action at a time and refuses while busy, without an account, while paused
    /// or while a run is in progress. The cancellation source and the completion source are
    /// published in fields so other code can cancel the action or await its end; the finally block
    /// clears them and always completes the task, even when the action fails.
    /// </summary>
    private async Task AccountActionAsync(Func<Task> action)
    {
        if (_busy || _account is null || _paused || _run is { IsCompleted: false }) return;
        _busy = true;
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _accountActionCancellation = cancellation;
        TaskCompletionSource finished = _accountActionFinished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        SetAccountFeedback("");
        UpdateControls();
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_closing) { }
        catch (OperationCanceledException)
        {
            // The filtered catch above swallows cancellation silently while the window closes; any
            // other cancellation shows this retry message.
            LoginStatus.Text = "操作已取消，可重新尝试。";
            SetAccountFeedback(LoginStatus.Text);
        }
        catch (Exception exception)
        {
            // Customer view uses CustomerError, otherwise Friendly; the account view is refreshed
            // because a failed action may have changed the account state.
            LoginStatus.Text = CustomerView ? CustomerError(exception) : Friendly(exception);
            SetAccountFeedback(LoginStatus.Text);
            RefreshAccountView();
        }
        finally
        {
            _accountActionCancellation = null;
            _busy = false;
            UpdateControls();
            finished.TrySetResult();
        }
    }

    /// <summary>
    /// The single transport button. While a run is in progress it only requests a stop: it sets
    /// _stopping, cancels the feed and returns without awaiting, and the run's own await further
    /// down finishes the stop. When paused it ends the paused playback. Otherwise it starts a run,
    /// or in customer view without a session opens sign-in.
    /// </summary>
    private async void StartClick(object sender, RoutedEventArgs e)
    {
        if (_commandBusy || _closing) return;
        if (_run is { IsCompleted: false })
        {
            // Clearing a pending pause makes the stop win over a pause requested during the same
            // run.
            _pauseRequested = false;
            _stopping = true;
            _feedCancellation?.Cancel();
            TranslationStatus.Text = "正在等待停止确认…";
            SetOverlayState(OverlayState.Stopping);
            UpdateControls();
            return;
        }
        if (_paused)
        {
            _paused = false;
            _fixedCursor = null;
            await FinishHistoryAsync(false, false);
            TranslationStatus.Text = "已结束暂停的播放。";
            SetOverlayState(OverlayState.Stopped);
            UpdateControls();
            return;
        }
        if (CustomerView && _account?.Snapshot.HasSession != true)
        {
            OpenLoginClick(this, new());
            return;
        }
        if (_account?.Snapshot.HasSession != true || !BackendUsable) return;
        // The task is stored before it is awaited, so UpdateControls already sees the run as in
        // progress and shows the stop state; controls are recomputed again once it completes.
        _run = RunCommunicationAsync(false);
        UpdateControls();
        await _run;
        UpdateControls();
    }

    private void OverlayTransportClick(bool stop)
    {
        // Forwards only when the requested action matches the current state: stop only while
        // running or paused, start only while idle. For example, stop=true while idle gives false
        // == true, so the click is ignored instead of starting a run.
        if (StartButton.IsEnabled && !_closing && ((_run is { IsCompleted: false } || _paused) == stop))
            StartClick(this, new());
    }

    private async void PauseClick(object sender, RoutedEventArgs e) => await TogglePauseAsync();

    private void OverlayToggleClick(object sender, RoutedEventArgs e) => ToggleOverlay();

    private void ToggleOverlay()
    {
        if (_closing || _overlay is null) return;
        if (_overlay.Visible) _overlay.Hide();
        else _overlay.Show();
    }

    private void OverlayEditClick(object sender, RoutedEventArgs e)
    {
        // One button toggles editing: it finishes editing if active, otherwise enters it.
        if (_overlay?.Display.IsEditing == true) _overlay.Display.SetEditing(false);
        else _overlay?.Edit();
        UpdateControls();
    }

    private void OverlayResetClick(object sender, RoutedEventArgs e) => _overlay?.Reset();

    private void SubtitleFontChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes that arrive before _preferencesReady is set are ignored, so nothing is stored or
        // sent to the overlay then.
        if (!_preferencesReady) return;
        // Any manual size turns automatic sizing off; the `with` copy keeps all other preferences.
        _subtitlePreferences = _subtitlePreferences with
        {
            FontAutomatic = false,
            FontSize = e.NewValue
        };
        // A size not yet in the drop-down, such as 37, is added first so it can be selected.
        if (!SubtitleFontBox.Items.Contains(e.NewValue)) SubtitleFontBox.Items.Add(e.NewValue);
        SubtitleFontBox.SelectedItem = e.NewValue;
        _overlay?.Preferences(_subtitlePreferences);
        SaveSubtitlePreferences();
    }

    private void SetOverlayState(OverlayState state)
    {
        _overlayState = state;
        // The overlay's flag is true only when not closing or stopping and something is active: a
        // pause, a live feed or a running session.
        _overlay?.State(state, !_closing && !_stopping && (_paused || _live is not null ||
                                                           _session?.State == SessionState.Streaming),
            RemoteMode);
    }

    /// <summary>
    /// Waits for the session to end in any way, discards its exception and then always cancels the
    /// feed, so audio feeding stops whenever the session does.
    /// </summary>
    private static async Task CancelFeedOnSessionEndAsync(TranslationSession session,
        CancellationTokenSource feed)
    {
        try { await session.Completion; }
        catch (Exception) { }
        finally { feed.Cancel(); }
    }

    private async Task ReadEventsAsync(TranslationSession session)
    {
        try
        {
            // Reads until the event channel completes or the window lifetime is cancelled.
            await foreach (TranslationEvent item in session.Events.ReadAllAsync(_lifetime.Token))
            {
                // Events from a replaced session, or those arriving while closing, are drained but
                // ignored.
                if (_session != session || _closing) continue;
                // Relay progress adds audio forwarded before this run, e.g. 12000 ms earlier plus
                // 3500 ms now shows "15.5 秒".
                if (item is CaptionEvent caption)
                {
                    // Every caption is counted, but only those that _captions accepts reach the
                    // preview, overlay and history.
                    _captionEvents++;
                    if (_captions.Accept(caption))
                    {
                        CaptionPreview.Text = caption.Text;
                        CaptionKind.Text = CaptionLabel(caption.IsFinal);
                        _overlay?.Captions(_captions.Captions);
                        SetOverlayState(OverlayState.Live);
                        _overlay?.NewSubtitle(caption);
                        _historyLibrary?.Accept(caption);
                    }
                    CaptionCountLabel.Text = _captionEvents.ToString();
                }
                else if (item is RelayProgressEvent relay)
                    RelayLabel.Text = $"{(_forwardedBeforeRun + relay.ForwardedAudioMs) / 1000d:0.0} 秒";
                else if (item is ErrorEvent error)
                {
                    // An error event marks the overlay as failed but does not end the loop; later
                    // events are still read.
                    TranslationStatus.Text = BackendException.Describe(error.Code);
                    SetOverlayState(OverlayState.Failed);
                }
            }
        }
        catch
        {
            // On any failure, including lifetime cancellation, the feed is cancelled before
            // rethrowing so feeding does not outlive the reader.
            _feedCancellation?.Cancel();
            throw;
        }
    }
    private void RefreshAccountView()
    {
        AccountSnapshot? snapshot = _account?.Snapshot;
        // Balance is shown in minutes with one decimal: UsableMs 90000 / 60000 gives "1.5 分钟";
        // without a session or balance it shows "尚未登录".
        BalanceLabel.Text = snapshot?.HasSession == true && snapshot.Balance is { } balance
            ? $"{balance.UsableMs / 60_000d:0.0} 分钟"
            : "尚未登录";
        AccountEmailLabel.Text = snapshot?.User?.Email ?? "尚未登录";
        // The history owner check is started without being awaited.
        _ = EnsureHistoryOwnerAsync();
        UpdateControls();
    }

    private void UpdateControls()
    {
        // Several controls belong to the login window, so nothing is updated until it exists.
        if (_loginWindow is null) return;
        bool running = _run is { IsCompleted: false };
        bool signedIn = _account?.Snapshot.HasSession == true;
        // Uses the same gates as AccountActionAsync, plus not while the account is starting.
        bool accountActionsReady = _account is not null && !_startingAccount && !_busy && !running &&
                                   !_paused && !_closing;
        RequestCodeButton.IsEnabled = LoginButton.IsEnabled = accountActionsReady && !signedIn;
        CodeBox.IsEnabled = accountActionsReady && !signedIn;
        // The email box locks once a code has been sent.
        EmailBox.IsEnabled = accountActionsReady && !signedIn && !_codeSent;
        _loginWindow.ChangeEmailButton.IsEnabled = accountActionsReady && !signedIn;
        RenewButton.IsEnabled = accountActionsReady && signedIn;
        LogoutButton.IsEnabled = accountActionsReady;
        LogoutButton.Content = signedIn ? "退出登录" : "清除本机登录";
        AudioSourceBox.IsEnabled = DeviceBox.IsEnabled = RefreshDevicesButton.IsEnabled =
            !running && !_paused && !_busy && !_closing && !_refreshingDevices;
        // Automatic silence is offered only for the second audio source option.
        AutoSilenceBox.IsEnabled = AudioSourceBox.SelectedIndex == 1 &&
                                   !running && !_paused && !_busy && !_closing;
        StartGlyph.Text = running || _paused ? "■" : "▶";
        MainActionLabel.Text = running ? "停止字幕" : _paused ? "已暂停" : "开始字幕";
        AutomationProperties.SetName(StartButton, running || _paused ? "停止字幕" : "开始字幕");
        TargetLanguageBox.IsEnabled = ModelBox.IsEnabled = !running && !_paused && !_closing;
        // The source language is locked when the second model option is selected.
        SourceLanguageBox.IsEnabled = TargetLanguageBox.IsEnabled && ModelBox.SelectedIndex != 1;
        AccountButtonLabel.Text = signedIn ? "账户" : "登录";
        AutomationProperties.SetName(AccountButton, AccountButtonLabel.Text);
        AccountButton.IsEnabled = !_closing;
        // Enabled when it can stop (running or paused), start (usable backend and signed in) or
        // open sign-in (customer view, signed out), and nothing blocks it; _stopping keeps it
        // disabled until the run ends.
        StartButton.IsEnabled = (running || _paused || (BackendUsable && signedIn) ||
                                 (CustomerView && !signedIn)) && !_busy && !_closing && !_refreshingDevices &&
                                !_commandBusy && !_stopping;
        BackendModeBox.IsEnabled = !_startingAccount && !_busy && !running && !_paused && !_closing;
        PrivateConnectionPanel.Visibility = RemoteMode ? Visibility.Visible : Visibility.Collapsed;
        PrivateConnectButton.IsEnabled = RemoteMode && !RemoteConnectionUsable && !_busy && !running && !_paused &&
                                         !_closing;
        PrivateCancelButton.IsEnabled = _privateConnectCancellation is not null && !_closing;
        PrivateDisconnectButton.IsEnabled = RemoteMode &&
                                             (_publicConnection is not null || _privateConnection is not null ||
                                             _validationPrivateEndpoint is not null) && !_busy && !_closing;
        PublicAddressPanel.Visibility = _publicMode ? Visibility.Visible : Visibility.Collapsed;
        PublicAddressBox.IsEnabled = _publicMode && _publicConnection is null &&
                                     !_busy && !running && !_paused && !_closing;
        PrivateAccountSettingsButton.IsEnabled = !_busy && !_closing && _privateConnection is null &&
                                                 _validationPrivateEndpoint is null;
        PauseButton.Content = _paused ? "恢复" : "暂停";
        // Pause is enabled to resume a pause, or while running with a live feed or a running
        // session.
        PauseButton.IsEnabled = !_closing && !_busy && !_commandBusy && !_stopping && (_paused ||
            running && (_live is not null || _session?.State == SessionState.Streaming));
        OverlayToggleButton.Content = _overlay?.Visible == true ? "隐藏字幕窗" : "显示字幕窗";
        OverlayEditButton.Content = _overlay?.Display.IsEditing == true ? "完成调整" : "调整字幕";
        OverlayToggleButton.IsEnabled = OverlayEditButton.IsEnabled = OverlayResetButton.IsEnabled =
            !_closing && _overlay is not null;
        PauseButton.Visibility = running || _paused ? Visibility.Visible : Visibility.Collapsed;
        SignedInAccount.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedOutAccount.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountLoginButton.IsEnabled = !_closing && !running && !_paused;
        RefreshCustomerControls();
        // Here the overlay gets pause availability as its flag, whereas SetOverlayState computes
        // its own.
        _overlay?.State(_overlayState, PauseButton.IsEnabled, RemoteMode);
        // Overlay start is enabled only while idle and overlay stop only while running or paused,
        // both only when StartButton is enabled.
        _overlay?.Control.SetTransport(StartButton.IsEnabled && !running && !_paused,
            StartButton.IsEnabled && (running || _paused));
    }

    /// <summary>
    /// Known exception types keep their own messages, the two file errors get fixed hints about the
    /// local sample, and everything else gets a generic retry message.
    /// </summary>
    private static string Friendly(Exception exception) => exception switch
    {
        BackendException backend => backend.Message,
        CredentialStoreException credential => credential.Message,
        AudioCaptureException capture => capture.Message,
        SubtitleCapacityException capacity => capacity.Message,
        FileNotFoundException _ => "缺少本地模拟后台或固定样本，请先运行构建脚本。",
        InvalidDataException _ => "固定样本格式无效，需要 16 kHz 单声道 PCM16 WAV。",
        _ => "操作未完成，请检查连接或播放设备后重试。"
    };
}
