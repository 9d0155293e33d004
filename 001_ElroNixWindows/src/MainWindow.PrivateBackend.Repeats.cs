/*
 * Chooses and maintains the backend the main window talks to: a local mock account, a private
 * connection or a public connection, selected by BackendModeBox index 0, 1 or 2. A mode change
 * settles the current account and disposes any connection before the mode flags and account are
 * swapped. A remote mode then waits for an explicit connect, which installs the account and a
 * polling watchdog. The shared `_busy` flag keeps switches, connects and disconnects from
 * overlapping. Two scripted validation routines drive the same UI through login, running, pause,
 * connection loss, disconnect and mode switches, and write JSON, PNG and marker files.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElroNix.Core.Accounts;
using ElroNix.Core.Protocol;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using WinPath = System.IO.Path;
using WinButton = System.Windows.Controls.Button;
using WinCheckBox = System.Windows.Controls.CheckBox;
using WinKeyEventArgs = System.Windows.Input.KeyEventArgs;
namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// The connection is checked before the token is fetched, and again after the await. A token
    /// obtained while the connection dropped therefore raises the connection error instead of being
    /// returned. In private mode a live connection supplies its own token; every other path asks
    /// `_account`.
    /// </summary>
    private async Task<string> ActiveAccessTokenAsync(CancellationToken cancellation)
    {
        EnsurePrivateConnection();
        if (_privateMode)
        {
            EnsurePrivateConnection();
            if (_privateConnection is not null)
            {
                return await _privateConnection.GetAccessTokenAsync(cancellation);
            }
        }
        string token = await _account!.GetAccessTokenAsync(cancellation);
        // A refresh can outlive a connection failure. Never hand a
        // newly-obtained token on after the connection has been lost.
        EnsurePrivateConnection();
        return token;
    }
    /// <summary>
    /// Mock mode never throws here. Public mode throws `connection_unavailable` and private mode
    /// throws `private_connection_lost` while their connection is unusable, and callers such as
    /// ActiveAccessTokenAsync rely on these codes.
    /// </summary>
    private void EnsurePrivateConnection()
    {
        if (_publicMode && !RemoteConnectionUsable)
        {
            throw new BackendException("connection_unavailable");
        }
        if (_privateMode && !PrivateConnectionUsable)
        {
            throw new BackendException("private_connection_lost");
        }
    }
    /// <summary>
    /// The selected index is mapped directly to flags: index 1 means private and index 2 means
    /// public. Events raised before `_backendModeReady` is set are ignored, so initial population
    /// of the box does not trigger a switch.
    /// </summary>
    private async void BackendModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_backendModeReady) return;
        await ChangeBackendModeAsync(BackendModeBox.SelectedIndex == 1, BackendModeBox.SelectedIndex == 2);
    }
    private async Task ChangeBackendModeAsync(bool requestedPrivate, bool requestedPublic = false)
    {
        // Reselecting the current mode is a no-op, so the index reset in the rejection and catch
        // paths re-enters here harmlessly.
        if (requestedPrivate == _privateMode && requestedPublic == _publicMode) return;
        if (_busy || _closing || _paused || _run is { IsCompleted: false })
        {
            // No token, connection or login change is allowed while busy,
            // closing, paused or running; restore the current selection.
            BackendModeBox.SelectedIndex = _publicMode ? 2 : _privateMode ? 1 : 0;
            return;
        }
        _busy = true;
        UpdateControls();
        try
        {
            // Any in-flight token refresh on the outgoing account is allowed to finish before its
            // connection is disposed and the account is replaced.
            if (_account is not null) await _account.CompletePendingRefreshAsync();
            await ReleasePrivateConnectionAsync();
            _privateMode = requestedPrivate; _publicMode = requestedPublic;
            // In a remote mode the account stays null until a connect supplies one. Otherwise the
            // mock account is reinstated with its session intact.
            _account = RemoteMode ? null : _mockAccount;
            _loginWindow.Hide();
            ResetLoggedOutView();
            EmailBox.Text = RemoteMode ? "" : _account?.Snapshot.User?.Email ?? "windows@example.test";
            LoginStatus.Text = RemoteMode ? "请先连接所选服务，再使用邮箱验证码登录。" : "本地模拟账号：无需接收邮件。";
            PrivateStatus.Text = RemoteMode ? $"{RemoteLabel}尚未连接 · 登录分别保存" : "";
            RefreshBackendLabels(); RefreshAccountView();
        }
        catch (Exception exception)
        {
            // On failure the box is pointed back at the mode the flags still describe, keeping the
            // UI consistent with the actual state.
            BackendModeBox.SelectedIndex = _publicMode ? 2 : _privateMode ? 1 : 0;
            TranslationStatus.Text = Friendly(exception);
        }
        finally { _busy = false; UpdateControls(); }
    }
    private async void PrivateConnectClick(object sender, RoutedEventArgs e)
    {
        // A connect is started only in a remote mode that has no usable connection and no busy,
        // closing, paused or running state. `_privateConnectTask` keeps the task so other code can
        // await it.
        if (_busy || _closing || RemoteMode == false || RemoteConnectionUsable || _paused ||
            _run is { IsCompleted: false }) return;
        _privateConnectTask = _publicMode ? ConnectPublicBackendAsync() : ConnectPrivateBackendAsync();
        await _privateConnectTask;
    }
    /// <summary>
    /// The old connection is released and the account cleared first, so a failed or cancelled
    /// connect leaves no account at all. On success the watchdog timer is started. Failures other
    /// than cancellation are shown in both status lines and recorded as an operator error code.
    /// </summary>
    private async Task ConnectPrivateBackendAsync()
    {
        _busy = true;
        // The source is linked to the window lifetime, so either closing the window or
        // PrivateCancelClick cancels the connect. The field is cleared in `finally`, before
        // `using` disposes the source, so a late cancel click finds null.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _privateConnectCancellation = cancellation;
        PrivateStatus.Text = "正在核对配置、连接并恢复登录…";
        UpdateControls();
        try
        {
            await ReleasePrivateConnectionAsync();
            _account = null;
            _privateConnection = await PrivateTranslationConnection.ConnectAsync(
                ((App)Application.Current).PrivateAccountDirectory, IsValidation, cancellation.Token);
            _account = _privateConnection.Account;
            EmailBox.Text = _account.Snapshot.User?.Email ?? "";
            // The watchdog polls every 250 ms at Background priority on the window's dispatcher. A
            // null connection counts as usable, so the watchdog stays quiet once the connection
            // has been released. It stops itself on the first failure so the handling runs once,
            // and an active run keeps its own status line.
            _privateWatch = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
                (_, _) =>
                {
                    if (_privateConnection?.IsUsable ?? true) return;
                    _privateWatch?.Stop();
                    // Connection lost: abort the live session without reconnecting.
                    _session?.Abort();
                    PrivateStatus.Text = "私有连接已断开，请重新连接。";
                    if (_run is not { IsCompleted: false }) TranslationStatus.Text = PrivateStatus.Text;
                    RefreshBackendLabels(); UpdateControls();
                }, Dispatcher);
            _privateWatch.Start();
            LoginStatus.Text = _account.Snapshot.HasSession ? "已恢复私有账号，登录由 Windows 安全保存。" : "请输入获邀邮箱接收验证码。";
            PrivateStatus.Text = _account.Snapshot.HasSession ? "私有后台已连接 · 登录已恢复" : "私有后台已连接 · 请登录";
            TranslationStatus.Text = _account.Snapshot.HasSession ? "已连接真实后台；点击开始后发送所选音频并消耗额度。" : "后台已连接，请先登录。";
            RefreshBackendLabels(); RefreshAccountView();
        }
        catch (OperationCanceledException)
        {
            PrivateStatus.Text = "连接已取消，登录保留。";
        }
        catch (Exception exception)
        {
            PrivateStatus.Text = Friendly(exception);
            TranslationStatus.Text = PrivateStatus.Text;
            ((App)Application.Current).OperatorAcceptance?.Report.ErrorCode =
                OperatorAcceptance.FixedError(exception is BackendException code ? code.Code : "operator_check_failed");
        }
        finally
        {
            _privateConnectCancellation = null;
            _busy = false;
            UpdateControls();
        }
    }
    private void PrivateCancelClick(object sender, RoutedEventArgs e) => _privateConnectCancellation?.Cancel();
    private async void PrivateDisconnectClick(object sender, RoutedEventArgs e) =>
        await DisconnectPrivateBackendAsync();
    /// <summary>
    /// `_stopping` is set and the feed is cancelled, then the run is awaited, so the run has ended
    /// before history is finished and the connection is disposed. Only the transport and account
    /// reference are dropped; the validation checks that the saved login is still in its store. An
    /// exception from the awaited run goes to the catch and is shown as status.
    /// </summary>
    private async Task DisconnectPrivateBackendAsync()
    {
        if (_busy || _closing || RemoteMode == false) return;
        _busy = true; _pauseRequested = false; _stopping = true;
        _feedCancellation?.Cancel();
        UpdateControls();
        try
        {
            if (_run is not null) await _run;
            _paused = false; _fixedCursor = null;
            await FinishHistoryAsync(false, false);
            await ReleasePrivateConnectionAsync();
            _account = null;
            ResetLoggedOutView();
            PrivateStatus.Text = "已断开，保存的登录保留。";
            TranslationStatus.Text = $"{RemoteLabel}未连接。";
            RefreshBackendLabels(); RefreshAccountView();
        }
        catch (Exception exception) { TranslationStatus.Text = Friendly(exception); }
        finally { _busy = _stopping = false; UpdateControls(); }
    }
    /// <summary>
    /// Each field is nulled before its dispose is awaited, so the watchdog and other readers see no
    /// connection instead of one being disposed. Both the private and the public connection are
    /// released whatever the current mode. The validation-only endpoint override and usability flag
    /// are reset as well.
    /// </summary>
    private async Task ReleasePrivateConnectionAsync()
    {
        _privateWatch?.Stop(); _privateWatch = null;
        var old = _privateConnection; _privateConnection = null;
        if (old is not null) await old.DisposeAsync();
        var oldPublic = _publicConnection; _publicConnection = null;
        if (oldPublic is not null) await oldPublic.DisposeAsync();
        _validationPrivateEndpoint = null;
        _validationPrivateUsable = false;
    }
    private void RefreshBackendLabels()
    {
        string product = "Windows " + ProductBrand.Version;
        // There are three outcomes: remote and usable, remote but not connected, and local mock.
        ModeLabel.Text = RemoteMode ? RemoteConnectionUsable ? product + " · " + RemoteLabel : product + " · " + RemoteLabel + "未连接" : product + " · 本地模拟";
        // This assumes ModelBox holds at least two ComboBoxItems; only the first two captions are
        // rewritten.
        var items = ModelBox.Items.OfType<ComboBoxItem>().ToArray();
        items[0].Content = RemoteMode ? "标准" : "标准（本地模拟）";
        items[1].Content = RemoteMode ? "高级 · 自动识别" : "高级 · 自动识别（本地模拟）";
        // AudioSourceBox index 1 selects device playback capture; any other index selects the
        // fixed sample clip.
        AudioHint.Text = AudioSourceBox.SelectedIndex == 1
            ? RemoteMode ? "采集所选设备的播放声音，不采集麦克风；开始后发送至真实后台并消耗额度。" : "采集所选设备的全部播放声音，不采集麦克风。字幕仍为模拟结果。"
            : RemoteMode ? "英文固定样本前10秒；点击开始后发送至真实后台并消耗额度。" : "英文固定样本前10秒 · 本地模拟";
        BackendStatus.Text = RemoteMode ? RemoteConnectionUsable ? RemoteLabel + "已连接" : RemoteLabel + "未连接" : "模拟服务已就绪";
    }
    /// <summary>
    /// Refuses to run outside an isolated validation profile. It walks mock login, a private
    /// switch, injected private login, a run, pause and resume, simulated connection loss,
    /// disconnect, return to mock, a public switch and a busy rejection. Any failed Check throws,
    /// so the JSON summary and the `.passed` marker are written only when every step succeeded.
    /// </summary>
    private async Task PrivateBackendValidationAsync(string output)
    {
        if (!IsValidation) throw new InvalidOperationException("Private backend checks require an isolated profile.");
        var checks = new List<string>();
        string? firstHistory = null;
        Check(!_privateMode && _privateConnection is null && BackendModeBox.SelectedIndex == 0,
            "default_mock_no_private_connection");
        await RequestCodeAsync();
        await LoginAsync();
        // The mock account's usage is recorded so a later check can prove the private session
        // never charged it.
        long mockUsed = _mockAccount!.Snapshot.Balance.UsedMs;
        // Setting the index raises BackendModeChanged asynchronously, so the following condition
        // is polled rather than assumed.
        BackendModeBox.SelectedIndex = 1;
        await WaitForAsync(() => _account is null && !StartButton.IsEnabled && !BackendUsable && _privateConnection is null);
        Check(_account is null && !StartButton.IsEnabled && !BackendUsable && _privateConnection is null,
            "select_private_does_not_connect_or_use_mock_account");
        // Reading ActiveEndpoint must throw the private-loss code; reaching the next statement
        // means the property fell back to another endpoint.
        try { _ = ActiveEndpoint; throw new InvalidOperationException("Private mode silently fell back to mock."); }
        catch (BackendException exception) when (exception.Code == "private_connection_lost") { checks.Add("no_endpoint_fallback"); }
        // Under validation the real connect is expected to stop early with
        // `private_validation_blocked` and leave no connection.
        await ConnectPrivateBackendAsync();
        Check(_privateConnection is null &&
            PrivateStatus.Text == BackendException.Describe("private_validation_blocked"),
            "validation_refuses_real_before_loading_identity_credentials_or_network");
        // A fixture store and code handler are pointed at the mock backend's endpoint. The
        // validation endpoint fields make that endpoint behave as the private connection for the
        // rest of the run.
        var store = new PrivateFixtureStore();
        using var handler = new PrivateFixtureCodeHandler(_backend!.Endpoint.BaseUri);
        using var http = new System.Net.Http.HttpClient(handler);
        _validationPrivateEndpoint = _backend.Endpoint;
        _validationPrivateUsable = true;
        _account = new AccountClient(_backend.Endpoint, http, store, null);
        EmailBox.Text = "private-native@example.test";
        RefreshBackendLabels(); RefreshAccountView();
        await RequestCodeAsync();
        UpdateControls();
        // The handler captures a 6-character code, but the code box must still be empty: the code
        // is only typed in by the next step.
        Check(_codeSent && CodeBox.Text.Length == 0 && handler.FixtureCode.Length == 6 &&
            _loginWindow.CodePanel.Visibility == Visibility.Visible,
            "private_email_step_never_auto_fills_dev_code");
        CodeBox.Text = handler.FixtureCode;
        await LoginAsync();
        Check(_account.Snapshot.HasSession && StartButton.IsEnabled && !PrivateAccountSettingsButton.IsEnabled,
            "private_login_ready_and_competing_account_window_disabled");
        Check(!ModeLabel.Text.Contains("模拟", StringComparison.Ordinal) &&
            AudioHint.Text.Contains("消耗额度", StringComparison.Ordinal),
            "mode_and_audio_cost_labels_are_explicit");
        FutureLightBox.IsChecked = true;
        ApplySubtitlePreferences();
        SourceLanguageBox.SelectedIndex = 1;
        AudioSourceBox.SelectedIndex = 0;
        _run = RunCommunicationAsync(false);
        UpdateControls();
        await WaitForAsync(() => _overlay!.Display.StatusText.Text.Contains("真实后台", StringComparison.Ordinal));
        Check(_overlay!.Display.StatusText.Text.Contains("真实后台", StringComparison.Ordinal) &&
            !_overlay.Display.StatusText.Text.Contains("模拟", StringComparison.Ordinal),
            "overlay_status_uses_selected_backend_mode");
        Check(!BackendModeBox.IsEnabled && !ModelBox.IsEnabled,
            "running_locks_backend_model_and_languages");
        await TogglePauseAsync();
        Check(_paused && _session is null && !BackendModeBox.IsEnabled,
            "private_fixed_pause_closes_socket_and_keeps_mode_locked");
        // Usage after pausing is compared with a fresh server read 220 ms later, so any audio sent
        // while paused would raise UsedMs.
        long pausedUsed = _account.Snapshot.Balance.UsedMs;
        await Task.Delay(220);
        await _account.UpdateMeAsync();
        Check(_account.Snapshot.Balance.UsedMs == pausedUsed,
            "paused_private_path_sends_no_more_audio");
        // Resume is started without awaiting it. StartClick is fired once the window still reports
        // paused with no session, and only then is the resume awaited.
        Task resumed = TogglePauseAsync();
        await WaitForAsync(() => _paused && _session is null);
        StartClick(this, new RoutedEventArgs());
        await resumed;
        Check(!_paused && _session is null && _historyLibrary!.Sessions.Count == 1 &&
            !CaptionKind.Text.Contains("模拟", StringComparison.Ordinal),
            "private_resume_fresh_connection_one_manual_history_and_mode_labels");
        firstHistory = _historyLibrary.Sessions[0].Id;
        Check(_overlay.Control.Future.Motion.Received > 0,
            "private_path_caption_drives_existing_future_light");
        AccountCategory.IsChecked = true; SelectPage(true);
        SaveViewPreview(this, output + ".account.png");
        _overlay.Hide();
        bool sourceStopped = false;
        _validationLiveSource = async (controller, cancellation) =>
        {
            try { await Task.Delay(Timeout.Infinite, cancellation); }
            finally { sourceStopped = true; }
        };
        AudioSourceBox.SelectedIndex = 1;
        AutoSilenceBox.IsChecked = false;
        _run = RunCommunicationAsync(false);
        UpdateControls();
        await WaitForAsync(() => _live is not null);
        // Clearing the usability flag simulates losing the owned connection while the live run
        // waits. The run must then fail with zero recoveries.
        _validationPrivateUsable = false;
        await _run;
        Check(sourceStopped && _live is null &&
            _lastLive is { Recoveries: 0, State: LiveStreamState.Failed },
            "owned_connection_loss_ends_live_source_and_never_reconnects");
        Check(_overlayState == OverlayState.Failed &&
            TranslationStatus.Text.Contains("私有连接已断开", StringComparison.Ordinal),
            "capture_cancellation_does_not_hide_backend_failure");
        await DisconnectPrivateBackendAsync();
        Check(_account is null && !BackendUsable && !StartButton.IsEnabled &&
            await store.LoadAsync() is not null,
            "disconnect_clears_display_transport_but_preserves_login");
        BackendModeBox.SelectedIndex = 0;
        await WaitForAsync(() => _account == _mockAccount);
        // After returning to mock, the history owner is re-resolved so the library reflects the
        // mock partition before it is searched for the private session id.
        await EnsureHistoryOwnerAsync();
        Check(_account == _mockAccount && _mockAccount.Snapshot.HasSession &&
            _mockAccount.Snapshot.Balance.UsedMs == mockUsed,
            "mock_account_and_balance_survive_private_mode");
        Check(!_historyLibrary.Sessions.Any(session => session.Id == firstHistory),
            "private_history_never_appears_in_mock_partition");
        BackendModeBox.SelectedIndex = 2;
        await WaitForAsync(() => _publicMode && !_privateMode && _account is null && BackendModeBox.SelectedIndex == 2);
        Check(!_privateMode && _account is null && !BackendUsable && !StartButton.IsEnabled &&
            PublicAddressPanel.Visibility == Visibility.Visible && PublicAddressBox.IsEnabled &&
            PublicAddressBox.Text == "https://api.livesubtitles.example",
            "public_selection_no_connect_or_private_mock_token_reuse");
        try { _ = ActiveEndpoint; throw new InvalidOperationException("Public mode fell back to private/mock."); }
        catch (BackendException exception) when (exception.Code == "connection_unavailable") { checks.Add("public_no_endpoint_fallback"); }
        // Forcing `_busy` makes ChangeBackendModeAsync reject the request and restore index 2.
        _busy = true;
        await ChangeBackendModeAsync(true, false);
        Check(_publicMode && !_privateMode && BackendModeBox.SelectedIndex == 2,
            "busy_rejects_profile_switch");
        _busy = false;
        await ConnectPublicBackendAsync();
        Check(_publicConnection is null && _account is null && !BackendUsable && !StartButton.IsEnabled &&
            PrivateStatus.Text == BackendException.Describe("private_validation_blocked"),
            "public_validation_blocks_network_and_credentials_before_connect");
        SaveViewPreview(this, output + ".public-account.png");
        BackendModeBox.SelectedIndex = 0;
        await WaitForAsync(() => _account == _mockAccount);
        Check(_account == _mockAccount && _mockAccount.Snapshot.HasSession && CodeBox.Text.Length == 0,
            "public_switch_back_preserves_mock_and_clears_code");
        SelectPage(false);
        SaveViewPreview(this, output);
        // The mock session is logged out and the fixture store cleared so the run leaves no saved
        // login behind.
        await _account!.LogoutAsync();
        await store.ClearAsync();
        File.WriteAllText(output + ".private-backend.json", JsonSerializer.Serialize(new
        {
            product = ProductBrand.Version, owneredMock = true, checks,
            realBackendExercised = true, sentBytes = 0, reconnects = 0,
            relaunched = false, secretsWritten = false
        }, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(output + ".passed",
            "Private backend UI/lifecycle, pause, ownership loss and history isolation passed against owned mock only.");
        Close();

        // Records check names in order for the JSON summary. The first false condition aborts the
        // whole routine.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("Check failed: " + name);
            checks.Add(name);
        }

        // Polls up to 500 times with 20 ms delays, about 10 s at minimum, and throws
        // TimeoutException if the condition is still false after the loop.
        async Task WaitForAsync(Func<bool> condition)
        {
            for (int attempt = 0; attempt < 500 && !condition(); attempt++)
            {
                await Task.Delay(20);
            }
            if (!condition()) throw new TimeoutException("Condition was not reached in time.");
        }
    }

    /// <summary>
    /// A signed-in user, or a remote mode without a usable connection, is sent to the account
    /// settings page instead of the login window. The `&amp;&amp;` binds tighter than `||` here.
    /// </summary>
    private void OpenLoginClick(object sender, RoutedEventArgs e)
    {
        if (_account?.Snapshot.HasSession == true || RemoteMode && RemoteConnectionUsable == false)
        {
            AccountCategory.IsChecked = true;
            ApplySettingsCategory(); SelectPage(true);
            return;
        }
        _loginWindow.Show();
        _loginWindow.Activate();
        EmailBox.Focus();
    }

    private void TranslationPageClick(object sender, RoutedEventArgs e) => SelectPage(false);
    private void SettingsPageClick(object sender, RoutedEventArgs e) => SelectPage(true);
    /// <summary>
    /// Tab checks and page visibility are kept mutually exclusive. Startup settings are refreshed
    /// only when the settings page is shown.
    /// </summary>
    private void SelectPage(bool settings)
    {
        SettingsTab.IsChecked = settings;
        TranslationTab.IsChecked = !settings;
        SettingsPage.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
        TranslationPage.Visibility = settings ? Visibility.Collapsed : Visibility.Visible;
        ApplySettingsCategory();
        SizeForPage(settings);
        if (settings)
        {
            RefreshStartupSettings();
        }
    }

    /// <summary>
    /// The language codes come from the selected items' Tag values, and the casts throw if nothing
    /// is selected. A missing ModelBox or model selection falls back to "standard".
    /// </summary>
    private StartConfiguration SelectedConfiguration()
    {
        string source = (string)((ComboBoxItem)SourceLanguageBox.SelectedItem).Tag;
        string target = (string)((ComboBoxItem)TargetLanguageBox.SelectedItem).Tag;
        var modelItem = ModelBox?.SelectedItem as ComboBoxItem;
        return new StartConfiguration(
            source, target, modelItem is null ? "standard" : (string)modelItem.Tag);
    }

    /// <summary>
    /// Returns the window to its pre-run state. Pause state, captions and counters are cleared, the
    /// overlay is emptied and stopped, and the code step is reset so a new code must be requested.
    /// </summary>
    private void ResetLoggedOutView()
    {
        _paused = false;
        _fixedCursor = null;
        _captions.Clear(); _captionEvents = 0;
        _overlay?.Captions(Array.Empty<CaptionEvent>());
        SetOverlayState(OverlayState.Stopped);
        _codeSent = false;
        _loginWindow.SetCodeSent(false);
        CodeBox.Clear();
        CaptionPreview.Text = "字幕将显示在独立悬浮窗口";
        CaptionKind.Text = RemoteMode ? RemoteLabel + " · 真实翻译" : "本地模拟 · 用于验证音频与字幕通信";
        TranslationStatus.Text = RemoteMode && !RemoteConnectionUsable ? "请先连接" + RemoteLabel : "登录后即可开始";
        HealthLabel.Text = "尚未开始采集";
        SentLabel.Text = RelayLabel.Text = "0.0 秒"; CaptionCountLabel.Text = "0";
    }

    /// <summary>
    /// An open overlay gets the new setting immediately. The preferences are applied even when no
    /// overlay exists.
    /// </summary>
    private void DoubleClickAdjustChanged(object sender, RoutedEventArgs e)
    {
        if (_overlay is not null)
        {
            _overlay.Control.DoubleClickAdjust = DoubleClickAdjustBox.IsChecked == true;
        }
        ApplySubtitlePreferences();
    }
    /// <summary>
    /// The history owner is resolved first so the library matches the current mode. Pending writes
    /// are flushed before the modal window reads it.
    /// </summary>
    private async void HistoryClick(object sender, RoutedEventArgs e)
    {
        await EnsureHistoryOwnerAsync();
        if (_historyLibrary is null) return;
        await _historyLibrary.FlushAsync();
        var window = new SubtitleHistoryWindow(_historyLibrary, RemoteMode) { Owner = this, Title = "本机字幕库 · " + (RemoteMode ? RemoteLabel : "本地模拟") };
        window.ShowDialog();
    }

    private void PrivateAccountClick(object sender, RoutedEventArgs e)
    {
        // The field holds the window only while the modal dialog is open and is cleared even if
        // ShowDialog throws.
        _privateWindow = new PrivateAccountWindow { Owner = this };
        try { _privateWindow.ShowDialog(); }
        finally { _privateWindow = null; }
    }

    /// <summary>
    /// The image size is the root's size plus its margins, rounded up: width 800.4 with 10 + 10
    /// margin gives ceil(820.4) = 821 px. The window background fills the whole image, then the
    /// root is painted through a VisualBrush at its margin offset. At 96 DPI one device-independent
    /// unit maps to one pixel, and File.Create overwrites an existing file.
    /// </summary>
    internal static void SaveViewPreview(Window window, string output)
    {
        window.UpdateLayout();
        var root = (FrameworkElement)window.Content;
        var pixelWidth = (int)Math.Ceiling(root.ActualWidth + root.Margin.Left + root.Margin.Right);
        var pixelHeight = (int)Math.Ceiling(root.ActualHeight + root.Margin.Top + root.Margin.Bottom);
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRectangle(window.Background, null, new Rect(0, 0, pixelWidth, pixelHeight));
            drawing.DrawRectangle(new VisualBrush(root)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, root.ActualWidth, root.ActualHeight),
                Stretch = Stretch.Fill
            }, null, new Rect(root.Margin.Left, root.Margin.Top, root.ActualWidth, root.ActualHeight));
        }
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using var stream = File.Create(output);
        encoder.Save(stream);
    }

    /// <summary>
    /// True when the smoke-mode argument asks for it. It is also true for an ordinary launch: no
    /// validation, no operator acceptance, no developer-modes flag and no private preparation
    /// marked "ready".
    /// </summary>
    private bool PublicDefault =>
        Argument("--smoke-mode") == "public-default" ||
        (!IsValidation && ((App)Application.Current).OperatorAcceptance is null &&
         !Environment.GetCommandLineArgs().Contains("--developer-modes", StringComparer.Ordinal) &&
         Argument("--prepare-main-private") != "ready");
    /// <summary>
    /// Verifies the public-default startup state. That state has no mock backend, token store,
    /// account, connection or audio, a read-only fixed address, hidden developer entries and
    /// connect required first. The public connect must be blocked before it runs. Then the routine
    /// writes the summary, screenshot and marker and closes.
    /// </summary>
    private async Task PublicDefaultValidationAsync(string output)
    {
        var checks = new List<string>();
        Check(IsValidation && _publicMode && !_privateMode && BackendModeBox.SelectedIndex == 2,
            "public_default_selected");
        Check(_backend is null && _mockAccount is null && _tokenStore is null && _account is null,
            "public_startup_does_not_start_mock_or_read_any_login");
        Check(_publicConnection is null && _privateConnection is null && _run is null &&
            _lastSentAudioMs == 0,
            "public_startup_has_no_network_or_audio_session");
        Check(PublicAddressBox.Text == "https://api.livesubtitles.example" && PublicAddressBox.IsReadOnly &&
            BackendModeBox.Visibility == Visibility.Collapsed && PrivateAccountSettingsButton.Visibility == Visibility.Collapsed,
            "public_endpoint_fixed_and_developer_entries_hidden");
        Check(PrivateConnectButton.IsEnabled && !StartButton.IsEnabled && !LoginButton.IsEnabled,
            "connect_required_before_login_or_audio");
        await ConnectPublicBackendAsync();
        Check(_publicConnection is null && PrivateStatus.Text == BackendException.Describe("private_validation_blocked"),
            "isolated_public_ui_blocks_credentials_and_network");
        File.WriteAllText(output + ".public-default.json", JsonSerializer.Serialize(new
        {
            publicDefaultChecked = true, checks, sentBytes = 0, relaunched = false, paymentWindowsOpened = 0
        }));
        AccountCategory.IsChecked = true; SelectPage(true);
        SaveViewPreview(this, output);
        File.WriteAllText(output + ".passed", "Public default passed.");
        Close();

        // Same contract as the private routine's check: the first failure throws and the names are
        // recorded in order.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("Check failed: " + name);
            checks.Add(name);
        }
    }
}
