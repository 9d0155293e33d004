/*
 * Private-backend settings: the SSH key and known_hosts files (chosen, or the key prepared here
 * under identity-v1), the server's host fingerprint, an offline check that the fingerprint matches
 * the host record, a test of the SSH tunnel, and saving the paths and fingerprint (never key
 * material) to connection.json in the private account folder.
 */
using System.Text.Json;
using ElroNix.Core.Connectivity;

namespace ElroNix.Windows;

internal sealed class PrivateAccountWindow : Window
{
    private readonly string _directory = ((App)Application.Current).PrivateAccountDirectory;
    private readonly PrivateConnectionFile _file;
    private readonly TextBox _identity = new(), _knownHosts = new(), _fingerprint = new();
    private readonly TextBlock _feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button _connect = new() { Content = "测试连接" }, _disconnect = new() { Content = "断开" };
    private bool _verified;
    private OwnedSshTunnel? _tunnel;
    private CancellationTokenSource? _operation;
    private Task _connecting = Task.CompletedTask;

    /// <summary>True while this window holds a test tunnel.</summary>
    internal bool HasConnection => _tunnel is not null;
    internal string ConfigurationFeedback => _feedback.Text;
    internal PrivateTunnelSettings CurrentSettings => new(_identity.Text.Trim(), _knownHosts.Text.Trim(), _fingerprint.Text.Trim());
    private string Step => _tunnel is not null ? "Connected" : _operation is not null ? "Connecting" : _verified ? "ConfigurationReady" : "ConfigurationRequired";

