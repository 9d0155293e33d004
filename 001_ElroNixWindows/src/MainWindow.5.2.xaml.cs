using System.Security.Cryptography;
using System.IO;
using System.ComponentModel;
using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Core;
using ElroNix.Core.Languages;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    internal Grid RootView;
    internal Image BrandIcon;
    internal TextBlock ModeLabel;
    internal Button AccountButton;
    internal RadioButton TranslationTab;
    internal RadioButton SettingsTab;
    internal ScrollViewer TranslationPage;
    internal ComboBox SourceLanguageBox;
    internal ComboBox TargetLanguageBox;
    internal Button StartButton;
    internal TextBlock MainActionLabel;
    internal TextBlock TranslationStatus;
    internal Button PauseButton;
    internal TextBlock CaptionPreview;
    internal TextBlock CaptionKind;
    internal Grid SettingsPage;
    internal RadioButton GeneralCategory;
    internal RadioButton SubtitleCategory;
    internal RadioButton AccountCategory;
    internal StackPanel SubtitleSettings;
    internal ComboBox SubtitleFontBox;
    internal Slider SubtitleFontSlider;
    internal ComboBox SubtitleRowsBox;
    internal Slider SubtitleOpacitySlider;
    internal Button OverlayResetButton;
    internal Button OverlayEditButton;
    internal Button OverlayToggleButton;
    internal CheckBox DoubleClickAdjustBox;
    internal CheckBox FutureLightBox;
    internal ComboBox FutureLightSizeBox;
    internal CheckBox ShowSourceBox;
    internal Button RestoreRecommendedButton;
    internal StackPanel GeneralSettings;
    internal CheckBox StartupWithWindowsBox;
    internal TextBlock StartupStatus;
    internal ComboBox ModelBox;
    internal ComboBox AudioSourceBox;
    internal Grid DevicePanel;
    internal ComboBox DeviceBox;
    internal Button RefreshDevicesButton;
    internal TextBlock AudioHint;
    internal CheckBox AutoSilenceBox;
    internal StackPanel AccountSettings;
    internal ComboBox BackendModeBox;
    internal StackPanel PrivateConnectionPanel;
    internal StackPanel PublicAddressPanel;
    internal TextBox PublicAddressBox;
    internal TextBlock PrivateStatus;
    internal Button PrivateConnectButton;
    internal Button PrivateCancelButton;
    internal Button PrivateDisconnectButton;
    internal TextBlock AccountEmailLabel;
    internal TextBlock BalanceLabel;
    internal Button RenewButton;
    internal Button LogoutButton;
    internal Expander AdvancedSettings;
    internal Button PrivateAccountSettingsButton;
    internal TextBlock PrivateHelp;
    internal Expander DiagnosticsPanel;
    internal TextBlock BackendStatus;
    internal TextBlock HealthLabel;
    internal TextBlock HealthDetail;
    internal TextBlock AudioStats;
    internal TextBlock SentLabel;
    internal TextBlock RelayLabel;
    internal TextBlock CaptionCountLabel;
    internal TextBlock HotkeyStatus;

    public void InitializeComponent()
    {
        Loaded += OnLoaded;
        Closing += OnClosing;

        RootView = new Grid();
        RootView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootView.RowDefinitions.Add(new RowDefinition());

        BrandIcon = new Image();
        ModeLabel = new TextBlock();
        AccountButton = new Button();
        AccountButton.Click += OpenLoginClick;
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(BrandIcon);
        header.Children.Add(ModeLabel);
        header.Children.Add(AccountButton);
        Grid.SetRow(header, 0);
        RootView.Children.Add(header);

        TranslationTab = new RadioButton { IsChecked = true };
        TranslationTab.Click += TranslationPageClick;
        SettingsTab = new RadioButton();
        SettingsTab.Click += SettingsPageClick;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        tabs.Children.Add(TranslationTab);
        tabs.Children.Add(SettingsTab);
        Grid.SetRow(tabs, 1);
        RootView.Children.Add(tabs);

        SourceLanguageBox = new ComboBox();
        TargetLanguageBox = new ComboBox();
        StartButton = new Button();
        StartButton.Click += StartClick;
        MainActionLabel = new TextBlock();
        TranslationStatus = new TextBlock();
        PauseButton = new Button();
        PauseButton.Click += PauseClick;
        CaptionPreview = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CaptionKind = new TextBlock();
        var historyButton = new Button();
        historyButton.Click += HistoryClick;
        var translationContent = new StackPanel();
        translationContent.Children.Add(SourceLanguageBox);
        translationContent.Children.Add(TargetLanguageBox);
        translationContent.Children.Add(StartButton);
        translationContent.Children.Add(MainActionLabel);
        translationContent.Children.Add(TranslationStatus);
        translationContent.Children.Add(PauseButton);
        translationContent.Children.Add(CaptionPreview);
        translationContent.Children.Add(CaptionKind);
        translationContent.Children.Add(historyButton);
        TranslationPage = new ScrollViewer { Content = translationContent };
        Grid.SetRow(TranslationPage, 2);
        RootView.Children.Add(TranslationPage);

        SettingsPage = new Grid { Visibility = Visibility.Collapsed };
        SettingsPage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        SettingsPage.ColumnDefinitions.Add(new ColumnDefinition());
        GeneralCategory = new RadioButton();
        GeneralCategory.Click += SettingsCategoryClick;
        SubtitleCategory = new RadioButton();
        SubtitleCategory.Click += SettingsCategoryClick;
        AccountCategory = new RadioButton();
        AccountCategory.Click += SettingsCategoryClick;
        var categories = new StackPanel();
        categories.Children.Add(GeneralCategory);
        categories.Children.Add(SubtitleCategory);
        categories.Children.Add(AccountCategory);
        Grid.SetColumn(categories, 0);
        SettingsPage.Children.Add(categories);

        SubtitleFontBox = new ComboBox();
        SubtitleFontBox.SelectionChanged += SubtitleFontSelected;
        SubtitleFontSlider = new Slider();
        SubtitleFontSlider.ValueChanged += SubtitleFontChanged;
        SubtitleRowsBox = new ComboBox();
        SubtitleRowsBox.SelectionChanged += SubtitleRowsChanged;
        SubtitleOpacitySlider = new Slider();
        SubtitleOpacitySlider.ValueChanged += SubtitleOpacityChanged;
        OverlayResetButton = new Button();
        OverlayResetButton.Click += OverlayResetClick;
        OverlayEditButton = new Button();
        OverlayEditButton.Click += OverlayEditClick;
        OverlayToggleButton = new Button();
        OverlayToggleButton.Click += OverlayToggleClick;
        DoubleClickAdjustBox = new CheckBox();
        DoubleClickAdjustBox.Click += DoubleClickAdjustChanged;
        FutureLightBox = new CheckBox();
        FutureLightBox.Click += SubtitlePreferenceChanged;
        FutureLightSizeBox = new ComboBox();
        FutureLightSizeBox.SelectionChanged += FutureLightSizeChanged;
        ShowSourceBox = new CheckBox();
        ShowSourceBox.Click += SubtitlePreferenceChanged;
        RestoreRecommendedButton = new Button();
        RestoreRecommendedButton.Click += RestoreRecommendedClick;
        SubtitleSettings = new StackPanel();
        SubtitleSettings.Children.Add(SubtitleFontBox);
        SubtitleSettings.Children.Add(SubtitleFontSlider);
        SubtitleSettings.Children.Add(SubtitleRowsBox);
        SubtitleSettings.Children.Add(SubtitleOpacitySlider);
        SubtitleSettings.Children.Add(OverlayResetButton);
        SubtitleSettings.Children.Add(OverlayEditButton);
        SubtitleSettings.Children.Add(OverlayToggleButton);
        SubtitleSettings.Children.Add(DoubleClickAdjustBox);
        SubtitleSettings.Children.Add(FutureLightBox);
        SubtitleSettings.Children.Add(FutureLightSizeBox);
        SubtitleSettings.Children.Add(ShowSourceBox);
        SubtitleSettings.Children.Add(RestoreRecommendedButton);

        StartupWithWindowsBox = new CheckBox();
        StartupWithWindowsBox.Click += StartupWithWindowsClick;
        StartupStatus = new TextBlock();
        ModelBox = new ComboBox();
        ModelBox.SelectionChanged += ModelChanged;
        AudioSourceBox = new ComboBox();
        AudioSourceBox.SelectionChanged += AudioSourceChanged;
        DeviceBox = new ComboBox();
        RefreshDevicesButton = new Button();
        RefreshDevicesButton.Click += RefreshDevicesClick;
        DevicePanel = new Grid();
        DevicePanel.ColumnDefinitions.Add(new ColumnDefinition());
        DevicePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(DeviceBox, 0);
        Grid.SetColumn(RefreshDevicesButton, 1);
        DevicePanel.Children.Add(DeviceBox);
        DevicePanel.Children.Add(RefreshDevicesButton);
        AudioHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutoSilenceBox = new CheckBox();
        GeneralSettings = new StackPanel();
        GeneralSettings.Children.Add(StartupWithWindowsBox);
        GeneralSettings.Children.Add(StartupStatus);
        GeneralSettings.Children.Add(ModelBox);
        GeneralSettings.Children.Add(AudioSourceBox);
        GeneralSettings.Children.Add(DevicePanel);
        GeneralSettings.Children.Add(AudioHint);
        GeneralSettings.Children.Add(AutoSilenceBox);

        BackendModeBox = new ComboBox();
        BackendModeBox.SelectionChanged += BackendModeChanged;
        PublicAddressBox = new TextBox();
        PublicAddressPanel = new StackPanel();
        PublicAddressPanel.Children.Add(PublicAddressBox);
        PrivateStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        PrivateConnectButton = new Button();
        PrivateConnectButton.Click += PrivateConnectClick;
        PrivateCancelButton = new Button();
        PrivateCancelButton.Click += PrivateCancelClick;
        PrivateDisconnectButton = new Button();
        PrivateDisconnectButton.Click += PrivateDisconnectClick;
        PrivateConnectionPanel = new StackPanel();
        PrivateConnectionPanel.Children.Add(PublicAddressPanel);
        PrivateConnectionPanel.Children.Add(PrivateStatus);
        PrivateConnectionPanel.Children.Add(PrivateConnectButton);
        PrivateConnectionPanel.Children.Add(PrivateCancelButton);
        PrivateConnectionPanel.Children.Add(PrivateDisconnectButton);
        AccountEmailLabel = new TextBlock();
        BalanceLabel = new TextBlock();
        RenewButton = new Button();
        RenewButton.Click += RenewClick;
        LogoutButton = new Button();
        LogoutButton.Click += LogoutClick;
        PrivateAccountSettingsButton = new Button();
        PrivateAccountSettingsButton.Click += PrivateAccountClick;
        PrivateHelp = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var advancedContent = new StackPanel();
        advancedContent.Children.Add(PrivateAccountSettingsButton);
        advancedContent.Children.Add(PrivateHelp);
        AdvancedSettings = new Expander { Content = advancedContent };
        BackendStatus = new TextBlock();
        HealthLabel = new TextBlock();
        HealthDetail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AudioStats = new TextBlock();
        SentLabel = new TextBlock();
        RelayLabel = new TextBlock();
        CaptionCountLabel = new TextBlock();
        HotkeyStatus = new TextBlock();
        var diagnosticsContent = new StackPanel();
        diagnosticsContent.Children.Add(BackendStatus);
        diagnosticsContent.Children.Add(HealthLabel);
        diagnosticsContent.Children.Add(HealthDetail);
        diagnosticsContent.Children.Add(AudioStats);
        diagnosticsContent.Children.Add(SentLabel);
        diagnosticsContent.Children.Add(RelayLabel);
        diagnosticsContent.Children.Add(CaptionCountLabel);
        diagnosticsContent.Children.Add(HotkeyStatus);
        DiagnosticsPanel = new Expander { Content = diagnosticsContent };
        AccountSettings = new StackPanel();
        AccountSettings.Children.Add(BackendModeBox);
        AccountSettings.Children.Add(PrivateConnectionPanel);
        AccountSettings.Children.Add(AccountEmailLabel);
        AccountSettings.Children.Add(BalanceLabel);
        AccountSettings.Children.Add(RenewButton);
        AccountSettings.Children.Add(LogoutButton);
        AccountSettings.Children.Add(AdvancedSettings);
        AccountSettings.Children.Add(DiagnosticsPanel);

        var settingsContent = new StackPanel();
        settingsContent.Children.Add(SubtitleSettings);
        settingsContent.Children.Add(GeneralSettings);
        settingsContent.Children.Add(AccountSettings);
        var settingsScroll = new ScrollViewer { Content = settingsContent };
        Grid.SetColumn(settingsScroll, 1);
        SettingsPage.Children.Add(settingsScroll);
        Grid.SetRow(SettingsPage, 2);
        RootView.Children.Add(SettingsPage);

        Content = RootView;
    }

    private void UpdateControls()
    {
        if (_loginWindow is null)
            return;

        bool refreshingDevices = _run is { IsCompleted: false };
        bool loggedIn = _account?.Snapshot.HasSession == true;
        bool operationsIdle = _account is not null && !_startingAccount && !_busy && !refreshingDevices && !_paused && !_closing;
        RequestCodeButton.IsEnabled = LoginButton.IsEnabled = operationsIdle && !loggedIn;
        CodeBox.IsEnabled = operationsIdle && !loggedIn;
        EmailBox.IsEnabled = operationsIdle && !loggedIn && !_codeSent;
        _loginWindow.ChangeEmailButton.IsEnabled = operationsIdle && !loggedIn;
        RenewButton.IsEnabled = operationsIdle && loggedIn;
        LogoutButton.IsEnabled = operationsIdle;
        LogoutButton.Content = loggedIn ? "退出登录" : "清除本机登录";
        AudioSourceBox.IsEnabled = DeviceBox.IsEnabled = RefreshDevicesButton.IsEnabled =
            !refreshingDevices && !_paused && !_busy && !_closing && !_refreshingDevices;
        AutoSilenceBox.IsEnabled = AudioSourceBox.SelectedIndex == 1 && !refreshingDevices && !_paused && !_busy && !_closing;
        StartButton.Content = refreshingDevices || _paused ? "■" : "▶";
        MainActionLabel.Text = refreshingDevices ? "停止字幕" : _paused ? "已暂停" : "开始字幕";
        AutomationProperties.SetName(StartButton, refreshingDevices || _paused ? "停止字幕" : "开始字幕");
        TargetLanguageBox.IsEnabled = ModelBox.IsEnabled = !refreshingDevices && !_paused && !_closing;
        SourceLanguageBox.IsEnabled = TargetLanguageBox.IsEnabled && ModelBox.SelectedIndex != 1;
        AccountButton.Content = loggedIn ? "账号 →" : "邮箱登录 →";
        AccountButton.IsEnabled = !_closing;
        StartButton.IsEnabled = (refreshingDevices || _paused || BackendUsable && loggedIn) &&
                                !_busy && !_closing && !_refreshingDevices && !_commandBusy && !_stopping;
        BackendModeBox.IsEnabled = !_startingAccount && !_busy && !refreshingDevices && !_paused && !_closing;
        PrivateConnectionPanel.Visibility = RemoteMode ? Visibility.Visible : Visibility.Collapsed;
        PrivateConnectButton.IsEnabled = RemoteMode && !RemoteConnectionUsable && !_busy && !refreshingDevices && !_paused && !_closing;
        PrivateCancelButton.IsEnabled = _privateConnectCancellation is not null && !_closing;
        PrivateDisconnectButton.IsEnabled = RemoteMode && (_publicConnection is not null || _privateConnection is not null || _validationPrivateEndpoint is not null) && !_busy && !_closing;
        PublicAddressPanel.Visibility = _publicMode ? Visibility.Visible : Visibility.Collapsed;
        PublicAddressBox.IsEnabled = _publicMode && _publicConnection is null && !_busy && !refreshingDevices && !_paused && !_closing;
        PrivateAccountSettingsButton.IsEnabled = !_busy && !_closing && _privateConnection is null && _validationPrivateEndpoint is null;
        PauseButton.Content = _paused ? "恢复" : "暂停";
        PauseButton.IsEnabled = !_closing && !_busy && !_commandBusy && !_stopping &&
                                (_paused || (refreshingDevices && (_live is not null || _session?.State == SessionState.Running)));
        OverlayToggleButton.Content = _overlay?.Visible == true ? "隐藏字幕窗" : "显示字幕窗";
        OverlayEditButton.Content = _overlay?.Display.IsEditing == true ? "完成调整" : "调整字幕";
        OverlayToggleButton.IsEnabled = OverlayEditButton.IsEnabled = OverlayResetButton.IsEnabled = !_closing && _overlay is not null;
        _overlay?.State(_overlayState, PauseButton.IsEnabled, RemoteMode);
        _overlay?.Control.SetTransport(StartButton.IsEnabled && !refreshingDevices && !_paused,
            StartButton.IsEnabled && (refreshingDevices || _paused));
    }

    private static string Friendly(Exception exception)
    {
        return exception switch
        {
            BackendException e => e.Message,
            CredentialStoreException e => e.Message,
            AudioCaptureException e => e.Message,
            SubtitleCapacityException e => e.Message,
            FileNotFoundException => "缺少本地模拟后台或固定样本，请先运行构建脚本。",
            InvalidDataException => "固定样本格式无效，需要 16 kHz 单声道 PCM16 WAV。",
            _ => "操作未完成，请检查连接或播放设备后重试。"
        };
    }

    private async Task SmokeAsync(string output)
    {
        var checks = new List<string>();
        await WaitUntilAsync(() => _live is { Connections: 1, State: LiveStreamState.Active }, "connection");
        checks.Add($"connection:pipe={SidecarLocation.PipeName}");
        checks.Add("local-account-required");
        if (_live is null)
            throw new InvalidOperationException("The local service did not start.");
        await WaitUntilAsync(() => CaptionHistory.Count >= 1 && _live?.Snapshot.Pending?.IsFinal == false && _recorder is not null, "pending");
        checks.Add($"pending:sequence={_live!.Snapshot.Pending!.Sequence}");
        await WaitUntilAsync(() => CaptionHistory.Count >= 4, "caption");
        checks.Add($"caption:source={CaptionHistory[1].DisplayText},target={CaptionHistory[0].DisplayText}");
        await base.Dispatcher.InvokeAsync(SubtitleSettingClick);
        int prefixedWidth;
        using (var png = new MemoryStream(File.ReadAllBytes(output)))
        {
            var decoder = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var first = decoder.Frames[0];
            prefixedWidth = first.PixelWidth;
            if (first.Format != PixelFormats.Pbgra32 || prefixedWidth != 1512)
                throw new InvalidOperationException("Unexpected normalized App store PNG contract.");
        }
        checks.Add($"providers:{_overlay!.Control.RenderProvider},{_overlay.Display.RenderProvider}");
        await base.Dispatcher.InvokeAsync(() =>
        {
            _overlay.Control.Appearance = new OverlayAppearance(28, 3, 0.007);
            _overlay.AdjustIfDoubleClick(8);
        });
        if (await base.Dispatcher.InvokeAsync(SubtitleStore.TryRead) is not { } serializedAppearance)
            throw new InvalidOperationException("Subtitle settings did not persist appearance.");
        if (serializedAppearance.FontSize != 28 || serializedAppearance.MaximumRows != 3 || serializedAppearance.Opacity != 0.7)
            throw new InvalidOperationException("Subtitle settings persisted an incorrect appearance.");
        await base.Dispatcher.InvokeAsync(() => _overlay.Control.Appearance = OverlayAppearance.Normal);
        MainWindow replacement = await base.Dispatcher.InvokeAsync(() =>
        {
            var window = new MainWindow(_options) { ShowInTaskbar = false };
            window.Show();
            return window;
        });
        if (await base.Dispatcher.InvokeAsync(SubtitleStore.TryRead) is not { } persistedAppearance)
            throw new InvalidOperationException("Subtitle settings were not persisted.");
        if (persistedAppearance.FontSize != serializedAppearance.FontSize ||
            persistedAppearance.MaximumRows != serializedAppearance.MaximumRows ||
            persistedAppearance.Opacity != serializedAppearance.Opacity)
            throw new InvalidOperationException("Subtitle settings were not restored across replacement.");
        bool delayedValuePreserved = replacement._delayTimer?.IsEnabled == true;
        await base.Dispatcher.InvokeAsync(replacement.Close);
        checks.Add($"subtitle-settings:restored={delayedValuePreserved}");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        await base.Dispatcher.InvokeAsync(() => RenderCaptureAsync(output));
        await WaitUntilAsync(() => _completedPreviewRenders >= 1, "screenshot");
        using (var png = new MemoryStream(File.ReadAllBytes(output)))
        {
            var decoder = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var first = decoder.Frames[0];
            if (first.Format != PixelFormats.Pbgra32 || first.PixelWidth != prefixedWidth)
                throw new InvalidOperationException("Changing subtitle settings changed the normalized App store PNG contract.");
        }
        File.WriteAllLines(Path.ChangeExtension(output, ".txt"), checks);
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closing)
            return;
        e.Cancel = true;
        WriteDiagnostics("close-requested");
        _closing = true;
        _delayTimer?.Stop();
        UpdateControls();
        var connectionClose = _publicMode ? _publicConnection?.DisposeAsync() ?? ValueTask.CompletedTask : ValueTask.CompletedTask;
        var validationConnectionClose = _privateConnectionValidationCancellation?.CancelAsync() ?? Task.CompletedTask;
        _privateConnectionValidationCancellation?.Dispose();
        _privateConnectionValidationCancellation = null;
        _privateConnectCancellation?.Cancel();
        if (_session is not null)
            await _session.DisposeAsync(CancellationToken.None);
        _session = null;
        _overlay?.Hide();
        Exception? cleanupFailure = null;
        try
        {
            StopLiveRuntime();
            await Task.WhenAll(_run ?? Task.CompletedTask, _stopCleanup ?? Task.CompletedTask);
            ApplyCleanupResult();
        }
        catch (Exception exception) { cleanupFailure = exception; }
        try { await connectionClose; }
        catch (TransportFailedException exception) { cleanupFailure ??= exception; }
        try { await validationConnectionClose; }
        catch (OperationCanceledException) { }
        _validationPrivateTransport?.Dispose();
        _validationPrivateTransport = null;
        _privateConnectCancellation?.Dispose();
        _privateConnectCancellation = null;
        _hotkeys.Dispose();
        _backend.Stop();
        await Task.WhenAll(_modelDownload, _remoteSetup, _statusTimer.DisposeAsync().AsTask(), _loginTimer.DisposeAsync().AsTask());
        _fullClose = true;
        _loginWindow?.Close();
        _loginWindow = null;
        _overlay?.Dispose();
        Close();
        WriteDiagnostics("close-finished");
        if (cleanupFailure is not null)
        {
            await DiagnosticsStore.AppendAsync("A managed local backend did not stop cleanly.");
            Environment.Exit(GracefulCleanupExitCode);
        }
    }

    private sealed class OperatorWindowScope : IDisposable
    {
        internal Window Window { get; }
        public OperatorWindowScope(Window window) => Window = window;
        public void Dispose() => Window.Close();
    }

    private sealed class PrivateFixtureStore : ITokenStore
    {
        private string? _token;
        public ValueTask<string?> LoadAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(_token);
        public ValueTask SaveAsync(string refreshToken, CancellationToken cancellationToken = default)
        {
            _token = refreshToken;
            return ValueTask.CompletedTask;
        }
        public ValueTask ClearAsync(CancellationToken cancellationToken = default)
        {
            _token = null;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class PrivateFixtureCodeHandler : DelegatingHandler
    {
        private readonly Uri _fixture;
        internal string? FixtureCode { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri?.GetLeftPart(UriPartial.Authority) != _fixture.GetLeftPart(UriPartial.Authority))
                throw new InvalidOperationException("Fixture transport must be this process's owned mock.");
            var response = await base.SendAsync(request, cancellationToken);
            if (request.RequestUri.AbsolutePath == "/v1/auth/request-code")
            {
                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                FixtureCode = body.RootElement.GetProperty("dev_code").GetString();
            }
            return response;
        }
    }

    internal static byte[] Pixels(BitmapSource image)
    {
        var bytes = new byte[image.PixelWidth * image.PixelHeight * 4];
        image.CopyPixels(bytes, image.PixelWidth * 4, 0);
        return bytes;
    }

    private sealed class WindowPreviewScope : IDisposable
    {
        internal Window Window { get; }
        public WindowPreviewScope(Window window) => Window = window;
        public void Dispose()
        {
            if (Window.IsVisible)
                Window.Close();
        }
    }

    private sealed partial class PreviewRenderState
    {
        public List<string> checks;
        public byte[] pixels;
        public DpiScale dpi;
        public BitmapSource @field;

        internal void Check(bool value, string name)
        {
            if (!value)
                throw new InvalidOperationException(name);
            checks.Add(name);
        }
    }

    internal static byte[] CapturePixels(BitmapSource image)
    {
        var bytes = new byte[image.PixelWidth * image.PixelHeight * 4];
        image.CopyPixels(bytes, image.PixelWidth * 4, 0);
        return bytes;
    }

    private static void Check(bool pass, string name, ref BuildCheckState state)
    {
        if (!pass)
            throw new InvalidOperationException("build86 " + name);
        state.checks.Add(name);
    }

    private Task UpdateAsync(LiveStreamEvent item) => base.Dispatcher.InvokeAsync(() => LiveEvent(item)).Task;

    private bool RemoteReady() => !RemoteMode || RemoteConnectionUsable;

    private bool PrivateEdit() => _privateMode && !_busy;

    private bool PrivateLogin() => _account?.Snapshot.HasSession == true;

    private bool PrivateActive() => _live?.Snapshot is { Connections: 1, State: LiveStreamState.Active };

    private bool PrivatePaused() => _paused && !_commandBusy && _live is null;

    private bool PrivateReceiving() => !_paused && _live?.Snapshot is { Connections: 1, State: LiveStreamState.Active };

    private static void Check(bool pass, string name, ref PreviewCheckState a)
    {
        if (!pass)
            throw new InvalidOperationException(name);
        a.checks.Add(name);
    }

    private static void Check(bool value, string name, ref FirstWindowOrchestration a)
    {
        if (!value)
            throw new InvalidOperationException(name);
        a.checks.Add(name);
    }

    private void OverlayStepClick()
    {
        OverlayTransportClick(false);
    }

    private void OverlayTransportClick()
    {
        OverlayTransportClick(true);
    }

    private void OverlayEditVisibility(bool edit)
    {
        UpdateControls();
    }

    private void PauseClick()
    {
        TogglePauseAsync();
    }

    private void OverlayEditClick()
    {
        _overlay!.Edit();
    }
}
