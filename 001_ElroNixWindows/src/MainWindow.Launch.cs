/*
 * Runs the window's startup sequence once it loads: it builds the tray, overlay and hotkeys, then
 * takes one of two backend paths. In public-default mode it selects the public backend, lists
 * devices and either runs a validation or connects, then returns early. Otherwise it starts the
 * local service executable, waits for it, switches to the private backend with the streaming audio
 * source, and may write a readiness report. Command-line arguments then send control to at most
 * one validation routine. Any failure that is not a cancellation during close resets the status
 * text; under automation it also writes a failure file and closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using ElroNix.Windows.Overlay;

namespace ElroNix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// As an async void handler nothing can observe its exceptions, so the surrounding try/catch is
    /// the only place startup failures are handled.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _loginWindow.Owner=this; _tray=new(this,RestoreFromTray,ExitFromTray);
            InitializeStartupSettings(); Application.Current.SessionEnding += OnSessionEnding;
            _overlay=new(this,()=>OverlayTransportClick(false),()=>OverlayTransportClick(true),ExitFromTray);
            _overlay.Control.MenuOpening+=UpdateControls;
            InitializePresentation();
            _overlay.VisibilityChanged+=UpdateControls;
            _overlay.Display.EditingChanged+=_=>UpdateControls();
            // The overlay state is set to Stopped before it is shown; a launch flagged as
            // StartupLaunch then hides the main window to the tray straight away.
            SetOverlayState(OverlayState.Stopped); _overlay.Show();if(((App)Application.Current).StartupLaunch)HideToTray();
            _hotkeys=new(this,()=>_ =TogglePauseAsync(),()=>_overlay.Edit(),ToggleOverlay);
            // Keys that could not be registered are listed in the status text so the user falls
            // back to the on-screen buttons.
            if(_hotkeys.Unavailable.Count>0)HotkeyStatus.Text=$"快捷键已被占用：{string.Join("、",_hotkeys.Unavailable)}。请使用界面按钮。";
            // --backend and --fixture override the default paths under the application's base
            // directory; the fixture path is kept in _fixture for later use.
            var mockBackend=Argument("--backend")??Path.Combine(AppContext.BaseDirectory,"mock-backend","livesubd.exe"); _fixture=Argument("--fixture")??Path.Combine(AppContext.BaseDirectory,"Fixtures","english-16k.wav");
            if(PublicDefault){
                _startingAccount=false;
                // Index 2 is selected while _backendModeReady is false, and the mode change is
                // then applied explicitly with ChangeBackendModeAsync.
                _backendModeReady=false;BackendModeBox.SelectedIndex=2;_backendModeReady=true;await ChangeBackendModeAsync(false,true);
                BackendModeBox.Visibility=PrivateAccountSettingsButton.Visibility=PrivateHelp.Visibility=Visibility.Collapsed;
                PublicAddressBox.IsReadOnly=true;
                BackendStatus.Text="正在准备登录";await RefreshDevicesAsync();RefreshBackendLabels();UpdateControls();
                // Validation runs with --smoke-output take the public validation route; otherwise
                // it connects unless --offline-start is present, matched case-sensitively.
                if(IsValidation&&Argument("--smoke-output")is{} validationOutput)await PublicDefaultValidationAsync(validationOutput);
                else if(!Environment.GetCommandLineArgs().Contains("--offline-start",StringComparer.Ordinal))await EnsurePublicConnectionAsync();
                // Returning here means public mode never reaches the operator acceptance,
                // private-backend switch or smoke routing below.
                return;
            }else{
                // The local service must finish starting before devices are listed; if it throws,
                // the catch shows the not-ready status instead.
                _startup=StartBackendAsync(mockBackend); await _startup;BackendStatus.Text="模拟服务已就绪";_backendModeReady=true;RefreshBackendLabels();
                await RefreshDevicesAsync(); UpdateControls();
            }
            // An operator acceptance run replaces every later startup step.
            if(((App)Application.Current).OperatorAcceptance is{} acceptance){await RunOperatorAcceptanceAsync(acceptance);return;}
            if(!IsValidation){_backendModeReady=false;BackendModeBox.SelectedIndex=1;_backendModeReady=true;await ChangeBackendModeAsync(true,false);
            // Index 1 is what the readiness report records as StreamingSelection.
            AudioSourceBox.SelectedIndex=1;
            if(Argument("--prepare-main-private")=="ready")await ConnectPrivateBackendAsync();
            UpdateControls();
            if(((App)Application.Current).MainReadyReport is{} ready)
            {
                SelectPage(false);
                // realIdle requires no captions, no run and no live session; only then is a
                // screenshot saved next to the report.
                var realIdle=_captions.Captions.Count==0&&_run is null&&_live is null;
                if(realIdle)SaveViewPreview(this,ready+".png");
                // ExecutableSha256 is the lowercase hex SHA-256 of the application assembly's file
                // bytes.
                File.WriteAllText(ready,JsonSerializer.Serialize(new{Version=ProductBrand.Version,HasInterface=true,PrivateBackend=_privateMode,RemoteConnectionUsable,HasSession=_account?.Snapshot.HasSession??false,StartEnabled=StartButton.IsEnabled,StreamingSelection=AudioSourceBox.SelectedIndex==1,RunActive=_run is{IsCompleted:false},LiveSentAudioMs=_lastSentAudioMs,realIdle,WindowIcon=Icon is not null&&BrandIcon.Source is not null,SubtitleMotion=_subtitlePreferences.FutureLightEnabled,ExecutableSha256=Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(typeof(App).Assembly.Location))),NetworkUsed=false},new JsonSerializerOptions{WriteIndented=true}));
            }
            }
            // --security-step takes precedence over --smoke-output; a missing or unrecognised
            // --smoke-mode falls through to RunSmokeOrClose.
            if(Argument("--security-step") is {} securityStep)await SecurityValidationAsync(securityStep);
            else if(Argument("--smoke-output") is not null)
            {
                if(Argument("--smoke-mode")=="startup")await StartupValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="status-drag-ui")await StatusDragUiAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="bubble-material")await BubbleMaterialValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="build86")await SubtitleSettingsValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="build84")await StatusLightValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="maintenance-exit")await MaintenanceValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="private-backend")await PrivateBackendValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="build83")await CaptionHistoryValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="live-health")await LiveHealthValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="release-paths")await ReleasePathsValidationAsync(Argument("--smoke-output")!);
                else if(Argument("--smoke-mode")=="ui-layout")await UiLayoutValidationAsync(Argument("--smoke-output")!);
                else await RunSmokeOrClose(Argument("--smoke-output")!);
            }
        }
        catch(OperationCanceledException) when(_closing){}
        catch(Exception ex)
        {
            // Clearing _startingAccount and calling UpdateControls leaves the controls usable
            // after a failed start.
            BackendStatus.Text=PublicDefault?"公网服务尚未连接":"模拟服务未就绪";LoginStatus.Text=Friendly(ex);_startingAccount=false;UpdateControls();
            if(((App)Application.Current).OperatorAcceptance is{} operatorAcceptance){
                // Operator acceptance records a startup error code, writes a failed result for the
                // main_startup step and closes the window.
                operatorAcceptance.Report.ErrorCode="operator_startup_failed";operatorAcceptance.Write("failed","main_startup");Close();return;
            }
            if((Argument("--smoke-output")??Argument("--security-output"))is {} fail) {
                // The failure file is the output path plus ".failed"; validation runs get the full
                // exception text, other runs get the friendly message.
                File.WriteAllText(fail+".failed",IsValidation?$"Offline native fixture: {ex}":Friendly(ex)); Close();
            }
        }
    }
}
