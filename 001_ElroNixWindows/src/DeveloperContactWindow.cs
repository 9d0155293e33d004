/*
 * How to contact the developer: the contact's QR code and WeChat id with a copy button. The copy
 * goes through the clipboard, or through the writer the caller passes; when it fails the id stays
 * selectable for manual copying.
 */
namespace ElroNix.Windows;

internal sealed class DeveloperContactWindow : Window
{
    private const string WeChatId = "example_contact_id";
    private readonly Action<string> _copy;
    internal Image QrImage { get; } = new() { Width = 320, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 12) };
    internal ScrollViewer ContactScroll { get; } = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    internal Button CopyWeChatButton { get; } = new() { Content = "复制微信号", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
    internal TextBox WeChatIdBox { get; } = new() { Text = WeChatId, IsReadOnly = true, MinWidth = 180, VerticalContentAlignment = VerticalAlignment.Center };
    internal TextBlock CopyStatus { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    internal DeveloperContactWindow() : this(Clipboard.SetText) { }

    internal DeveloperContactWindow(Action<string> copy)
    {
        _copy = copy;
        Title = "联系开发者";
        Icon = ProductBrand.WindowIcon; Width = 400; Height = 560; MinWidth = 380; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.Resources["WindowSurface"];

        QrImage.Source = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/ElroNix.Windows;component/Assets/DeveloperContactQr.png"));
        var id = new DockPanel { HorizontalAlignment = HorizontalAlignment.Center };
        DockPanel.SetDock(CopyWeChatButton, Dock.Right);
        id.Children.Add(CopyWeChatButton); id.Children.Add(WeChatIdBox);
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "使用中遇到问题或有建议，欢迎扫码或添加微信联系开发者。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(QrImage); panel.Children.Add(id); panel.Children.Add(CopyStatus);
        ContactScroll.Content = panel;
        Content = ContactScroll;

        CopyWeChatButton.Click += (_, _) =>
        {
            try { _copy(WeChatIdBox.Text); CopyStatus.Text = "已复制微信号"; }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                CopyStatus.Text = "剪贴板暂不可用，请手动复制微信号。";
                WeChatIdBox.Focus(); WeChatIdBox.SelectAll();
            }
        };
    }
}
