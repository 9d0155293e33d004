/*
 * Builds the main window's whole interface in code rather than from markup, and exposes a helper
 * that reads a bitmap's raw pixels. InitializeComponent runs once: it creates each control, stores
 * it in a field, hooks its events to the window's handlers, and nests everything into RootView.
 * The translation and settings pages share one grid row, and SettingsPage starts collapsed. Some
 * selections are made only after the controls their handlers fill have been created.
 */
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
    /// <summary>
    /// Handlers reach the controls through these fields, which only InitializeComponent assigns.
    /// </summary>
    internal Grid RootView;
    internal Image BrandIcon;
    internal TextBlock ModeLabel;
    internal Button AccountButton;
    internal TextBlock AccountButtonLabel;
    internal RadioButton TranslationTab;
    internal RadioButton SettingsTab;
    internal ScrollViewer TranslationPage;
    internal ComboBox SourceLanguageBox;
    internal ComboBox TargetLanguageBox;
    internal Button StartButton;
    internal TextBlock StartGlyph;
    internal TextBlock MainActionLabel;
    internal TextBlock TranslationStatus;
    internal Button PauseButton;
    internal Border CaptionPreviewPanel;
    internal TextBlock CaptionPreview;
    internal TextBlock CaptionKind;
    internal Button HistoryButton;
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
    internal TextBlock ModelDescription;
    internal ComboBox AudioSourceBox;
    internal Grid DevicePanel;
    internal ComboBox DeviceBox;
    internal Button RefreshDevicesButton;
    internal TextBlock AudioHint;
    internal CheckBox AutoSilenceBox;
    internal StackPanel AccountSettings;
    internal Button DeveloperContactButton;
    internal StackPanel TechnicalConnectionSettings;
    internal ComboBox BackendModeBox;
    internal StackPanel PrivateConnectionPanel;
    internal StackPanel PublicAddressPanel;
    internal TextBox PublicAddressBox;
    internal TextBlock PrivateStatus;
    internal Button PrivateConnectButton;
    internal Button PrivateCancelButton;
    internal Button PrivateDisconnectButton;
    internal Border SignedOutAccount;
    internal Button AccountLoginButton;
    internal Border SignedInAccount;
    internal TextBlock AccountEmailLabel;
    internal TextBlock BalanceLabel;
    internal Button RenewButton;
    internal Button LogoutButton;
    internal TextBlock AccountFeedback;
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
    internal TextBlock CredentialStorageHint;
    internal Border CustomerNoticePanel;
    internal TextBlock CustomerNotice;
    internal Button CustomerRetryButton;
    internal Button CustomerCancelButton;
    /// <summary>
    /// Makes InitializeComponent idempotent, so a second call adds no duplicate handlers or
    /// controls.
    /// </summary>
    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Loaded += OnLoaded;
        Closing += OnClosing;
        // SizeForPage sets the height (350 for the translation page, 475-530 for settings) plus
        // the chrome; RootView fills the window so the chrome is what lies outside it.
        Width = 410;
        MinWidth = 360;
        Height = 390;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        RootView = new Grid { Margin = new Thickness(12) };
        RootView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootView.RowDefinitions.Add(new RowDefinition());
        RootView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        BrandIcon = new Image { Source = ProductBrand.WindowIcon, Width = 29, Height = 29, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(BrandIcon, BitmapScalingMode.HighQuality);
        ModeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        AccountButtonLabel = new TextBlock { Text = "登录" };
        AccountButton = new Button { Content = AccountButtonLabel, Padding = new Thickness(10, 2, 10, 2) };
        AccountButton.Click += OpenLoginClick;
        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(ModeLabel, 1);
        Grid.SetColumn(AccountButton, 2);
        header.Children.Add(BrandIcon);
        header.Children.Add(ModeLabel);
        header.Children.Add(AccountButton);
        Grid.SetRow(header, 0);
        RootView.Children.Add(header);

        TranslationTab = new RadioButton { Content = "翻译", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
        TranslationTab.Click += TranslationPageClick;
        SettingsTab = new RadioButton { Content = "设置" };
        SettingsTab.Click += SettingsPageClick;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        tabs.Children.Add(TranslationTab);
        tabs.Children.Add(SettingsTab);
        Grid.SetRow(tabs, 1);
        RootView.Children.Add(tabs);

        // The Tag of each item is the protocol language code (StartConfiguration). The source box
        // starts with "auto" and lists English next, the target box starts with Chinese; index 1 is
        // English in both.
        (string Code, string Name)[] languages =
        [
            ("zh", "中文"), ("en", "英语"), ("ja", "日语"), ("ko", "韩语"), ("ru", "俄语"), ("fr", "法语"),
            ("de", "德语"), ("pt", "葡萄牙语"), ("es", "西班牙语"), ("it", "意大利语"), ("id", "印尼语"),
            ("vi", "越南语"), ("th", "泰语"), ("ar", "阿拉伯语"), ("yue", "粤语"), ("hi", "印地语"),
            ("el", "希腊语"), ("tr", "土耳其语")
        ];
        SourceLanguageBox = new ComboBox();
        SourceLanguageBox.Items.Add(new ComboBoxItem { Content = "自动检测", Tag = "auto" });
        foreach (var (code, name) in languages.OrderBy(language => language.Code != "en"))
            SourceLanguageBox.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        SourceLanguageBox.SelectedIndex = 0;
        TargetLanguageBox = new ComboBox();
        foreach (var (code, name) in languages)
            TargetLanguageBox.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        TargetLanguageBox.SelectedIndex = 0;
        var languageRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        languageRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        languageRow.ColumnDefinitions.Add(new ColumnDefinition());
        languageRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        languageRow.ColumnDefinitions.Add(new ColumnDefinition());
        var languageArrow = new TextBlock { Text = "→", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
        languageRow.Children.Add(new TextBlock { Text = "原文", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        Grid.SetColumn(SourceLanguageBox, 1);
        Grid.SetColumn(languageArrow, 2);
        Grid.SetColumn(TargetLanguageBox, 3);
        languageRow.Children.Add(SourceLanguageBox);
        languageRow.Children.Add(languageArrow);
        languageRow.Children.Add(TargetLanguageBox);

        StartGlyph = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
        MainActionLabel = new TextBlock();
        var startContent = new StackPanel { Orientation = Orientation.Horizontal };
        startContent.Children.Add(StartGlyph);
        startContent.Children.Add(MainActionLabel);
        StartButton = new Button { Content = startContent, Padding = new Thickness(8) };
        StartButton.Click += StartClick;
        PauseButton = new Button { Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0) };
        PauseButton.Click += PauseClick;
        var actionRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        actionRow.ColumnDefinitions.Add(new ColumnDefinition());
        actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(PauseButton, 1);
        actionRow.Children.Add(StartButton);
        actionRow.Children.Add(PauseButton);
        TranslationStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        CaptionPreview = new TextBlock { Text = "字幕将显示在独立悬浮窗口", TextWrapping = TextWrapping.Wrap, FontSize = 16 };
        CaptionKind = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 0) };
        var captionContent = new StackPanel();
        captionContent.Children.Add(CaptionPreview);
        captionContent.Children.Add(CaptionKind);
        CaptionPreviewPanel = new Border { Child = captionContent, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 8) };
        HistoryButton = new Button { Content = "字幕记录", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 2, 10, 2) };
        HistoryButton.Click += HistoryClick;
        var translationContent = new StackPanel();
        translationContent.Children.Add(languageRow);
        translationContent.Children.Add(actionRow);
        translationContent.Children.Add(TranslationStatus);
        translationContent.Children.Add(CaptionPreviewPanel);
        translationContent.Children.Add(HistoryButton);
        TranslationPage = new ScrollViewer { Content = translationContent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(TranslationPage, 2);
        RootView.Children.Add(TranslationPage);

        SettingsPage = new Grid { Visibility = Visibility.Collapsed };
        SettingsPage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        SettingsPage.ColumnDefinitions.Add(new ColumnDefinition());
        GeneralCategory = new RadioButton { Name = "GeneralCategory", Content = "常规", IsChecked = true, Margin = new Thickness(0, 0, 16, 8) };
        GeneralCategory.Click += SettingsCategoryClick;
        SubtitleCategory = new RadioButton { Name = "SubtitleCategory", Content = "字幕", Margin = new Thickness(0, 0, 16, 8) };
        SubtitleCategory.Click += SettingsCategoryClick;
        AccountCategory = new RadioButton { Name = "AccountCategory", Content = "账户", Margin = new Thickness(0, 0, 16, 8) };
        AccountCategory.Click += SettingsCategoryClick;
        var categories = new StackPanel();
        categories.Children.Add(GeneralCategory);
        categories.Children.Add(SubtitleCategory);
        categories.Children.Add(AccountCategory);
        Grid.SetColumn(categories, 0);
        SettingsPage.Children.Add(categories);

        // The code adds the font sizes (InitializePresentation) and maps rows to index + 1 and the
        // light size to 100/125/150 by index (SyncSubtitleSettings); the slider shows transparency.
        SubtitleFontBox = new ComboBox();
        SubtitleFontBox.SelectionChanged += SubtitleFontSelected;
        SubtitleFontSlider = new Slider { Minimum = 14, Maximum = 32 };
        SubtitleFontSlider.ValueChanged += SubtitleFontChanged;
        SubtitleRowsBox = new ComboBox();
        foreach (var rows in Enumerable.Range(1, 6))
            SubtitleRowsBox.Items.Add(rows + " 行");
        SubtitleRowsBox.SelectionChanged += SubtitleRowsChanged;
        SubtitleOpacitySlider = new Slider { Minimum = 0, Maximum = 1 };
        SubtitleOpacitySlider.ValueChanged += SubtitleOpacityChanged;
        OverlayResetButton = new Button { Content = "重置位置", Padding = new Thickness(8, 2, 8, 2) };
        OverlayResetButton.Click += OverlayResetClick;
        OverlayEditButton = new Button { Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        OverlayEditButton.Click += OverlayEditClick;
        OverlayToggleButton = new Button { Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        OverlayToggleButton.Click += OverlayToggleClick;
        DoubleClickAdjustBox = new CheckBox { Content = "双击状态图标调整字幕", Margin = new Thickness(0, 4, 0, 4) };
        DoubleClickAdjustBox.Click += DoubleClickAdjustChanged;
        FutureLightBox = new CheckBox { Content = "显示状态光", Margin = new Thickness(0, 4, 0, 4) };
        FutureLightBox.Click += SubtitlePreferenceChanged;
        FutureLightSizeBox = new ComboBox();
        FutureLightSizeBox.Items.Add("100%");
        FutureLightSizeBox.Items.Add("125%");
        FutureLightSizeBox.Items.Add("150%");
        FutureLightSizeBox.SelectionChanged += FutureLightSizeChanged;
        ShowSourceBox = new CheckBox { Content = "显示原文", Margin = new Thickness(0, 4, 0, 4) };
        ShowSourceBox.Click += SubtitlePreferenceChanged;
        RestoreRecommendedButton = new Button { Content = "恢复推荐设置", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        RestoreRecommendedButton.Click += RestoreRecommendedClick;
        var overlayButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        overlayButtons.Children.Add(OverlayResetButton);
        overlayButtons.Children.Add(OverlayEditButton);
        overlayButtons.Children.Add(OverlayToggleButton);
        SubtitleSettings = new StackPanel();
        SubtitleSettings.Children.Add(Row("字体大小", SubtitleFontBox));
        SubtitleSettings.Children.Add(Row("", SubtitleFontSlider));
        SubtitleSettings.Children.Add(Row("显示行数", SubtitleRowsBox));
        SubtitleSettings.Children.Add(Row("透明度", SubtitleOpacitySlider));
        SubtitleSettings.Children.Add(overlayButtons);
        SubtitleSettings.Children.Add(DoubleClickAdjustBox);
        SubtitleSettings.Children.Add(FutureLightBox);
        SubtitleSettings.Children.Add(Row("状态光大小", FutureLightSizeBox));
        SubtitleSettings.Children.Add(ShowSourceBox);
        SubtitleSettings.Children.Add(RestoreRecommendedButton);

        StartupWithWindowsBox = new CheckBox { Content = "开机时自动启动", Margin = new Thickness(0, 4, 0, 4) };
        StartupWithWindowsBox.Click += StartupWithWindowsClick;
        StartupStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray };
        // ModelBox: Tag is the protocol model, index 0 standard and 1 advanced (InitializePresentation).
        ModelBox = new ComboBox();
        ModelBox.Items.Add(new ComboBoxItem { Content = "Swift", Tag = "standard" });
        ModelBox.Items.Add(new ComboBoxItem { Content = "Balanced", Tag = "advanced" });
        ModelBox.SelectionChanged += ModelChanged;
        ModelBox.SelectedIndex = 0;
        ModelDescription = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) };
        AudioSourceBox = new ComboBox();
        AudioSourceBox.Items.Add("固定英文样本");
        AudioSourceBox.Items.Add("系统播放声音");
        AudioSourceBox.SelectionChanged += AudioSourceChanged;
        DeviceBox = new ComboBox();
        RefreshDevicesButton = new Button { Content = "刷新", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        RefreshDevicesButton.Click += RefreshDevicesClick;
        DevicePanel = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        DevicePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        DevicePanel.ColumnDefinitions.Add(new ColumnDefinition());
        DevicePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(DeviceBox, 1);
        Grid.SetColumn(RefreshDevicesButton, 2);
        DevicePanel.Children.Add(new TextBlock { Text = "播放设备", VerticalAlignment = VerticalAlignment.Center });
        DevicePanel.Children.Add(DeviceBox);
        DevicePanel.Children.Add(RefreshDevicesButton);
        AudioHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray };
        // Selected once the device panel and the hint exist, so AudioSourceChanged fills them.
        AudioSourceBox.SelectedIndex = 1;
        AutoSilenceBox = new CheckBox { Content = "无声时自动暂停", IsChecked = true, Margin = new Thickness(0, 4, 0, 4) };
        GeneralSettings = new StackPanel();
        GeneralSettings.Children.Add(StartupWithWindowsBox);
        GeneralSettings.Children.Add(StartupStatus);
        GeneralSettings.Children.Add(Row("翻译模型", ModelBox));
        GeneralSettings.Children.Add(ModelDescription);
        GeneralSettings.Children.Add(Row("音频来源", AudioSourceBox));
        GeneralSettings.Children.Add(DevicePanel);
        GeneralSettings.Children.Add(AudioHint);
        GeneralSettings.Children.Add(AutoSilenceBox);

        DeveloperContactButton = new Button { Content = "联系开发者", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(8, 2, 8, 2) };
        DeveloperContactButton.Click += DeveloperContactClick;
        // BackendModeBox: 0 local mock, 1 private, 2 public (BackendModeChanged).
        BackendModeBox = new ComboBox();
        BackendModeBox.Items.Add("本地模拟");
        BackendModeBox.Items.Add("私有后台");
        BackendModeBox.Items.Add("公网服务");
        BackendModeBox.SelectionChanged += BackendModeChanged;
        BackendModeBox.SelectedIndex = 0;
        PublicAddressBox = new TextBox { Text = ElroNix.Core.Connectivity.PublicBackendConnection.DefaultAddress };
        PublicAddressPanel = new StackPanel();
        PublicAddressPanel.Children.Add(Row("服务地址", PublicAddressBox));
        PrivateStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        PrivateConnectButton = new Button { Content = "连接", Padding = new Thickness(8, 2, 8, 2) };
        PrivateConnectButton.Click += PrivateConnectClick;
        PrivateCancelButton = new Button { Content = "取消", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        PrivateCancelButton.Click += PrivateCancelClick;
        PrivateDisconnectButton = new Button { Content = "断开", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        PrivateDisconnectButton.Click += PrivateDisconnectClick;
        var connectionButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        connectionButtons.Children.Add(PrivateConnectButton);
        connectionButtons.Children.Add(PrivateCancelButton);
        connectionButtons.Children.Add(PrivateDisconnectButton);
        PrivateConnectionPanel = new StackPanel();
        PrivateConnectionPanel.Children.Add(PublicAddressPanel);
        PrivateConnectionPanel.Children.Add(PrivateStatus);
        PrivateConnectionPanel.Children.Add(connectionButtons);
        TechnicalConnectionSettings = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        TechnicalConnectionSettings.Children.Add(Row("后台", BackendModeBox));
        TechnicalConnectionSettings.Children.Add(PrivateConnectionPanel);

        AccountLoginButton = new Button { Content = "邮箱登录", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        AccountLoginButton.Click += OpenLoginClick;
        var signedOutContent = new StackPanel();
        signedOutContent.Children.Add(new TextBlock { Text = "尚未登录，登录后即可开始字幕。", TextWrapping = TextWrapping.Wrap });
        signedOutContent.Children.Add(AccountLoginButton);
        SignedOutAccount = new Border { Child = signedOutContent, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(8) };
        AccountEmailLabel = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        BalanceLabel = new TextBlock();
        RenewButton = new Button { Content = "刷新账户", Padding = new Thickness(8, 2, 8, 2) };
        RenewButton.Click += RenewClick;
        LogoutButton = new Button { Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        LogoutButton.Click += LogoutClick;
        var accountButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        accountButtons.Children.Add(RenewButton);
        accountButtons.Children.Add(LogoutButton);
        var signedInContent = new StackPanel();
        signedInContent.Children.Add(Row("邮箱", AccountEmailLabel));
        signedInContent.Children.Add(Row("剩余时长", BalanceLabel));
        signedInContent.Children.Add(accountButtons);
        SignedInAccount = new Border { Child = signedInContent, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(8) };
        AccountFeedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };

        PrivateAccountSettingsButton = new Button { Content = "私有账号设置", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2) };
        PrivateAccountSettingsButton.Click += PrivateAccountClick;
        PrivateHelp = new TextBlock { Text = "私有后台经 SSH 隧道连接；请先在私有账号设置中填写服务器与身份信息。", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 0) };
        var advancedContent = new StackPanel();
        advancedContent.Children.Add(PrivateAccountSettingsButton);
        advancedContent.Children.Add(PrivateHelp);
        AdvancedSettings = new Expander { Header = "高级设置", Content = advancedContent, Margin = new Thickness(0, 8, 0, 0) };
        BackendStatus = new TextBlock();
        HealthLabel = new TextBlock { Text = "尚未开始采集" };
        HealthDetail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AudioStats = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SentLabel = new TextBlock { Text = "0.0 秒" };
        RelayLabel = new TextBlock { Text = "0.0 秒" };
        CaptionCountLabel = new TextBlock { Text = "0" };
        HotkeyStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var diagnosticsContent = new StackPanel();
        diagnosticsContent.Children.Add(Row("服务状态", BackendStatus));
        diagnosticsContent.Children.Add(Row("采集状态", HealthLabel));
        diagnosticsContent.Children.Add(HealthDetail);
        diagnosticsContent.Children.Add(AudioStats);
        diagnosticsContent.Children.Add(Row("已发送音频", SentLabel));
        diagnosticsContent.Children.Add(Row("已转发音频", RelayLabel));
        diagnosticsContent.Children.Add(Row("字幕事件", CaptionCountLabel));
        diagnosticsContent.Children.Add(HotkeyStatus);
        DiagnosticsPanel = new Expander { Header = "诊断信息", Content = diagnosticsContent, Margin = new Thickness(0, 8, 0, 0) };
        CredentialStorageHint = new TextBlock { Text = "登录信息由 Windows 凭据管理器保存。", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0) };
        AccountSettings = new StackPanel();
        AccountSettings.Children.Add(DeveloperContactButton);
        AccountSettings.Children.Add(TechnicalConnectionSettings);
        AccountSettings.Children.Add(SignedOutAccount);
        AccountSettings.Children.Add(SignedInAccount);
        AccountSettings.Children.Add(AccountFeedback);
        AccountSettings.Children.Add(AdvancedSettings);
        AccountSettings.Children.Add(DiagnosticsPanel);
        AccountSettings.Children.Add(CredentialStorageHint);

        var settingsContent = new StackPanel();
        settingsContent.Children.Add(SubtitleSettings);
        settingsContent.Children.Add(GeneralSettings);
        settingsContent.Children.Add(AccountSettings);
        var settingsScroll = new ScrollViewer { Content = settingsContent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(settingsScroll, 1);
        SettingsPage.Children.Add(settingsScroll);
        Grid.SetRow(SettingsPage, 2);
        RootView.Children.Add(SettingsPage);

        CustomerNotice = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CustomerRetryButton = new Button { Content = "重试", Padding = new Thickness(8, 2, 8, 2) };
        CustomerRetryButton.Click += CustomerRetryClick;
        CustomerCancelButton = new Button { Content = "取消", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
        CustomerCancelButton.Click += CustomerCancelClick;
        var noticeButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        noticeButtons.Children.Add(CustomerRetryButton);
        noticeButtons.Children.Add(CustomerCancelButton);
        var noticeContent = new StackPanel();
        noticeContent.Children.Add(CustomerNotice);
        noticeContent.Children.Add(noticeButtons);
        CustomerNoticePanel = new Border { Child = noticeContent, Visibility = Visibility.Collapsed, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(CustomerNoticePanel, 3);
        RootView.Children.Add(CustomerNoticePanel);

        // A caption on the left and the control filling the rest of the line.
        static Grid Row(string caption, FrameworkElement control)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            return row;
        }

        Content = RootView;
    }

    /// <summary>
    /// Copies the bitmap's pixels into a new array sized and strided for four bytes per pixel. For
    /// example, a 29×29 image gives a 116-byte stride and 3364 bytes.
    /// </summary>
    internal static byte[] Pixels(BitmapSource image)
    {
        var bytes = new byte[image.PixelWidth * image.PixelHeight * 4];
        image.CopyPixels(bytes, image.PixelWidth * 4, 0);
        return bytes;
    }
}
