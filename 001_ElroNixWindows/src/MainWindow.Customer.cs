/*
 * The customer view of the default launch: the public service is connected on demand through one
 * shared task, a failed connect shows the customer notice with retry (and, after a network failure,
 * a timed retry), and cancel stops a pending connect or account action. The technical settings and
 * the caption preview stay hidden in this view, and the status line only shows when it has text.
 * Account actions report through AccountFeedback and run under AccountCancellation.
 */
using System.Windows.Threading;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Protocol;

namespace ElroNix.Windows;

public partial class MainWindow
{
    private DeveloperContactWindow? _developerContactWindow;
    /// <summary>Set only by a validation run; replaces the network connect of the public service.</summary>
    private Func<CancellationToken, Task<PublicBackendConnection>>? _validationPublicConnector;
    private PublicBackendConnection? _validationPublicConnection;
    private CancellationTokenSource? _accountActionCancellation;
    private TaskCompletionSource? _accountActionFinished;
    private DispatcherTimer? _publicRetryTimer;

    /// <summary>The default launch (public service, developer entries hidden) shows the customer view.</summary>
    private bool CustomerView => PublicDefault;

    /// <summary>The running account action's token, or the window lifetime outside one.</summary>
    private CancellationToken AccountCancellation => _accountActionCancellation?.Token ?? _lifetime.Token;

    /// <summary>
    /// Single-flight: while a connect runs every caller gets its task. Nothing starts while closing,
    /// busy, outside public mode or with a usable connection; a new connect drops a pending retry.
    /// </summary>
    private Task EnsurePublicConnectionAsync()
    {
        if (_privateConnectTask is { IsCompleted: false } pending) return pending;
        if (_closing || _busy || !_publicMode || RemoteConnectionUsable) return Task.CompletedTask;
        _publicRetryTimer?.Stop();
        return _privateConnectTask = ConnectPublicBackendAsync();
    }

    /// <summary>
    /// Tries the public connect again 10 s after a network failure. A fixture run (validation
    /// connector) never creates the timer.
    /// </summary>
    private void SchedulePublicRetry()
    {
        if (_closing || _validationPublicConnector is not null) return;
        _publicRetryTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background, (_, _) =>
        {
            _publicRetryTimer!.Stop();
            _ = EnsurePublicConnectionAsync();
        }, Dispatcher);
        _publicRetryTimer.Stop();
        _publicRetryTimer.Start();
    }

    private async void CustomerRetryClick(object sender, RoutedEventArgs e) => await EnsurePublicConnectionAsync();

    private void CustomerCancelClick(object sender, RoutedEventArgs e) => CancelCustomerOperation();

    /// <summary>Cancels a pending connect and a pending account action; the saved login stays.</summary>
    private void CancelCustomerOperation()
    {
        _privateConnectCancellation?.Cancel();
        _accountActionCancellation?.Cancel();
    }

    /// <summary>The customer-facing text of a failure: service codes keep their text, the rest is general.</summary>
    private static string CustomerError(Exception exception) => exception switch
    {
        BackendException backend => backend.Message,
        HttpRequestException or TimeoutException => BackendException.Describe("connection_unavailable"),
        CredentialStoreException credential => credential.Message,
        _ => "操作未完成，请稍后重试。"
    };

    /// <summary>Shows the account page's feedback line; an empty text hides it.</summary>
    private void SetAccountFeedback(string text)
    {
        AccountFeedback.Text = text;
        AccountFeedback.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The status line takes room only while it has something to say.</summary>
    private void RefreshTranslationFeedback() =>
        TranslationStatus.Visibility = string.IsNullOrEmpty(TranslationStatus.Text) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Hides the technical parts in the customer view and shows the customer notice while a connect
    /// runs (with cancel) or after it failed (the error, with retry). The login window's retry and
    /// cancel follow the same state.
    /// </summary>
    private void RefreshCustomerControls()
    {
        var customer = CustomerView;
        TechnicalConnectionSettings.Visibility = AdvancedSettings.Visibility = CaptionPreviewPanel.Visibility =
            customer ? Visibility.Collapsed : Visibility.Visible;
        var connecting = _privateConnectCancellation is not null;
        var failed = !connecting && _publicConnectionError.Length > 0 && !RemoteConnectionUsable;
        CustomerNotice.Text = connecting ? "正在连接服务…" : failed ? _publicConnectionError : "";
        CustomerNoticePanel.Visibility = customer && (connecting || failed) ? Visibility.Visible : Visibility.Collapsed;
        CustomerRetryButton.Visibility = _loginWindow.RetryButton.Visibility =
            customer && failed ? Visibility.Visible : Visibility.Collapsed;
        CustomerRetryButton.IsEnabled = _loginWindow.RetryButton.IsEnabled = !_busy && !_closing;
        CustomerCancelButton.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
        _loginWindow.CancelButton.Visibility = connecting || _accountActionCancellation is not null
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshTranslationFeedback();
    }
}
