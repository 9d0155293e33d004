/*
 * The sign-in window: an e-mail step (e-mail box, request code) and a code step (code box, log in,
 * change e-mail), a status line and the customer notice's retry/cancel. MainWindow owns it, wires
 * the buttons to its account handlers and reads the boxes. Closing it by hand only hides it and
 * raises Dismissed; CloseForExit really closes it.
 */
namespace ElroNix.Windows;

internal sealed class AccountLoginWindow : Window
{
    private bool _exiting;
    internal TextBox EmailBox { get; } = new() { Margin = new Thickness(0, 4, 0, 8) };
    internal TextBox CodeBox { get; } = new() { Margin = new Thickness(0, 4, 0, 8) };
    internal TextBlock LoginStatus { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    internal Button RequestCodeButton { get; } = new() { Content = "获取验证码", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left };
    internal Button LoginButton { get; } = new() { Content = "登录", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
    internal Button ChangeEmailButton { get; } = new() { Content = "更换邮箱", Padding = new Thickness(12, 4, 12, 4) };
    internal Button CancelButton { get; } = new() { Content = "取消", Padding = new Thickness(12, 4, 12, 4) };
    internal Button RetryButton { get; } = new() { Content = "重试", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
    internal FrameworkElement CodePanel { get; }
    /// <summary>Raised when the user closes the window without finishing, so a pending request is cancelled.</summary>
    internal event Action? Dismissed;

    internal AccountLoginWindow()
    {
        Title = "登录 · ElroNix";
        Icon = ProductBrand.WindowIcon; Width = 360; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.Resources["WindowSurface"];

        var codeActions = new WrapPanel();
        codeActions.Children.Add(LoginButton); codeActions.Children.Add(ChangeEmailButton);
        var code = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        code.Children.Add(new TextBlock { Text = "验证码" }); code.Children.Add(CodeBox); code.Children.Add(codeActions);
        CodePanel = code;
        var notice = new WrapPanel { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        notice.Children.Add(RetryButton); notice.Children.Add(CancelButton);

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "邮箱验证码登录", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "邮箱" }); panel.Children.Add(EmailBox); panel.Children.Add(RequestCodeButton);
        panel.Children.Add(code); panel.Children.Add(LoginStatus); panel.Children.Add(notice);
        Content = panel;
    }

    /// <summary>Switches between the e-mail step and the code step.</summary>
    internal void SetCodeSent(bool sent)
    {
        CodePanel.Visibility = sent ? Visibility.Visible : Visibility.Collapsed;
        RequestCodeButton.Content = sent ? "重新发送验证码" : "获取验证码";
        RequestCodeButton.IsDefault = !sent; LoginButton.IsDefault = sent;
        if (sent && IsVisible) CodeBox.Focus();
    }

    /// <summary>Closes the window for good when the program exits.</summary>
    internal void CloseForExit()
    {
        _exiting = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_exiting) return;
        e.Cancel = true;
        Hide();
        Dismissed?.Invoke();
    }
}
