#pragma warning disable CS1591
#pragma warning disable CS0108
#pragma warning disable CS0114

namespace ElroNix.Windows {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);
            
            #line 117 "..\..\..\MainWindow.xaml"
            this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
            
            #line default
            #line hidden
            return;
            case 2:
            this.RootView = ((System.Windows.Controls.Grid)(target));
            return;
            case 3:
            this.BrandIcon = ((System.Windows.Controls.Image)(target));
            return;
            case 4:
            this.ModeLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 5:
            this.AccountButton = ((System.Windows.Controls.Button)(target));
            
            #line 127 "..\..\..\MainWindow.xaml"
            this.AccountButton.Click += new System.Windows.RoutedEventHandler(this.OpenLoginClick);
            
            #line default
            #line hidden
            return;
            case 6:
            this.AccountButtonLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 7:
            this.TranslationTab = ((System.Windows.Controls.RadioButton)(target));
            
            #line 135 "..\..\..\MainWindow.xaml"
            this.TranslationTab.Click += new System.Windows.RoutedEventHandler(this.TranslationPageClick);
            
            #line default
            #line hidden
            return;
            case 8:
            this.SettingsTab = ((System.Windows.Controls.RadioButton)(target));
            
            #line 140 "..\..\..\MainWindow.xaml"
            this.SettingsTab.Click += new System.Windows.RoutedEventHandler(this.SettingsPageClick);
            
            #line default
            #line hidden
            return;
            case 9:
            this.TranslationPage = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 10:
            this.SourceLanguageBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 11:
            this.TargetLanguageBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 12:
            this.StartButton = ((System.Windows.Controls.Button)(target));
            
            #line 169 "..\..\..\MainWindow.xaml"
            this.StartButton.Click += new System.Windows.RoutedEventHandler(this.StartClick);
            
            #line default
            #line hidden
            return;
            case 13:
            this.StartGlyph = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 14:
            this.MainActionLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 15:
            this.PauseButton = ((System.Windows.Controls.Button)(target));
            
            #line 182 "..\..\..\MainWindow.xaml"
            this.PauseButton.Click += new System.Windows.RoutedEventHandler(this.PauseClick);
            
            #line default
            #line hidden
            return;
            case 16:
            this.TranslationStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 17:
            this.CaptionPreviewPanel = ((System.Windows.Controls.Border)(target));
            return;
            case 18:
            this.CaptionPreview = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 19:
            this.CaptionKind = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 20:
            this.HistoryButton = ((System.Windows.Controls.Button)(target));
            
            #line 200 "..\..\..\MainWindow.xaml"
            this.HistoryButton.Click += new System.Windows.RoutedEventHandler(this.HistoryClick);
            
            #line default
            #line hidden
            return;
            case 21:
            this.SettingsPage = ((System.Windows.Controls.Grid)(target));
            return;
            case 22:
            this.GeneralCategory = ((System.Windows.Controls.RadioButton)(target));
            
            #line 214 "..\..\..\MainWindow.xaml"
            this.GeneralCategory.Click += new System.Windows.RoutedEventHandler(this.SettingsCategoryClick);
            
            #line default
            #line hidden
            return;
            case 23:
            this.SubtitleCategory = ((System.Windows.Controls.RadioButton)(target));
            
            #line 221 "..\..\..\MainWindow.xaml"
            this.SubtitleCategory.Click += new System.Windows.RoutedEventHandler(this.SettingsCategoryClick);
            
            #line default
            #line hidden
            return;
            case 24:
            this.AccountCategory = ((System.Windows.Controls.RadioButton)(target));
            
            #line 228 "..\..\..\MainWindow.xaml"
            this.AccountCategory.Click += new System.Windows.RoutedEventHandler(this.SettingsCategoryClick);
            
            #line default
            #line hidden
            return;
            case 25:
            this.SubtitleSettings = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 26:
            this.SubtitleFontBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 246 "..\..\..\MainWindow.xaml"
            this.SubtitleFontBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SubtitleFontSelected);
            
            #line default
            #line hidden
            return;
            case 27:
            this.SubtitleFontSlider = ((System.Windows.Controls.Slider)(target));
            
            #line 253 "..\..\..\MainWindow.xaml"
            this.SubtitleFontSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SubtitleFontChanged);
            
            #line default
            #line hidden
            return;
            case 28:
            this.SubtitleRowsBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 262 "..\..\..\MainWindow.xaml"
            this.SubtitleRowsBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SubtitleRowsChanged);
            
            #line default
            #line hidden
            return;
            case 29:
            this.SubtitleOpacitySlider = ((System.Windows.Controls.Slider)(target));
            
            #line 271 "..\..\..\MainWindow.xaml"
            this.SubtitleOpacitySlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SubtitleOpacityChanged);
            
            #line default
            #line hidden
            return;
            case 30:
            this.OverlayResetButton = ((System.Windows.Controls.Button)(target));
            
            #line 284 "..\..\..\MainWindow.xaml"
            this.OverlayResetButton.Click += new System.Windows.RoutedEventHandler(this.OverlayResetClick);
            
            #line default
            #line hidden
            return;
            case 31:
            this.OverlayEditButton = ((System.Windows.Controls.Button)(target));
            
            #line 285 "..\..\..\MainWindow.xaml"
            this.OverlayEditButton.Click += new System.Windows.RoutedEventHandler(this.OverlayEditClick);
            
            #line default
            #line hidden
            return;
            case 32:
            this.OverlayToggleButton = ((System.Windows.Controls.Button)(target));
            
            #line 288 "..\..\..\MainWindow.xaml"
            this.OverlayToggleButton.Click += new System.Windows.RoutedEventHandler(this.OverlayToggleClick);
            
            #line default
            #line hidden
            return;
            case 33:
            this.DoubleClickAdjustBox = ((System.Windows.Controls.CheckBox)(target));
            
            #line 301 "..\..\..\MainWindow.xaml"
            this.DoubleClickAdjustBox.Click += new System.Windows.RoutedEventHandler(this.DoubleClickAdjustChanged);
            
            #line default
            #line hidden
            return;
            case 34:
            this.FutureLightBox = ((System.Windows.Controls.CheckBox)(target));
            
            #line 307 "..\..\..\MainWindow.xaml"
            this.FutureLightBox.Click += new System.Windows.RoutedEventHandler(this.SubtitlePreferenceChanged);
            
            #line default
            #line hidden
            return;
            case 35:
            this.FutureLightSizeBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 311 "..\..\..\MainWindow.xaml"
            this.FutureLightSizeBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.FutureLightSizeChanged);
            
            #line default
            #line hidden
            return;
            case 36:
            this.ShowSourceBox = ((System.Windows.Controls.CheckBox)(target));
            
            #line 318 "..\..\..\MainWindow.xaml"
            this.ShowSourceBox.Click += new System.Windows.RoutedEventHandler(this.SubtitlePreferenceChanged);
            
            #line default
            #line hidden
            return;
            case 37:
            this.RestoreRecommendedButton = ((System.Windows.Controls.Button)(target));
            
            #line 319 "..\..\..\MainWindow.xaml"
            this.RestoreRecommendedButton.Click += new System.Windows.RoutedEventHandler(this.RestoreRecommendedClick);
            
            #line default
            #line hidden
            return;
            case 38:
            this.GeneralSettings = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 39:
            this.StartupWithWindowsBox = ((System.Windows.Controls.CheckBox)(target));
            
            #line 339 "..\..\..\MainWindow.xaml"
            this.StartupWithWindowsBox.Click += new System.Windows.RoutedEventHandler(this.StartupWithWindowsClick);
            
            #line default
            #line hidden
            return;
            case 40:
            this.StartupStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 41:
            this.ModelBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 355 "..\..\..\MainWindow.xaml"
            this.ModelBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ModelChanged);
            
            #line default
            #line hidden
            return;
            case 42:
            this.ModelDescription = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 43:
            this.AudioSourceBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 363 "..\..\..\MainWindow.xaml"
            this.AudioSourceBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AudioSourceChanged);
            
            #line default
            #line hidden
            return;
            case 44:
            this.DevicePanel = ((System.Windows.Controls.Grid)(target));
            return;
            case 45:
            this.DeviceBox = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 46:
            this.RefreshDevicesButton = ((System.Windows.Controls.Button)(target));
            
            #line 376 "..\..\..\MainWindow.xaml"
            this.RefreshDevicesButton.Click += new System.Windows.RoutedEventHandler(this.RefreshDevicesClick);
            
            #line default
            #line hidden
            return;
            case 47:
            this.AudioHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 48:
            this.AutoSilenceBox = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 49:
            this.AccountSettings = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 50:
            this.DeveloperContactButton = ((System.Windows.Controls.Button)(target));
            
            #line 407 "..\..\..\MainWindow.xaml"
            this.DeveloperContactButton.Click += new System.Windows.RoutedEventHandler(this.DeveloperContactClick);
            
            #line default
            #line hidden
            return;
            case 51:
            this.TechnicalConnectionSettings = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 52:
            this.BackendModeBox = ((System.Windows.Controls.ComboBox)(target));
            
            #line 425 "..\..\..\MainWindow.xaml"
            this.BackendModeBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.BackendModeChanged);
            
            #line default
            #line hidden
            return;
            case 53:
            this.PrivateConnectionPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 54:
            this.PublicAddressPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 55:
            this.PublicAddressBox = ((System.Windows.Controls.TextBox)(target));
            return;
            case 56:
            this.PrivateStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 57:
            this.PrivateConnectButton = ((System.Windows.Controls.Button)(target));
            
            #line 448 "..\..\..\MainWindow.xaml"
            this.PrivateConnectButton.Click += new System.Windows.RoutedEventHandler(this.PrivateConnectClick);
            
            #line default
            #line hidden
            return;
            case 58:
            this.PrivateCancelButton = ((System.Windows.Controls.Button)(target));
            
            #line 449 "..\..\..\MainWindow.xaml"
            this.PrivateCancelButton.Click += new System.Windows.RoutedEventHandler(this.PrivateCancelClick);
            
            #line default
            #line hidden
            return;
            case 59:
            this.PrivateDisconnectButton = ((System.Windows.Controls.Button)(target));
            
            #line 453 "..\..\..\MainWindow.xaml"
            this.PrivateDisconnectButton.Click += new System.Windows.RoutedEventHandler(this.PrivateDisconnectClick);
            
            #line default
            #line hidden
            return;
            case 60:
            this.SignedOutAccount = ((System.Windows.Controls.Border)(target));
            return;
            case 61:
            this.AccountLoginButton = ((System.Windows.Controls.Button)(target));
            
            #line 468 "..\..\..\MainWindow.xaml"
            this.AccountLoginButton.Click += new System.Windows.RoutedEventHandler(this.OpenLoginClick);
            
            #line default
            #line hidden
            return;
            case 62:
            this.SignedInAccount = ((System.Windows.Controls.Border)(target));
            return;
            case 63:
            this.AccountEmailLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 64:
            this.BalanceLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 65:
            this.RenewButton = ((System.Windows.Controls.Button)(target));
            
            #line 480 "..\..\..\MainWindow.xaml"
            this.RenewButton.Click += new System.Windows.RoutedEventHandler(this.RenewClick);
            
            #line default
            #line hidden
            return;
            case 66:
            this.LogoutButton = ((System.Windows.Controls.Button)(target));
            
            #line 483 "..\..\..\MainWindow.xaml"
            this.LogoutButton.Click += new System.Windows.RoutedEventHandler(this.LogoutClick);
            
            #line default
            #line hidden
            return;
            case 67:
            this.AccountFeedback = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 68:
            this.AdvancedSettings = ((System.Windows.Controls.Expander)(target));
            return;
            case 69:
            this.PrivateAccountSettingsButton = ((System.Windows.Controls.Button)(target));
            
            #line 501 "..\..\..\MainWindow.xaml"
            this.PrivateAccountSettingsButton.Click += new System.Windows.RoutedEventHandler(this.PrivateAccountClick);
            
            #line default
            #line hidden
            return;
            case 70:
            this.PrivateHelp = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 71:
            this.DiagnosticsPanel = ((System.Windows.Controls.Expander)(target));
            return;
            case 72:
            this.BackendStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 73:
            this.HealthLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 74:
            this.HealthDetail = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 75:
            this.AudioStats = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 76:
            this.SentLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 77:
            this.RelayLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 78:
            this.CaptionCountLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 79:
            this.HotkeyStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 80:
            this.CredentialStorageHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 81:
            this.CustomerNoticePanel = ((System.Windows.Controls.Border)(target));
            return;
            case 82:
            this.CustomerNotice = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 83:
            this.CustomerRetryButton = ((System.Windows.Controls.Button)(target));
            
            #line 590 "..\..\..\MainWindow.xaml"
            this.CustomerRetryButton.Click += new System.Windows.RoutedEventHandler(this.CustomerRetryClick);
            
            #line default
            #line hidden
            return;
            case 84:
            this.CustomerCancelButton = ((System.Windows.Controls.Button)(target));
            
            #line 591 "..\..\..\MainWindow.xaml"
            this.CustomerCancelButton.Click += new System.Windows.RoutedEventHandler(this.CustomerCancelClick);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
