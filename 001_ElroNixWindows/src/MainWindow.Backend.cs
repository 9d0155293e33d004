/*
 * The developer-mode start of the local mock service and its account, the fixed sample's frame
 * sender, and the start-with-Windows switch. The mock account keeps its refresh token in the Windows
 * credential store under this profile's mock key and is restored from it at start; _restored and
 * _restoreRotated record what the restore did for the security steps.
 */
using System.Diagnostics;
using ElroNix.Core.Accounts;
using ElroNix.Core.Development;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;

namespace ElroNix.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Starts the mock service at <paramref name="executable"/>, builds its account on the mock
    /// endpoint and restores a saved login. A refresh token the service no longer knows leaves the
    /// account signed out. The mock account becomes the active one unless a remote mode is selected.
    /// </summary>
    private async Task StartBackendAsync(string executable)
    {
        // The service keeps this profile's mock accounts beside its other data, so a saved login
        // survives the next start.
        _backend = await LocalMockBackend.StartAsync(executable,
            Path.Combine(((App)Application.Current).ProfileDirectory, "mock-backend-state.json"), _lifetime.Token);
        _tokenStore = new CredentialTokenStore(((App)Application.Current).Profile + "/local-mock-v1");
        _mockAccount = new AccountClient(_backend.Endpoint, _http, _tokenStore);
        var saved = await _tokenStore.LoadAsync(_lifetime.Token);
        try { await _mockAccount.RestoreAsync(_lifetime.Token); }
        catch (BackendException error) when (error.Code == "unauthorized" && !_mockAccount.Snapshot.HasSession) { }
        _restored = _mockAccount.Snapshot.HasSession;
        // A restore renews the session, and the service hands out a new refresh token each time.
        _restoreRotated = _restored && await _tokenStore.LoadAsync(_lifetime.Token) is { } current && current != saved;
        if (!RemoteMode) _account = _mockAccount;
        _startingAccount = false;
        if (_mockAccount.Snapshot.User is { } user) EmailBox.Text = user.Email;
        LoginStatus.Text = _restored ? "已恢复本地模拟账号登录。" : "本地模拟账号：无需接收邮件。";
        RefreshAccountView();
    }

    /// <summary>
    /// Sends one frame of the fixed sample. The connection is checked before every frame; the sent
    /// total (earlier runs plus this session) is shown through the dispatcher.
    /// </summary>
    private async Task SendFixedChunkAsync(TranslationSession session, ReadOnlyMemory<byte> frame)
    {
        EnsurePrivateConnection();
        await session.SendAudioAsync(frame, _lifetime.Token);
        await Dispatcher.InvokeAsync(() =>
        {
            _lastSentAudioMs = _sentBeforeRun + session.SentAudioMs;
            SentLabel.Text = $"{_lastSentAudioMs / 1000d:0.0} 秒";
        });
    }

    /// <summary>A capture timestamp (Stopwatch ticks) in milliseconds, never below zero.</summary>
    private static long NonNegativeMilliseconds(long elapsed) =>
        (long)(Math.Max(0, elapsed) * 1000d / Stopwatch.Frequency);

    /// <summary>
    /// Shows the actual start-with-Windows state. The switch is usable only when there is a
    /// registration and the Run value is absent or this program's own; a value of another
    /// installation is left alone and locks the switch.
    /// </summary>
    private void RefreshStartupSettings()
    {
        var state = _startupRegistration?.Read();
        StartupWithWindowsBox.IsChecked = state == StartupRegistrationState.EnabledByCurrentValidApplication;
        StartupWithWindowsBox.IsEnabled = state is StartupRegistrationState.Disabled or StartupRegistrationState.EnabledByCurrentValidApplication;
        StartupStatus.Text = state switch
        {
            null => "当前运行方式不支持开机启动。",
            StartupRegistrationState.Disabled => "开机后不会自动启动。",
            StartupRegistrationState.EnabledByCurrentValidApplication => "开机后自动启动并停留在托盘。",
            _ => "开机启动项指向其他安装位置，已保持不变。"
        };
    }
}