    internal PrivateAccountWindow()
    {
        _file = new PrivateConnectionFile(Path.Combine(_directory, "connection.json"));
        Title = "私有后台账号设置";
        Icon = ProductBrand.WindowIcon; Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.Resources["WindowSurface"];

        var chooseIdentity = new Button { Content = "选择…" };
        var prepare = new Button { Content = "生成本机密钥" };
        var chooseHosts = new Button { Content = "选择…" };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        void Row(string label, TextBox box, params Button[] buttons)
        {
            var row = grid.RowDefinitions.Count; grid.RowDefinitions.Add(new());
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 8) };
            box.Margin = new Thickness(0, 0, 0, 8); box.VerticalContentAlignment = VerticalAlignment.Center;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            foreach (var button in buttons) { button.Margin = new Thickness(8, 0, 0, 0); button.Padding = new Thickness(8, 2, 8, 2); actions.Children.Add(button); }
            Grid.SetRow(text, row); Grid.SetRow(box, row); Grid.SetColumn(box, 1); Grid.SetRow(actions, row); Grid.SetColumn(actions, 2);
            grid.Children.Add(text); grid.Children.Add(box); grid.Children.Add(actions);
            box.TextChanged += (_, _) => { _verified = false; Refresh(); };
        }
        Row("SSH 密钥", _identity, chooseIdentity, prepare);
        Row("主机记录", _knownHosts, chooseHosts);
        Row("主机指纹", _fingerprint);

        var check = new Button { Content = "核对指纹" };
        var save = new Button { Content = "保存" };
        var close = new Button { Content = "关闭" };
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var button in new[] { check, _connect, _disconnect, save, close })
        { button.Margin = new Thickness(8, 0, 0, 0); button.Padding = new Thickness(12, 4, 12, 4); actions.Children.Add(button); }
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = $"私有后台通过 SSH 隧道连接（{PrivateTunnelSettings.User}@{PrivateTunnelSettings.Host}:{PrivateTunnelSettings.Port}）。请选择本机 SSH 密钥和只含该服务器一条公钥的主机记录文件，并填写服务器管理员提供的主机指纹（SHA256:…）。",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(grid); panel.Children.Add(actions); panel.Children.Add(_feedback);
        Content = panel;

        chooseIdentity.Click += (_, _) => Choose(_identity, "选择 SSH 密钥");
        chooseHosts.Click += (_, _) => Choose(_knownHosts, "选择主机记录（known_hosts）");
        prepare.Click += async (_, _) => await PrepareIdentityAsync();
        check.Click += async (_, _) => await CheckConfigurationAsync();
        save.Click += async (_, _) => await SaveConfigurationAsync();
        _connect.Click += async (_, _) => { if (_operation is null && _tunnel is null) await Connect(new CancellationTokenSource()); };
        _disconnect.Click += async (_, _) => { await CloseOwnedAsync(); _feedback.Text = "测试连接已断开。"; };
        close.Click += (_, _) => Close();

        try { if (_file.Load() is { } saved) SetConfiguration(saved); }
        catch (InvalidOperationException error) { _feedback.Text = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { _feedback.Text = "本机连接配置无法读取，请重新选择文件并核实服务器指纹。"; }
        Refresh();
    }

    /// <summary>Shows the given settings; they count as unverified until checked again.</summary>
    internal void SetConfiguration(PrivateTunnelSettings settings)
    {
        _identity.Text = settings.IdentityFile; _knownHosts.Text = settings.KnownHostsFile; _fingerprint.Text = settings.HostFingerprint;
        _verified = false; Refresh();
    }

    /// <summary>Checks offline that the files exist and the fingerprint matches the single host record.</summary>
    internal async Task CheckConfigurationAsync()
    {
        var settings = CurrentSettings;
        _verified = false;
        try
        {
            await Task.Run(settings.Validate);
            _verified = settings == CurrentSettings;
            _feedback.Text = "主机指纹与主机记录一致，可以保存或测试连接。";
        }
        catch (InvalidOperationException error) { _feedback.Text = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { _feedback.Text = "无法读取所选文件，请检查路径和权限。"; }
        Refresh();
    }

    /// <summary>Prepares (or reuses) the local SSH key pair under identity-v1 and selects its private key.</summary>
    internal async Task PrepareIdentityAsync()
    {
        var identity = new ProtectedSshIdentity(Path.Combine(_directory, "identity-v1"));
        try
        {
            if (!identity.IsPrepared) await identity.PrepareAsync();
            _identity.Text = identity.IdentityPath;
            _feedback.Text = $"本机 SSH 密钥已就绪（{identity.PublicFingerprint()}）。请把公钥文件 {identity.PublicKeyPath} 交给服务器管理员添加。";
        }
        catch (InvalidOperationException error) { _feedback.Text = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { _feedback.Text = "本机 SSH 密钥未能生成，请检查本机文件权限。"; }
        Refresh();
    }

    /// <summary>Runs the connection test with a cancellation already requested: it must stop before any network use and leave nothing behind.</summary>
    internal Task ValidateCancelBeforeNetworkAsync()
    {
        var operation = new CancellationTokenSource();
        operation.Cancel();
        return Connect(operation);
    }

    /// <summary>Saves the paths and fingerprint to connection.json (the file validates them again).</summary>
    internal async Task SaveConfigurationAsync()
    {
        var settings = CurrentSettings;
        try
        {
            await Task.Run(() => _file.Save(settings));
            _feedback.Text = "连接配置已保存（仅保存文件路径和主机指纹，不含密钥内容）。";
        }
        catch (InvalidOperationException error) { _feedback.Text = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { _feedback.Text = "连接配置未保存，请检查文件权限。"; }
    }

    internal string DiagnosticJson() => JsonSerializer.Serialize(new
    {
        configuration_verified = _verified,
        connection_step = Step,
        connection_resources_present = _tunnel is not null || _operation is not null
    });

    /// <summary>Cancels a pending connection test and closes the test tunnel.</summary>
    internal async Task CloseOwnedAsync()
    {
        _operation?.Cancel();
        await _connecting;
        if (_tunnel is { } tunnel) { _tunnel = null; await tunnel.DisposeAsync(); }
        Refresh();
    }

    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _tunnel is null && _operation is null) return;
        e.Cancel = true;
        await CloseOwnedAsync().ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext | ConfigureAwaitOptions.ForceYielding);
        Close();
    }

    private Task Connect(CancellationTokenSource operation)
    {
        _operation = operation;
        return _connecting = ConnectAsync(operation);
    }

    private async Task ConnectAsync(CancellationTokenSource operation)
    {
        Refresh();
        try
        {
            operation.Token.ThrowIfCancellationRequested();
            _tunnel = await OwnedSshTunnel.StartAsync(CurrentSettings, operation.Token);
            _feedback.Text = "SSH 隧道已建立；断开或关闭窗口即释放。";
        }
        catch (OperationCanceledException) { _feedback.Text = "连接已取消。"; }
        catch (InvalidOperationException error) { _feedback.Text = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { _feedback.Text = "SSH 连接失败。请核实本机密钥、主机指纹和服务器转发权限。"; }
        finally { _operation = null; operation.Dispose(); Refresh(); }
    }

    private void Choose(TextBox box, string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = "所有文件|*.*", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) box.Text = dialog.FileName;
    }

    private void Refresh()
    {
        _connect.IsEnabled = _operation is null && _tunnel is null;
        _disconnect.IsEnabled = _operation is not null || _tunnel is not null;
    }
}
