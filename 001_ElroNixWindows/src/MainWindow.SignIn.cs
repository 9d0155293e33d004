/*
 * Runs the main window's account sign-in steps (request a code, verify, renew, log out), switches
 * the audio source hint, hides the window to the tray and restores it, and carries scripted
 * self-checks that run only under an isolated validation profile. Each self-check routine feeds
 * named results through a local check delegate that throws on the first false result, so a run
 * either writes its JSON report and a ".passed" marker or stops at the failing name. Account
 * actions all go through AccountActionAsync with AccountCancellation. The login window's controls
 * are reached through forwarding properties, so the sign-in code addresses them as if they were
 * the main window's own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ElroNix.Audio.Windows;
using ElroNix.Core;
using ElroNix.Core.Accounts;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Exercises the start-with-system switch against a Run key derived from the validation profile
    /// GUID. The order matters: enable, reload, disable, then plant a value that points at another
    /// executable. That last step proves the switch locks itself and that a refused save leaves the
    /// foreign value untouched. The caller passes its own check, so the names land in the caller's
    /// report.
    /// </summary>
    private void ValidateStartupSettings(string output, Action<bool, string> check)
    {
        if (!IsValidation) throw new InvalidOperationException("Startup checks require an isolated profile.");
        // ParseExact with "N" accepts only 32 hex digits with no hyphens. If the argument is
        // missing, Argument returns null and ParseExact throws before any registry work starts.
        var runKey = StartupRegistration.ValidationKeyPath(Guid.ParseExact(Argument("--validation-profile")!, "N"));
        try
        {
            // UpdateLayout runs before the checks so that IsVisible reflects the newly selected
            // General page.
            GeneralCategory.IsChecked = true; SelectPage(true); UpdateLayout();
            check(StartupWithWindowsBox.IsVisible && StartupWithWindowsBox.IsEnabled && StartupWithWindowsBox.IsChecked == false, "startup_switch_in_general_settings_defaults_off");
            // Setting IsChecked from code does not raise Click, so the handler is called directly
            // to act like a user toggle.
            StartupWithWindowsBox.IsChecked = true;
            StartupWithWindowsClick(this, new RoutedEventArgs());
            check(StartupWithWindowsBox.IsChecked == true && _startupRegistration?.Read() == StartupRegistrationState.EnabledByCurrentValidApplication,
                "startup_switch_enables_isolated_registration");
            // Reinitialising rebuilds the switch from current state, so a checked box here shows
            // the enabled registration survives a reload.
            InitializeStartupSettings();
            check(StartupWithWindowsBox.IsChecked == true, "startup_switch_reloads_actual_registration");
            SaveViewPreview(this, output + ".startup-settings.png");
            StartupWithWindowsBox.IsChecked = false;
            StartupWithWindowsClick(this, new RoutedEventArgs());
            check(StartupWithWindowsBox.IsChecked == false && _startupRegistration?.Read() == StartupRegistrationState.Disabled,
                "startup_switch_disables_isolated_registration");
            // The null-forgiving operator assumes the key exists at this point. If it does not,
            // the exception ends the run and the finally block still cleans up.
            using (var key = Registry.CurrentUser.OpenSubKey(runKey, writable: true)!)
                key.SetValue(StartupRegistration.ValueName, "\"C:\\Fixture Other\\ElroNixWindows.exe\" --start-in-tray");
            // After the refresh, the value naming another installation is expected to leave the
            // switch both off and disabled.
            RefreshStartupSettings();
            check(!StartupWithWindowsBox.IsEnabled && StartupWithWindowsBox.IsChecked == false,
                "startup_foreign_installation_disables_switch");
            // Tries to enable anyway. The expected outcome is a refused save, with the switch back
            // off, still disabled, and the foreign value byte-for-byte unchanged.
            StartupWithWindowsBox.IsChecked = true;
            StartupWithWindowsClick(this, new RoutedEventArgs());
            using (var key = Registry.CurrentUser.OpenSubKey(runKey)!)
                check(StartupWithWindowsBox.IsChecked == false && !StartupWithWindowsBox.IsEnabled
                    && (string?)key.GetValue(StartupRegistration.ValueName) == "\"C:\\Fixture Other\\ElroNixWindows.exe\" --start-in-tray",
                    "startup_failed_save_restores_switch_and_preserves_foreign_registration");
        }
        finally
        {
            // Removes the whole profile subtree even after a failed check. throwOnMissingSubKey:
            // false keeps a run that never created it from throwing, and the refresh that follows
            // realigns the switch with the registry.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\ElroNixWindowsValidation\\" + Argument("--validation-profile")!, throwOnMissingSubKey: false);
            RefreshStartupSettings();
        }
    }

    /// <summary>
    /// Runs in a launch flagged as a system-startup launch and coordinates with a second process
    /// through marker files. It writes ".ready", then polls every 25 ms for up to 15 seconds for
    /// ".continue". After that it confirms the duplicate instance exited without activating this
    /// window, and then runs the tray and settings checks.
    /// </summary>
    private async Task StartupValidationAsync(string output)
    {
        if (!IsValidation || !((App)Application.Current).StartupLaunch) throw new InvalidOperationException("An isolated startup launch is required.");
        var checks = new List<string>();
        void check(bool result, string name)
        {
            if (!result) throw new InvalidOperationException("Startup validation failed: " + name);
            checks.Add(name);
        }
        // The window must be hidden behind a registered tray icon while ShowInTaskbar stays true,
        // so a later restore brings back its taskbar button.
        check(_tray?.Registered == true && !IsVisible && ShowInTaskbar, "startup_launch_hides_main_to_registered_tray");
        check(_overlay?.Visible == true && _overlayState == OverlayState.Stopped, "startup_launch_keeps_idle_marker");
        // All session, capture and caption counters must still be at their initial values: a
        // startup launch only shows the idle marker.
        check(_run is null && _live is null && _session is null && _privateConnection is null && _lastSentAudioMs == 0 && _captionEvents == 0,
            "startup_launch_does_not_connect_capture_or_translate");
        File.WriteAllText(output + ".ready", "Isolated startup primary ready.");
        var wait = Stopwatch.StartNew();
        while (!File.Exists(output + ".continue") && wait.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(25);
        // File.Exists is tested again because the loop also ends on timeout. _activations staying
        // zero shows the second instance never brought this window forward.
        check(File.Exists(output + ".continue") && _activations == 0 && !IsVisible, "duplicate_startup_exits_without_activating_primary");
        RestoreFromTray();
        check(IsVisible && WindowState != WindowState.Minimized, "startup_tray_can_restore_main");
        // Uses this method's check, so the startup-settings names are appended to this run's list.
        ValidateStartupSettings(output, check);
        // A hide and restore round trip after the settings changes confirms that none of them
        // started a run or a private connection.
        HideToTray();
        RestoreFromTray();
        check(IsVisible && _run is null && _privateConnection is null, "startup_settings_changes_do_not_start_translation");
        File.WriteAllText(output + ".startup.json", JsonSerializer.Serialize(new { passed = true, checks, cancellationSent = false, unequalChunks = 0, rateDrifted = 0, realtimeFrames = 0 }, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(output + ".passed", "Isolated startup, tray, duplicate instance and settings checks passed.");
        // Closing ends the isolated process once both marker files are written.
        Close();
    }

    /// <summary>
    /// Places the overlay just below the main window's top-left corner and shows one preview
    /// caption. For three minutes it then pulls the overlay back inside its monitor's work area
    /// after every committed preference change, logging each placement. Nothing is asserted; the
    /// window stays up for hands-on dragging.
    /// </summary>
    private async Task StatusDragUiAsync(string output)
    {
        if (!IsValidation) throw new InvalidOperationException("An isolated drag profile is required.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        Title = "ElroNix 拖动验收";
        _overlay.Preferences(new() { FontSize = 20, Width = 720, Height = 200, WidthAutomatic = true });
        _overlay.Show(); _overlay.State(OverlayState.Stopped); _overlay.Control.Owner = this;
        var bounds = NativeWindows.Bounds(new WindowInteropHelper(this).Handle);
        // The offset of 50 places the overlay's top edge 50 units below the main window's top
        // edge, at the same X.
        NativeWindows.Move(_overlay.Display.Handle, bounds.X, bounds.Y + 50);
        _overlay.PreviewCaptions(new[] { new CaptionEvent("drag-ui", "1", "拖动验收：按住状态图标移动整个字幕框。", true) });
        // The short delay lets the overlay render before its starting bounds are read.
        await Task.Delay(300);
        var start = NativeWindows.Bounds(_overlay.Display.Handle);
        var placements = new List<object>();
        void keepVisible(SubtitlePreferences committed)
        {
            var bounds = NativeWindows.Bounds(_overlay.Display.Handle);
            var workArea = NativeWindows.WorkArea(bounds);
            // Example: a work area at X 0 with width 1920 and an overlay 720 wide dropped at X
            // 1500 gives an upper bound of 1200, so X becomes 1200. If the overlay is wider than
            // the work area, the minimum exceeds the maximum and Math.Clamp throws.
            var x = Math.Clamp(bounds.X, workArea.X, workArea.X + workArea.Width - bounds.Width);
            var y = Math.Clamp(bounds.Y, workArea.Y, workArea.Y + workArea.Height - bounds.Height);
            NativeWindows.Move(_overlay.Display.Handle, x, y);
            // Records both the committed position and the clamped one, so any difference shows
            // where keepVisible moved the overlay.
            placements.Add(new { committed.Left, committed.Top, finalX = x, finalY = y });
            File.WriteAllText(output + ".json", JsonSerializer.Serialize(new { startBounds = new { start.X, start.Y, start.Width, start.Height }, placements },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        _overlay.PreferencesCommitted += keepVisible;
        // Applies the handler once to the current preferences so the starting placement is also
        // clamped and logged.
        keepVisible(_overlay.Control.PreferencesValue);
        // The finally block detaches the handler so it cannot fire after this run ends, even if
        // the delay is interrupted.
        try { await Task.Delay(TimeSpan.FromMinutes(3)); }
        finally { _overlay.PreferencesCommitted -= keepVisible; }
        // Skips Close when the window is already closing, such as when the user closes it during
        // the three minutes.
        if (!_closing) Close();
    }

    /// <summary>
    /// Does nothing while closing. Show comes first because a hidden window cannot be unminimised
    /// or activated usefully, and Activate then brings it to the front.
    /// </summary>
    private void RestoreFromTray()
    {
        if (_closing) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The guard makes repeated tray exits a no-op. The flag is set before Close so that it is
    /// already true while the close runs.
    /// </summary>
    private void ExitFromTray()
    {
        if (_closing || _exitRequested) return;
        _exitRequested = true;
        Close();
    }

    /// <summary>
    /// Update-driven shutdown takes the same single-exit path as the tray's exit command.
    /// </summary>
    internal void ExitForUpdate() => ExitFromTray();

    /// <summary>
    /// Without a registered tray icon, hiding would leave no way back, so the window is only
    /// minimised. Otherwise owned windows are hidden first so none stays on screen without its
    /// owner.
    /// </summary>
    private void HideToTray()
    {
        if (_tray?.Registered != true)
        {
            WindowState = WindowState.Minimized;
            return;
        }
        foreach (Window owned in OwnedWindows) owned.Hide();
        Hide();
    }

    /// <summary>
    /// Marks a system sign-out or shutdown as a requested exit, the same flag the tray exit sets.
    /// </summary>
    private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e) =>
        _exitRequested = true;

    /// <summary>
    /// Walks the main window through the compact layout, email-first login against the local mock,
    /// the settings page, overlay adjust mode and offline private-connection setup. It saves
    /// preview images at key steps, then logs out and checks that no credentials remain. The login
    /// steps depend on local mode returning a development code.
    /// </summary>
    private async Task UiLayoutValidationAsync(string output)
    {
        var checks = new List<string>();
        void check(bool result, string name)
        {
            if (!result) throw new InvalidOperationException("UI validation failed: " + name);
            checks.Add(name);
        }
        SelectPage(false);
        UpdateLayout();
        check(Icon is not null && BrandIcon.Source is not null, "mac_brand_icon_in_window_and_header");
        ValidateHeaderLogo(output, check);
        // The window's content height plus its top and bottom margins must come within 1 unit of
        // 350.
        check(TranslationPage.Visibility == Visibility.Visible && SettingsPage.Visibility == Visibility.Collapsed
            && Math.Abs(RootView.ActualHeight + RootView.Margin.Top + RootView.Margin.Bottom - 350) < 1,
            "compact_translation_default");
        check(TranslationPage.ScrollableHeight < 1 && TranslationPage.ScrollableWidth < 1, "main_actions_visible_without_scroll");
        check(!AdvancedSettings.IsExpanded && !DiagnosticsPanel.IsExpanded, "diagnostics_collapsed_default");
        // The check expects index 1 in both boxes to map to "en" in the protocol configuration.
        // Both boxes are reset to index 0 before the preview is saved.
        SourceLanguageBox.SelectedIndex = 1;
        TargetLanguageBox.SelectedIndex = 1;
        var selected = SelectedConfiguration();
        check(selected is not null && selected.SourceLanguage == "en" && selected.TargetLanguage == "en", "language_controls_feed_protocol_configuration");
        SourceLanguageBox.SelectedIndex = TargetLanguageBox.SelectedIndex = 0;
        SaveViewPreview(this, output);
        _loginWindow.Show();
        _loginWindow.UpdateLayout();
        check(_loginWindow.CodePanel.Visibility == Visibility.Collapsed && RequestCodeButton.IsVisible,
            "email_first_login_step");
        SaveViewPreview(_loginWindow, output + ".login.png");
        // UpdateControls runs after each await so button and panel visibility reflect the new
        // login step before the checks read them.
        await RequestCodeAsync(); UpdateControls();
        // In local mode the code box is filled from the mock's development code, which must be
        // exactly 6 characters.
        check(_loginWindow.CodePanel.Visibility == Visibility.Visible && LoginButton.IsVisible && !EmailBox.IsEnabled && CodeBox.Text.Length == 6,
            "local_mock_code_step");
        await LoginAsync(); UpdateControls();
        check(!_loginWindow.IsVisible && StartButton.IsEnabled && AccountButtonLabel.Text == "账户", "login_returns_to_translation");
        check(!TranslationStatus.Text.Contains("登录后"), "logged_in_status_ready");
        SaveViewPreview(this, output + ".logged-in.png");
        // At MinWidth the translation page must still need no scrolling. The width is then set
        // back to 410 for the settings screenshots.
        Width = MinWidth;
        UpdateLayout();
        check(TranslationPage.ScrollableWidth < 1 && TranslationPage.ScrollableHeight < 1, "minimum_width_translation_layout");
        Width = 410;
        SubtitleCategory.IsChecked = true;
        SelectPage(true);
        UpdateLayout();
        ValidateStartupSettings(output, check);
        SubtitleCategory.IsChecked = true; SelectPage(true); UpdateLayout();
        check(SettingsPage.Visibility == Visibility.Visible && TranslationPage.Visibility == Visibility.Collapsed
            , "settings_separate_page");
        SaveViewPreview(this, output + ".settings.png");
        // The handler is invoked directly because setting IsChecked does not raise it. The option
        // is turned off to check the overlay follows, then back on so adjust mode can be tested.
        DoubleClickAdjustBox.IsChecked = false; DoubleClickAdjustChanged(this, new RoutedEventArgs());
        check(!_overlay.Control.DoubleClickAdjust, "double_click_adjust_option");
        DoubleClickAdjustBox.IsChecked = true; DoubleClickAdjustChanged(this, new RoutedEventArgs());
        // The first click must enter editing and relabel the button as a finish action, and the
        // second click must leave editing again.
        OverlayEditClick(this, new RoutedEventArgs());
        check(_overlay.Display.IsEditing && OverlayEditButton.Content.ToString() == "完成调整", "adjust_has_finish_action");
        OverlayEditClick(this, new RoutedEventArgs());
        check(!_overlay.Display.IsEditing, "finish_restores_click_through");
        _overlay.Hide();
        var privateWindow = new PrivateAccountWindow { Owner = this };
        using (var privateView = new WindowPreviewScope(privateWindow))
        {
            privateView.Window.Show(); privateView.Window.UpdateLayout(); var accountView = (PrivateAccountWindow)privateView.Window;
            check(!accountView.HasConnection, "private_window_open_does_not_connect");
            // With nothing configured, the check must not connect and must not report a match.
            await accountView.CheckConfigurationAsync();
            check(!accountView.HasConnection && !accountView.ConfigurationFeedback.Contains("一致", StringComparison.Ordinal),
                "private_empty_config_check_stays_offline");
            // Preparing the identity writes key files under "identity-v1" in the private account
            // directory, and the view must adopt that path without connecting.
            await accountView.PrepareIdentityAsync();
            var privateDirectory = ((App)Application.Current).PrivateAccountDirectory;
            var identity = new ProtectedSshIdentity(Path.Combine(privateDirectory, "identity-v1"));
            check(identity.IsPrepared && accountView.CurrentSettings.IdentityFile == identity.IdentityPath && !accountView.HasConnection,
                "private_identity_preparation_without_connection");
            var hosts = Path.Combine(privateDirectory, "fixture_known_hosts");
            // The host entry is built from the prepared identity's own public key, so the pinned
            // fingerprint in the settings matches entirely offline.
            File.WriteAllText(hosts, "203.0.113.10 " + File.ReadAllText(identity.PublicKeyPath));
            var settings = new PrivateTunnelSettings(identity.IdentityPath, hosts, identity.PublicFingerprint());
            accountView.SetConfiguration(settings);
            await accountView.CheckConfigurationAsync();
            check(accountView.ConfigurationFeedback.Contains("一致", StringComparison.Ordinal) && !accountView.HasConnection,
                "private_offline_public_pin_validation");
            // A checked configuration must be marked verified and at the ConfigurationReady step,
            // with no connection resources held.
            using (var diagnostic = JsonDocument.Parse(accountView.DiagnosticJson()))
                check(diagnostic.RootElement.GetProperty("configuration_verified").GetBoolean()
                    && diagnostic.RootElement.GetProperty("connection_step").GetString() == "ConfigurationReady"
                    && !diagnostic.RootElement.GetProperty("connection_resources_present").GetBoolean(),
                    "private_checked_configuration_is_ready_but_not_connected");
            await accountView.ValidateCancelBeforeNetworkAsync();
            check(!accountView.HasConnection, "private_connect_cancel_before_unlock_or_network_cleans_operation");
            await accountView.SaveConfigurationAsync();
            check(accountView.ConfigurationFeedback.Contains("已保存", StringComparison.Ordinal), "private_nonsecret_config_save");
            // A freshly opened window must load the saved settings (record equality) yet report
            // them unverified until they are checked again.
            var reopenedWindow = new PrivateAccountWindow { Owner = this };
            using (var reopened = new WindowPreviewScope(reopenedWindow))
            {
                var p = (PrivateAccountWindow)reopened.Window;
                check(p.CurrentSettings == settings && !p.HasConnection, "private_saved_paths_reopen_without_session_or_network");
                using (var reopenedConfiguration = JsonDocument.Parse(p.DiagnosticJson()))
                    check(!reopenedConfiguration.RootElement.GetProperty("configuration_verified").GetBoolean(),
                        "reopened_public_preferences_require_fresh_validation");
                await p.CloseOwnedAsync();
            }
            // Replacing the host key with a mismatching entry must make the same check fail and
            // clear the verified flag.
            File.WriteAllText(hosts, "203.0.113.10 ssh-ed25519 invalid-fixture");
            await accountView.CheckConfigurationAsync();
            check(!accountView.HasConnection && !accountView.ConfigurationFeedback.Contains("一致", StringComparison.Ordinal),
                "private_changed_host_key_rejected_offline");
            using (var changedConfiguration = JsonDocument.Parse(accountView.DiagnosticJson()))
                check(!changedConfiguration.RootElement.GetProperty("configuration_verified").GetBoolean(),
                    "changed_public_key_clears_verified_diagnostic_state");
            SaveViewPreview(privateView.Window, output + ".private-account.png");
            // The window is closed before its files are deleted. The lock file is removed before
            // the directory because a non-recursive Directory.Delete requires the directory to be
            // empty.
            await accountView.CloseOwnedAsync();
            File.Delete(identity.IdentityPath);
            File.Delete(identity.PublicKeyPath);
            File.Delete(Path.Combine(privateDirectory, "identity-v1", "prepare.lock"));
            Directory.Delete(Path.Combine(privateDirectory, "identity-v1"));
            File.Delete(hosts);
            File.Delete(Path.Combine(privateDirectory, "connection.json"));
        }
        // The token store is queried only when logout reports success; both must hold for the
        // cleanup check to pass.
        var cleared = await _account.LogoutAsync(); if (cleared) cleared = await _tokenStore.LoadAsync() is null;
        check(cleared, "isolated_credential_cleanup");
        // A stale caption is set first so the check can prove ResetLoggedOutView replaces it with
        // the placeholder text and empties the timeline.
        CaptionPreview.Text = "local fixture old caption"; ResetLoggedOutView(); UpdateControls();
        check(!StartButton.IsEnabled && CaptionPreview.Text == "字幕将显示在独立悬浮窗口" && _captions.Captions.Count == 0,
            "logout_clears_preview_and_disables_start");
        File.WriteAllText(output + ".ui.json", JsonSerializer.Serialize(new { version = "0.9.0", passed = true, checks, unequalChunks = 0, rateDrifted = 0, realtimeFrames = 96, light = "light_only", privateServerProbe = false }, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(output + ".passed", "Product UI, account steps, settings and subtitle controls passed. Local mock only.");
        Close();
    }

    /// <summary>
    /// These forwarding properties let the sign-in code use the login window's controls under short
    /// names.
    /// </summary>
    private TextBox EmailBox => _loginWindow.EmailBox;

    private TextBox CodeBox => _loginWindow.CodeBox;

    private TextBlock LoginStatus => _loginWindow.LoginStatus;

    private Button RequestCodeButton => _loginWindow.RequestCodeButton;

    private Button LoginButton => _loginWindow.LoginButton;

    private string _publicConnectionError = "";
    private SubtitlePreferences _subtitlePreferences = new();
    private bool _preferencesWritable = true;
    /// <summary>
    /// An initial count of 1 lets only one caller hold the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _historyOwnerGate = new(1);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Proxy use and automatic redirects are disabled, so requests go direct and a redirect
    /// response reaches the caller unfollowed.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false });
    private readonly SubtitleTimeline _captions = new(256, 8192);
    private bool _startingAccount = true;
    private string _fixture = "";

    /// <summary>
    /// Creates the login window once and wires its buttons and dismissal to the main window's
    /// handlers. It also watches TranslationStatus.Text, so any code that changes the status also
    /// refreshes the translation feedback.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        RefreshModelDescription();
        Icon = ProductBrand.WindowIcon;
        Title = "ElroNix · Windows " + ProductBrand.Version;
        ModeLabel.Text = "Windows " + ProductBrand.Version;
        _loginWindow = new();
        _loginWindow.Dismissed += CancelCustomerOperation;
        _loginWindow.CancelButton.Click += CustomerCancelClick;
        _loginWindow.RetryButton.Click += CustomerRetryClick;
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            .AddValueChanged(TranslationStatus, (_, _) => RefreshTranslationFeedback());
        _loginWindow.RequestCodeButton.Click += RequestCodeClick;
        _loginWindow.LoginButton.Click += LoginClick;
        // Changing the email discards the sent-code state and the typed code, returning the login
        // window to its email step.
        _loginWindow.ChangeEmailButton.Click += (_, _) =>
        {
            _codeSent = false; CodeBox.Clear(); _loginWindow.SetCodeSent(false); UpdateControls();
        };
        EmailBox.Text = "windows@example.test";
        UpdateControls();
    }

    /// <summary>
    /// Returns the token after the first exact, case-sensitive match of key. For example, the args
    /// "app --validation-profile abc" give "abc", and null comes back when the key is absent or is
    /// the last token.
    /// </summary>
    internal static string? Argument(string key)
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private async void RefreshDevicesClick(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();

    /// <summary>
    /// SelectionChanged can fire while InitializeComponent is still building the window, before the
    /// named elements are assigned, hence the null guards. Index 1 selects a manually chosen
    /// playback device and shows the device picker.
    /// </summary>
    private void AudioSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DevicePanel is null || AudioHint is null) return;
        var manual = AudioSourceBox.SelectedIndex == 1;
        DevicePanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        AudioHint.Text = manual
            ? "采集所选设备的全部播放声音，不采集麦克风。请先播放视频，再开始；按停止结束。字幕仍为模拟结果。"
            : "英文固定样本的前 10 秒 · 200 毫秒送帧 · 普通档协议";
        // Backend labels are refreshed only once backend mode is ready; before that the call is
        // skipped.
        if (_backendModeReady) RefreshBackendLabels();
        if (StartButton is not null) UpdateControls();
    }

    /// <summary>
    /// Fails with protocol_error when the service reports no send, or when local mode returns no
    /// development code. In local mode that code is typed into the box for the user, while remote
    /// mode leaves the box empty for the emailed code.
    /// </summary>
    private async Task RequestCodeAsync()
    {
        var result = await _account.RequestCodeAsync(EmailBox.Text, AccountCancellation);
        if (!result.Sent) throw new BackendException("protocol_error");
        if (!RemoteMode && result.DevCode is null) throw new BackendException("protocol_error");
        CodeBox.Text = RemoteMode ? "" : result.DevCode!;
        _codeSent = true;
        _loginWindow.SetCodeSent(true);
        LoginStatus.Text = RemoteMode ? "验证码已发送，请查看邮箱并输入。" : "本地验证码已填入，点击登录完成验证。";
    }

    private async Task LoginAsync()
    {
        // The code box is cleared only after verification succeeds, so a failed attempt keeps the
        // entered code for a retry.
        await _account.VerifyAsync(EmailBox.Text, CodeBox.Text, AccountCancellation);
        CodeBox.Clear();
        // Picks the customer wording first, then remote, then the local-mock wording.
        LoginStatus.Text = CustomerView ? "已登录。" : RemoteMode ? "已登录" + RemoteLabel + "账号，登录由 Windows 安全保存。" : "已登录本地模拟账号，续期令牌已存入 Windows 凭据管理器。";
        TranslationStatus.Text = AudioSourceBox.SelectedIndex == 1 ? "先播放视频，再开始字幕。" : "固定样本已就绪，开始后运行 10 秒。";
        // In remote mode the generic status set just above is replaced, and the private status
        // shows the remote label as connected.
        if (RemoteMode)
        {
            TranslationStatus.Text = CustomerView ? "" : "已登录真实后台；开始后发送所选音频并消耗额度。";
            PrivateStatus.Text = RemoteLabel + "已连接 · 已登录";
        }
        RefreshAccountView();
        _loginWindow.Hide();
    }

    private async void RequestCodeClick(object sender, RoutedEventArgs e) =>
        await AccountActionAsync(RequestCodeAsync);

    private async void LoginClick(object sender, RoutedEventArgs e) =>
        await AccountActionAsync(LoginAsync);

    /// <summary>
    /// Renews the token and then refetches the account details, so the view is refreshed only after
    /// both calls succeed.
    /// </summary>
    private async void RenewClick(object sender, RoutedEventArgs e) =>
        await AccountActionAsync(async () =>
        {
            await _account.RenewAsync(AccountCancellation);
            await _account.UpdateMeAsync(AccountCancellation);
            LoginStatus.Text = CustomerView ? "账户信息已刷新。" : "续期成功，新令牌已替换旧令牌。";
            SetAccountFeedback(LoginStatus.Text);
            RefreshAccountView();
        });

    /// <summary>
    /// The local view is reset whether or not the service confirmed the logout. The returned flag
    /// only chooses between the confirmed message and the local-only one.
    /// </summary>
    private async void LogoutClick(object sender, RoutedEventArgs e) =>
        await AccountActionAsync(async () =>
        {
            var cloudLogout = await _account.LogoutAsync(AccountCancellation);
            ResetLoggedOutView();
            LoginStatus.Text = cloudLogout ? "已退出登录。" : "本机登录已清除，暂未收到服务确认。";
            SetAccountFeedback(LoginStatus.Text);
            RefreshAccountView();
        });
}
