/*
 * Runs the window's startup when it loads and fills the audio device list. On load it wires the
 * tray icon, overlay, session-ending handler and global hotkeys. It then takes one of two paths:
 * public-default mode, or starting a backend executable whose path can come from the command line.
 * Which acceptance, report or validation routine runs next depends on App flags and command-line
 * arguments. Startup failures become status text and, during acceptance or smoke runs, a failure
 * file before the window closes. RefreshDevicesAsync reloads loopback output devices on a worker
 * thread and keeps the current selection when that device is still present.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using ElroNix.Audio.Windows;
using ElroNix.Core;
using ElroNix.Core.Accounts;
using ElroNix.Core.Deployment;
using ElroNix.Core.Security;
using ElroNix.Core.Sync;
using ElroNix.Core.Translation;
using ElroNix.Core.Updates;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using ElroNix.Windows.Pages;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Because this handler is async void, an escaping exception would have no caller to catch it.
    /// The outer try therefore handles every failure itself. Cancellation is ignored only once
    /// _closing is set.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The login window is owned by this window before anything else is built.
            _loginWindow.Owner = this;
            _tray = new SystemTrayIcon(this, RestoreFromTray, ExitFromTray);
            InitializeStartupSettings();
            Application.Current.SessionEnding += OnSessionEnding;
            // The overlay's two transport callbacks differ only in the boolean they pass to
            // OverlayTransportClick.
            _overlay = new OverlayController(this, () => OverlayTransportClick(false),
                () => OverlayTransportClick(true), ExitFromTray);
            _overlay.Control.MenuOpening += UpdateControls;
            InitializePresentation();
            _overlay.VisibilityChanged += UpdateControls;
            _overlay.Display.EditingChanged += _ => UpdateControls();
            SetOverlayState(OverlayState.Stopped);
            _overlay.Show();
            // On a startup launch the window goes straight to the tray, but the overlay has
            // already been shown.
            if (((App)Application.Current).StartupLaunch)
            {
                HideToTray();
            }
            // The hotkey callbacks toggle pause without awaiting it, start overlay editing, and
            // toggle the overlay.
            _hotkeys = new GlobalHotkeys(this, () => _ = TogglePauseAsync(), () => _overlay.Edit(), ToggleOverlay);
            // Hotkeys that could not be registered are listed in the status text so the user falls
            // back to the on-screen buttons.
            if (_hotkeys.Unavailable.Count > 0)
            {
                HotkeyStatus.Text = $"快捷键已被占用：{string.Join("、", _hotkeys.Unavailable)}。请使用界面按钮。";
            }

            // The --backend and --fixture arguments override the defaults, which are paths under
            // the application directory.
            var backend = Argument("--backend") ?? Path.Combine(AppContext.BaseDirectory, "mock-backend", "livesubd.exe");
            _fixture = Argument("--fixture") ?? Path.Combine(AppContext.BaseDirectory, "Fixtures", "english-16k.wav");
            if (PublicDefault)
            {
                _startingAccount = false;
                _backendModeReady = false;
                // _backendModeReady is false while the selection changes and true again before the
                // mode change is applied explicitly.
                BackendModeBox.SelectedIndex = 2;
                _backendModeReady = true;
                // In public-default mode no local backend process is started, and the mode
                // selector and private-account controls are hidden.
                await ChangeBackendModeAsync(false, true);
                BackendModeBox.Visibility = Visibility.Collapsed;
                PrivateAccountSettingsButton.Visibility = Visibility.Collapsed;
                PrivateHelp.Visibility = Visibility.Collapsed;
                PublicAddressBox.IsReadOnly = true;
                BackendStatus.Text = "公网 HTTPS 服务 · 未连接";
                await RefreshDevicesAsync();
                RefreshBackendLabels();
                UpdateControls();
                if (IsValidation && Argument("--smoke-output") is { } publicOutput)
                {
                    await PublicDefaultValidationAsync(publicOutput);
                }
            }
            else
            {
                // _startup keeps the backend start task so other code can await it; this method
                // awaits it before reporting the backend as ready.
                _startup = StartBackendAsync(backend);
                await _startup;
                BackendStatus.Text = "模拟服务已就绪";
                _backendModeReady = true;
                RefreshBackendLabels();
                await RefreshDevicesAsync();
                UpdateControls();

                // Operator acceptance runs instead of the private setup and replaces every
                // validation branch.
                if (((App)Application.Current).OperatorAcceptance is { } acceptance)
                {
                    await RunOperatorAcceptanceAsync(acceptance);
                }
                else
                {
                    // Ordinary and report launches switch to the second backend mode and select
                    // the second audio source. Validation runs skip this and keep the mode chosen
                    // above.
                    if (!IsValidation)
                    {
                        _backendModeReady = false;
                        BackendModeBox.SelectedIndex = 1;
                        _backendModeReady = true;
                        await ChangeBackendModeAsync(true, false);
                        AudioSourceBox.SelectedIndex = 1;
                        // A private backend connection is only attempted when
                        // --prepare-main-private is exactly "ready".
                        if (Argument("--prepare-main-private") == "ready") await ConnectPrivateBackendAsync();
                        UpdateControls();
                        if (((App)Application.Current).MainReadyReport is { } report)
                        {
                            SelectPage(false);
                            // A preview image is saved only when no captions exist and neither
                            // _run nor _live is set. That same flag becomes the report's view
                            // field.
                            bool cleanState = _captions.Captions.Count == 0 && _run is null && _live is null;
                            if (cleanState) SaveViewPreview(this, $"{report}.png");
                            // The report records UI and connection state plus a lowercase hex
                            // SHA-256 of the App assembly file. It is written as indented JSON to
                            // the report path.
                            var payload = new
                            {
                                version = ProductBrand.Version, loaded = true,
                                local = _privateMode, remote = RemoteConnectionUsable,
                                accounts = _account?.Snapshot.HasSession == true, startEnabled = StartButton.IsEnabled,
                                lightTier = AudioSourceBox.SelectedIndex == 1,
                                translating = _run is not null && !_run.IsCompleted,
                                sentAudioMs = _lastSentAudioMs, view = cleanState,
                                brand = Icon is not null && BrandIcon.Source is not null,
                                futureLight = _subtitlePreferences.FutureLightEnabled,
                                assemblySha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(typeof(App).Assembly.Location))),
                                backendPackaged = false
                            };
                            File.WriteAllText(report, JsonSerializer.Serialize(payload,
                                new JsonSerializerOptions { WriteIndented = true }));
                        }
                    }

                    // --security-step takes precedence over --smoke-output. Each --smoke-mode
                    // value picks one validation routine, and any other value falls back to
                    // SmokeAsync.
                    if (Argument("--security-step") is { } securityStep)
                    {
                        await SecurityValidationAsync(securityStep);
                    }
                    else if (Argument("--smoke-output") is { } output)
                    {
                        if (Argument("--smoke-mode") == "startup")
                            await StartupValidationAsync(output);
                        else if (Argument("--smoke-mode") == "status-drag-ui")
                            await StatusDragUiAsync(output);
                        else if (Argument("--smoke-mode") == "bubble-material")
                            await BubbleMaterialValidationAsync(output);
                        else if (Argument("--smoke-mode") == "build86")
                            await SubtitleSettingsValidationAsync(output);
                        else if (Argument("--smoke-mode") == "build84")
                            await StatusLightValidationAsync(output);
                        else if (Argument("--smoke-mode") == "maintenance-exit")
                            await MaintenanceValidationAsync(output);
                        else if (Argument("--smoke-mode") == "private-backend")
                            await PrivateBackendValidationAsync(output);
                        else if (Argument("--smoke-mode") == "build83")
                            await CaptionHistoryValidationAsync(output);
                        else if (Argument("--smoke-mode") == "live-health")
                            await LiveHealthValidationAsync(output);
                        else if (Argument("--smoke-mode") == "release-paths")
                            await ReleasePathsValidationAsync(output);
                        else if (Argument("--smoke-mode") == "ui-layout")
                            await UiLayoutValidationAsync(output);
                        else
                            await SmokeAsync(output);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_closing)
        {
        }
        catch (Exception ex)
        {
            // The status texts are reset according to whether public-default mode was active.
            BackendStatus.Text = PublicDefault ? "公网服务尚未连接" : "模拟服务未就绪";
            LoginStatus.Text = Friendly(ex);
            _startingAccount = false;
            UpdateControls();
            // In acceptance runs the failure is written with a fixed error code and the window
            // closes.
            if (((App)Application.Current).OperatorAcceptance is { } acceptance)
            {
                acceptance.Report.ErrorCode = "operator_startup_failed";
                acceptance.Write("failed", "main_startup");
                Close();
                return;
            }
            // The failure file is the smoke output path, or else the security output path, with
            // ".failed" appended. Validation runs write the full exception, other runs the
            // friendly message.
            if ((Argument("--smoke-output") ?? Argument("--security-output")) is { } failureOutput)
            {
                File.WriteAllText($"{failureOutput}.failed", IsValidation ? $"Offline native fixture: {ex}" : Friendly(ex));
                Close();
            }
        }
    }

    private async Task RefreshDevicesAsync()
    {
        // Because && binds tighter than ||, this returns early when a refresh is already running,
        // when an incomplete _run exists, or when the window is closing.
        if (_refreshingDevices || _run is not null && !_run.IsCompleted || _closing) return;
        _refreshingDevices = true;
        UpdateControls();
        try
        {
            // The selected device id is captured before ItemsSource is replaced, because replacing
            // the list can clear the selection.
            string? selected = (DeviceBox.SelectedItem as OutputDevice)?.Id;
            var devices = await Task.Run(SystemLoopbackCapture.ListDevices);
            DeviceBox.ItemsSource = devices;
            // If the previous id is gone, the first device is chosen instead. An empty list makes
            // First throw, and that exception is not an AudioCaptureException.
            DeviceBox.SelectedItem = devices.FirstOrDefault(x => x.Id == selected) ?? devices.First();
        }
        catch (AudioCaptureException ex)
        {
            AudioStats.Text = ex.Message;
        }
        finally
        {
            // The flag is reset and the controls refreshed whatever the outcome, so a failed
            // refresh does not block later refreshes.
            _refreshingDevices = false;
            UpdateControls();
        }
    }
}
