/*
 * Manages the main window's link to a private translation backend, along with the
 * backend-dependent labels, page switching, the login and history windows, PNG snapshots of the
 * view and a scripted self-check. Connecting and disconnecting both set _busy and call
 * UpdateControls in their finally blocks, so controls stay locked while either is running. Both
 * first release every remote transport through ReleasePrivateConnectionAsync, so only one
 * connection is alive at a time. The self-check drives the real UI handlers in a fixed order,
 * asserting state after each step, and ends by writing a JSON summary and a passed marker next to
 * the output path.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ElroNix.Core.Accounts;
using ElroNix.Core.Audio;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Development;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Audio.Windows;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using MediaPoint = System.Windows.Point;
using MediaRect = System.Windows.Rect;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaces any current remote connection with a new private one. The linked token source lets
    /// either the app lifetime or the Cancel button abort the connect. Status texts are chosen by
    /// whether the stored login was restored (HasSession).
    /// </summary>
    private async Task ConnectPrivateBackendAsync()
    {
        _busy = true;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Stored so PrivateCancelClick can reach it. The finally clears the field before the using
        // disposes the source, so a late Cancel click finds null instead of a disposed source.
        _privateConnectCancellation = cancellation;
        PrivateStatus.Text = "正在核对配置、连接并恢复登录…";
        UpdateControls();
        try
        {
            // Old transports are disposed and _account is cleared before connecting, so a failed
            // ConnectAsync leaves no stale account pointing at a released connection.
            await ReleasePrivateConnectionAsync();
            _account = null!;
            _privateConnection = await PrivateTranslationConnection.ConnectAsync(
                ((App)Application.Current).PrivateAccountDirectory, IsValidation, profile => new CredentialTokenStore(profile), cancellation.Token);
            _account = _privateConnection.Account;
            EmailBox.Text = _account.Snapshot.User?.Email ?? "";
            // Polls every 250 ms at background priority. It does nothing while the connection is
            // usable, or once the field is null after release. When the connection becomes
            // unusable, the timer stops itself, aborts the session and shows the disconnect text.
            // TranslationStatus is overwritten only when no run is active, so a running run can
            // report its own failure.
            _privateWatch = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) =>
            {
                if (_privateConnection?.IsUsable ?? true) return;
                _privateWatch?.Stop();
                _session?.Abort();
                PrivateStatus.Text = "私有连接已断开，请重新连接。";
                if (_run is null || _run.IsCompleted) TranslationStatus.Text = PrivateStatus.Text;
                RefreshBackendLabels();
                UpdateControls();
            }, Dispatcher);
            _privateWatch.Start();
            LoginStatus.Text = _account.Snapshot.HasSession ? "已恢复私有账号，登录由 Windows 安全保存。" : "请输入获邀邮箱接收验证码。";
            PrivateStatus.Text = _account.Snapshot.HasSession ? "私有后台已连接 · 登录已恢复" : "私有后台已连接 · 请登录";
            TranslationStatus.Text = _account.Snapshot.HasSession ? "已连接真实后台；点击开始后发送所选音频并消耗额度。" : "后台已连接，请先登录。";
            RefreshBackendLabels();
            RefreshAccountView();
        }
        catch (OperationCanceledException)
        {
            // Only the connection attempt is abandoned; the saved login is left untouched, as the
            // message says.
            PrivateStatus.Text = "连接已取消，登录保留。";
        }
        catch (Exception exception)
        {
            PrivateStatus.Text = Friendly(exception);
            TranslationStatus.Text = PrivateStatus.Text;
            // During an operator acceptance run, the failure is recorded as a fixed error code:
            // the backend's own code for a BackendException, otherwise "operator_check_failed".
            var acceptance = ((App)Application.Current).OperatorAcceptance;
            if (acceptance is not null)
                acceptance.Report.ErrorCode = OperatorAcceptance.FixedError(exception is BackendException failure ? failure.Code : "operator_check_failed");
        }
        finally { _privateConnectCancellation = null; _busy = false; UpdateControls(); }
    }

    /// <summary>
    /// This has an effect only while ConnectPrivateBackendAsync is running; at any other time the
    /// field is null.
    /// </summary>
    private void PrivateCancelClick(object sender, RoutedEventArgs e) => _privateConnectCancellation?.Cancel();
    private async void PrivateDisconnectClick(object sender, RoutedEventArgs e) => await DisconnectPrivateBackendAsync();

    /// <summary>
    /// Returns early when busy, closing or not in remote mode. It cancels the feed and sets
    /// _stopping so the running communication task ends, then waits for that task before finishing
    /// history and releasing connections, so the run never touches a released connection. The saved
    /// login survives.
    /// </summary>
    private async Task DisconnectPrivateBackendAsync()
    {
        if (_busy || _closing || !RemoteMode) return;
        _busy = true; _pauseRequested = false; _stopping = true;
        _feedCancellation?.Cancel();
        UpdateControls();
        try
        {
            if (_run is not null) await _run;
            _paused = false; _fixedCursor = null;
            // Runs while _account is still set; it is cleared only after the connections are
            // released.
            await FinishHistoryAsync(false, false);
            await ReleasePrivateConnectionAsync();
            _account = null!;
            ResetLoggedOutView();
            PrivateStatus.Text = "已断开，保存的登录保留。";
            TranslationStatus.Text = RemoteLabel + "未连接。";
            RefreshBackendLabels();
            RefreshAccountView();
        }
        catch (Exception exception) { TranslationStatus.Text = Friendly(exception); }
        finally { _busy = _stopping = false; UpdateControls(); }
    }

    /// <summary>
    /// The watch timer is stopped first so it cannot react to the half-released state. Each field
    /// is set to null before its DisposeAsync is awaited, so code that runs during the await sees
    /// no connection rather than one that is being disposed. The self-check endpoint and its usable
    /// flag are cleared as well.
    /// </summary>
    private async Task ReleasePrivateConnectionAsync()
    {
        _privateWatch?.Stop();
        _privateWatch = null;
        var previous = _privateConnection;
        _privateConnection = null;
        if (previous is not null) await previous.DisposeAsync();
        var publicPrevious = _publicConnection;
        _publicConnection = null;
        if (publicPrevious is not null) await publicPrevious.DisposeAsync();
        if (_validationPublicConnection is { } validation)
        {
            _validationPublicConnection = null;
            await validation.DisposeAsync();
        }
        _validationPrivateEndpoint = null;
        _validationPrivateUsable = false;
    }
    private void RefreshBackendLabels()
    {
        // The customer view shows only the version and a short hint, without backend state, and
        // returns before the detailed labels are set.
        if (CustomerView) { ModeLabel.Text = "Windows " + ProductBrand.Version; AudioHint.Text = AudioSourceBox.SelectedIndex == 1 ? "采集所选设备的播放声音，不采集麦克风。" : "播放固定英文样本，时长10秒。"; return; }
        var version = "Windows " + ProductBrand.Version;
        // Nested conditional: remote and usable gives "version · label", remote and unusable
        // appends the not-connected suffix, and otherwise the label shows local simulation.
        ModeLabel.Text = RemoteMode ? RemoteConnectionUsable ? version + " · " + RemoteLabel : version + " · " + RemoteLabel + "未连接" : version + " · 本地模拟";
        // Index 1 is device playback capture; any other index is the fixed 10-second English
        // sample. In remote mode the hints add that audio is sent and consumes quota.
        AudioHint.Text = AudioSourceBox.SelectedIndex == 1
            ? (RemoteMode ? "采集所选设备的播放声音，不采集麦克风；开始后发送至真实后台并消耗额度。" : "采集所选设备的全部播放声音，不采集麦克风。字幕仍为模拟结果。")
            : (RemoteMode ? "英文固定样本前10秒；点击开始后发送至真实后台并消耗额度。" : "英文固定样本前10秒 · 本地模拟");
        BackendStatus.Text = RemoteMode ? RemoteConnectionUsable ? RemoteLabel + "已连接" : RemoteLabel + "未连接" : "模拟服务已就绪";
    }

    /// <summary>
    /// Runs only in an isolated validation profile. Each require throws with its check name, so the
    /// first failed step ends the run. Steps that expect a specific BackendException record their
    /// names in checks, and the list is written to the JSON summary.
    /// </summary>
    private async Task PrivateBackendValidationAsync(string output)
    {
        if (!IsValidation) throw new InvalidOperationException("Private backend checks require an isolated profile.");
        var checks = new List<string>();
        static void require(bool condition, string check) { if (!condition) throw new InvalidOperationException("Private backend validation failed: " + check); }

        require(!_privateMode && _privateConnection is null && BackendModeBox.SelectedIndex == 0, "default_mock_no_private_connection");
        await RequestCodeAsync(); await LoginAsync();
        // The mock balance is recorded here and compared again after returning from the private
        // and public modes.
        var mockUsed = _mockAccount.Snapshot.Balance.UsedMs;
        BackendModeBox.SelectedIndex = 1;
        await WaitForAsync(() => _account is null && !StartButton.IsEnabled && !BackendUsable && _privateConnection is null);
        require(_account is null && !StartButton.IsEnabled && !BackendUsable && _privateConnection is null, "select_private_does_not_connect_or_use_mock_account");
        // Reading ActiveEndpoint must throw BackendException "private_connection_lost". The
        // InvalidOperationException thrown inside the try does not match the filter, so reaching
        // it fails the whole check.
        try { _ = ActiveEndpoint; throw new InvalidOperationException("Private mode silently fell back to mock."); }
        catch (BackendException failure) when (failure.Code is "private_connection_lost") { checks.Add("no_endpoint_fallback"); }
        // In validation mode a real connect must be refused with the "private_validation_blocked"
        // status and must leave no connection.
        await ConnectPrivateBackendAsync();
        require(_privateConnection is null && PrivateStatus.Text == BackendException.Describe("private_validation_blocked"), "validation_refuses_real_before_loading_identity_credentials_or_network");

        // The account client below uses this separate store and a handler bound to the local
        // backend's base URI. The two _validation fields set next are the ones
        // ReleasePrivateConnectionAsync clears.
        var store = new PrivateFixtureStore();
        using var handler = new PrivateFixtureCodeHandler(_backend!.Endpoint.BaseUri);
        using var http = new HttpClient(handler);
        _validationPrivateEndpoint = _backend.Endpoint;
        _validationPrivateUsable = true;
        _account = new AccountClient(_backend.Endpoint, http, store);
        EmailBox.Text = "private-native@example.test";
        RefreshBackendLabels(); RefreshAccountView();
        await RequestCodeAsync(); UpdateControls();
        // The handler issues a six-character code, but CodeBox must still be empty; the code is
        // typed in explicitly on the next line.
        require(_codeSent && CodeBox.Text.Length == 0 && handler.FixtureCode.Length == 6 && _loginWindow.CodePanel.Visibility == Visibility.Visible, "private_email_step_never_auto_fills_dev_code");
        CodeBox.Text = handler.FixtureCode;
        await LoginAsync();
        require(_account.Snapshot.HasSession && StartButton.IsEnabled && !PrivateAccountSettingsButton.IsEnabled, "private_login_ready_and_competing_account_window_disabled");
        require(!ModeLabel.Text.Contains("模拟", StringComparison.Ordinal) && AudioHint.Text.Contains("消耗额度", StringComparison.Ordinal), "mode_and_audio_cost_labels_are_explicit");

        // Future light is switched on so the later check can confirm that captions drove its
        // motion counter.
        FutureLightBox.IsChecked = true; ApplySubtitlePreferences();
        SourceLanguageBox.SelectedIndex = 1; AudioSourceBox.SelectedIndex = 0;
        // Started without awaiting and kept in _run, so pause, stop and disconnect can await it.
        _run = RunCommunicationAsync(false);
        UpdateControls();
        await WaitForAsync(() => _overlay is not null && _overlay.Display.StatusText.Text.Contains("真实后台", StringComparison.Ordinal));
        require(_overlay!.Display.StatusText.Text.Contains("真实后台", StringComparison.Ordinal) && !_overlay.Display.StatusText.Text.Contains("模拟", StringComparison.Ordinal), "overlay_status_uses_selected_backend_mode");
        require(!BackendModeBox.IsEnabled && !ModelBox.IsEnabled, "running_locks_backend_model_and_languages");
        await TogglePauseAsync();
        // Pausing must close the socket (_session null) while keeping the backend selector locked.
        require(_paused && _session is null && !BackendModeBox.IsEnabled, "private_fixed_pause_closes_socket_and_keeps_mode_locked");
        var pausedUsed = _account.Snapshot.Balance.UsedMs;
        // After 220 ms and a fresh account refresh, the used balance must not have grown while
        // paused.
        await Task.Delay(220); await _account.UpdateMeAsync();
        require(_account.Snapshot.Balance.UsedMs == pausedUsed, "paused_private_path_sends_no_more_audio");
        // Resume runs concurrently. Once the new session is open, StartClick is invoked, and
        // afterwards the session must be gone and history must hold exactly one session.
        var resumed = TogglePauseAsync();
        await WaitForAsync(() => !_paused && _session is not null);
        StartClick(this, new RoutedEventArgs());
        await resumed;
        require(!_paused && _session is null && _historyLibrary!.Sessions.Count == 1 && !CaptionKind.Text.Contains("模拟", StringComparison.Ordinal), "private_resume_fresh_connection_one_manual_history_and_mode_labels");
        var firstHistory = _historyLibrary.Sessions[0].Id;
        require(_overlay!.Control.Future.Motion.Received > 0, "private_path_caption_drives_existing_future_light");

        // Exercise the normal screen here, including Settings, then restore Translation.
        AccountCategory.IsChecked = true; SelectPage(true); SaveViewPreview(this, output + ".account.png");
        _overlay.Hide();

        // A normal capture source leaves the owned backend alive, then the owned
        // stream is cut below. The stopped source must not turn this into a silent
        // reconnect or mask the fixed retryable failure.
        bool sourceStopped = false;
        // This delegate replaces device capture for the next run: it offers a silent 200 ms frame
        // every 200 ms until cancelled, then marks that the source stopped.
        _validationLiveSource = async (live, cancellation) =>
        {
            try { while (true) { live.Offer(new byte[6_400]); await Task.Delay(200, cancellation); } }
            finally { sourceStopped = true; }
        };
        AudioSourceBox.SelectedIndex = 1; AutoSilenceBox.IsChecked = false;
        _run = RunCommunicationAsync(false);
        UpdateControls();
        // Waits until at least five frames (1 s) are sent over an open connection, so the stream is
        // live before it is cut.
        await WaitForAsync(() => _live is not null && _live.Snapshot.SentMs >= 1_000 && _live.Snapshot.Connections > 0);
        // Clearing the flag makes the connection unusable mid-stream. The run must end in the
        // Failed state with zero recoveries, and the status must show the disconnect text rather
        // than a cancellation.
        _validationPrivateUsable = false;
        await _run;
        require(sourceStopped && _live is null && _lastLive is { Recoveries: 0, State: LiveStreamState.Failed }, "owned_connection_loss_ends_live_source_and_never_reconnects");
        require(_overlayState == OverlayState.Failed && TranslationStatus.Text.Contains("私有连接已断开", StringComparison.Ordinal), "capture_cancellation_does_not_hide_backend_failure");
        await DisconnectPrivateBackendAsync();
        // After disconnecting, the saved login must still load from the store.
        require(_account is null && !BackendUsable && !StartButton.IsEnabled && await store.LoadAsync() is not null, "disconnect_clears_display_transport_but_preserves_login");

        // Only after the private identity is gone does the normal local mode still
        // use its own account and preserve its spent balance.
        BackendModeBox.SelectedIndex = 0;
        // Returning to mode 0 must restore the mock account with its earlier used balance, and
        // must show no history session from the private run.
        await WaitForAsync(() => _account == _mockAccount && _mockAccount.Snapshot.HasSession);
        await EnsureHistoryOwnerAsync();
        require(_account == _mockAccount && _mockAccount.Snapshot.HasSession && _mockAccount.Snapshot.Balance.UsedMs == mockUsed, "mock_account_and_balance_survive_private_mode");
        require(!_historyLibrary!.Sessions.Any(session => session.Id == firstHistory), "private_history_never_appears_in_mock_partition");

        // A third profile short-circuits before loading public account state or
        // entering the network; the older private profile stays disconnected.
        BackendModeBox.SelectedIndex = 2;
        await WaitForAsync(() => !_privateMode && _account is null && !BackendUsable && !StartButton.IsEnabled);
        require(!_privateMode && _account is null && !BackendUsable && !StartButton.IsEnabled && PublicAddressPanel.Visibility == Visibility.Visible && PublicAddressBox.IsEnabled && PublicAddressBox.Text == "https://api.live-captions.example", "public_selection_no_connect_or_private_mock_token_reuse");
        // Public mode must refuse with "connection_unavailable" instead of reusing the private or
        // mock endpoint.
        try { _ = ActiveEndpoint; throw new InvalidOperationException("Public mode fell back to private/mock."); }
        catch (BackendException failure) when (failure.Code == "connection_unavailable") { checks.Add("public_no_endpoint_fallback"); }
        // While _busy is set, the profile switch must leave the public selection in place. _busy
        // is reset right after.
        _busy = true; await ChangeBackendModeAsync(true, false); require(_publicMode && !_privateMode && BackendModeBox.SelectedIndex == 2, "busy_rejects_profile_switch"); _busy = false;
        await ConnectPublicBackendAsync();
        // The public path is refused at the same point as the private one, before any connection
        // or account exists.
        require(_publicConnection is null && _account is null && !BackendUsable && !StartButton.IsEnabled && PrivateStatus.Text == BackendException.Describe("private_validation_blocked"), "public_validation_blocks_network_and_credentials_before_connect");
        SaveViewPreview(this, output + ".public-account.png");
        BackendModeBox.SelectedIndex = 0;
        // Switching back must restore the mock session and leave the code box empty.
        await WaitForAsync(() => _account == _mockAccount && _mockAccount.Snapshot.HasSession && CodeBox.Text.Length == 0);
        require(_account == _mockAccount && _mockAccount.Snapshot.HasSession && CodeBox.Text.Length == 0, "public_switch_back_preserves_mock_and_clears_code");
        SelectPage(false);

        SaveViewPreview(this, output);
        // The self-check login is removed from both the account and the store before the report
        // files are written and the window closes.
        await _account.LogoutAsync();
        await store.ClearAsync();
        File.WriteAllText(output + ".private-backend.json", JsonSerializer.Serialize(new
        { version = ProductBrand.Version, ownedMockOnly = true, checks, refusesWithoutEndpoint = true, preloginSent = 0, postloginSent = 0, realCalls = false, privateSpent = false }, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(output + ".passed", "Private backend UI/lifecycle, pause, ownership loss and history isolation passed against owned mock only.");
        Close();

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
    /// Keeps a single contact window. Its Closed handler clears the field so the next click builds
    /// a new one.
    /// </summary>
    private void DeveloperContactClick(object sender, RoutedEventArgs e)
    {
        if (_closing) return;
        if (_developerContactWindow is null)
        {
            _developerContactWindow = new DeveloperContactWindow { Owner = this };
            _developerContactWindow.Closed += (_, _) => _developerContactWindow = null;
        }
        _developerContactWindow.Show();
        _developerContactWindow.Activate();
    }

    private async void OpenLoginClick(object sender, RoutedEventArgs e)
    {
        if (_closing) return;
        // && binds tighter than ||: when already signed in, or when outside the customer view in
        // remote mode with no usable connection, the account settings page opens instead of the
        // login window.
        if (_account?.Snapshot.HasSession == true || !CustomerView && RemoteMode && !RemoteConnectionUsable)
        {
            AccountCategory.IsChecked = true; ApplySettingsCategory(); SelectPage(true); return;
        }
        _loginWindow.Show();
        _loginWindow.Activate();
        EmailBox.Focus();
        // In the customer view the public connection is ensured after the login window is already
        // showing.
        if (CustomerView) await EnsurePublicConnectionAsync();
    }
    private void TranslationPageClick(object sender, RoutedEventArgs e) => SelectPage(settings: false);
    private void SettingsPageClick(object sender, RoutedEventArgs e) => SelectPage(settings: true);
    /// <summary>
    /// Toggles both tabs and both pages together, re-applies the settings category, resizes the
    /// window for the page, and refreshes startup settings only when Settings is shown.
    /// </summary>
    private void SelectPage(bool settings)
    {
        SettingsTab.IsChecked = settings; TranslationTab.IsChecked = !settings;
        SettingsPage.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
        TranslationPage.Visibility = settings ? Visibility.Collapsed : Visibility.Visible;
        ApplySettingsCategory();
        SizeForPage(settings);
        if (settings) RefreshStartupSettings();
    }

    /// <summary>
    /// Language codes come from the Tag of the selected items, and the casts throw if either box
    /// has no selection. The model falls back to "standard" when ModelBox is null or its selection
    /// is not a ComboBoxItem.
    /// </summary>
    private StartConfiguration SelectedConfiguration()
    {
        var source = (string)((ComboBoxItem)SourceLanguageBox.SelectedItem).Tag!;
        var target = (string)((ComboBoxItem)TargetLanguageBox.SelectedItem).Tag!;
        var model = ModelBox?.SelectedItem as ComboBoxItem;
        return new StartConfiguration(source, target, model is not null ? (string)model.Tag : "standard");
    }

    /// <summary>
    /// Clears captions, pause state, the fixed cursor and the code step, stops the overlay and
    /// zeroes the counters. In remote mode without a usable connection the status asks the user to
    /// connect first.
    /// </summary>
    private void ResetLoggedOutView()
    {
        _paused = false; _fixedCursor = null; _captions.Clear(); _captionEvents = 0;
        _overlay?.Captions(Array.Empty<CaptionEvent>());
        SetOverlayState(OverlayState.Stopped);
        _codeSent = false; _loginWindow.SetCodeSent(false); CodeBox.Clear();
        CaptionPreview.Text = "字幕将显示在独立悬浮窗口";
        CaptionKind.Text = RemoteMode ? RemoteLabel + " · 真实翻译" : "本地模拟 · 用于验证音频与字幕通信";
        TranslationStatus.Text = CustomerView ? "" : RemoteMode && !RemoteConnectionUsable ? "请先连接" + RemoteLabel : "登录后即可开始";
        HealthLabel.Text = "尚未开始采集"; SentLabel.Text = RelayLabel.Text = "0.0 秒"; CaptionCountLabel.Text = "0";
    }

    private void DoubleClickAdjustChanged(object sender, RoutedEventArgs e)
    {
        // The overlay is updated only if it exists; preferences are applied either way.
        if (_overlay is not null) _overlay.Control.DoubleClickAdjust = DoubleClickAdjustBox.IsChecked == true;
        ApplySubtitlePreferences();
    }

    private async void HistoryClick(object sender, RoutedEventArgs e)
    {
        // Returns when no history owner can be set. Flushing before the modal dialog opens lets it
        // show entries still pending.
        await EnsureHistoryOwnerAsync();
        if (_historyLibrary is null) return;
        await _historyLibrary.FlushAsync();
        var window = new SubtitleHistoryWindow(_historyLibrary, RemoteMode) { Owner = this, Title = "字幕记录" };
        window.ShowDialog();
    }

    private void PrivateAccountClick(object sender, RoutedEventArgs e)
    {
        // The field refers to the window only while the modal dialog is open; the finally clears
        // it even if ShowDialog throws.
        _privateWindow = new PrivateAccountWindow { Owner = this };
        try { _privateWindow.ShowDialog(); }
        finally { _privateWindow = null; }
    }

    /// <summary>
    /// Sizes the bitmap to the content's actual size plus its margins, rounded up. For example,
    /// width 400.4 with 10 left and 10 right gives ceil(420.4) = 421 pixels. The window background
    /// fills the whole area, then the content is drawn at its margin offset, so the margins show
    /// the background. At 96 DPI one device-independent unit equals one pixel. The output directory
    /// is created if it is missing.
    /// </summary>
    internal static void SaveViewPreview(Window window, string output)
    {
        window.UpdateLayout();
        var content = (FrameworkElement)window.Content;
        int width = (int)Math.Ceiling(content.ActualWidth + content.Margin.Left + content.Margin.Right);
        int height = (int)Math.Ceiling(content.ActualHeight + content.Margin.Top + content.Margin.Bottom);
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(window.Background, null, new MediaRect(0, 0, width, height));
            context.DrawRectangle(new VisualBrush(content)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new MediaRect(0, 0, content.ActualWidth, content.ActualHeight),
                Stretch = Stretch.Fill
            }, null, new MediaRect(content.Margin.Left, content.Margin.Top, content.ActualWidth, content.ActualHeight));
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using var stream = File.Create(output);
        encoder.Save(stream);
    }
    /// <summary>
    /// True when --smoke-mode is "public-default". Otherwise it is true only outside validation,
    /// with no operator acceptance, without --developer-modes, and with --prepare-main-private not
    /// set to "ready".
    /// </summary>
    private bool PublicDefault => Argument("--smoke-mode") == "public-default" ||
        !IsValidation && ((App)Application.Current).OperatorAcceptance is null &&
        !Environment.GetCommandLineArgs().Contains("--developer-modes", StringComparer.Ordinal) &&
        Argument("--prepare-main-private") != "ready";
}
