/*
 * Keeps the connection banner and the Reconnect, Clear and Refresh buttons in step with the
 * backend state and the account snapshot, and handles the banner's buttons. `SetConnectionBanner`
 * is the single place that writes the banner; clearing diagnostics, retrying and the database
 * action each end by calling it. A required security notice replaces the state text entirely.
 */
using ElroNix.Core;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElroNix.Windows;

public partial class MainWindow
{
    private void SetConnectionBanner(BackendState state)
    {
        if (_startup is not null) ApplyPresentation();
        Connection.Visibility = _security.Required
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A connection without a loaded, non-empty, paid account is shown as Disconnected. For
        // example, a connected free plan gets the warning colour and an enabled Reconnect button.
        if (state == BackendState.Connected &&
            (_account?.Loaded is not true || _account.Snapshot.Equals(AccountSnapshot.None) ||
             _account.Snapshot.SubscriptionStatus == BackendWireMap.FreePlan))
        {
            state = BackendState.Disconnected;
        }
        var broken = state is BackendState.Disconnected or BackendState.Error;
        var busy = state is BackendState.Checking or BackendState.Starting or BackendState.Reconnecting;
        Reconnect.IsEnabled = broken && !busy;
        Clear.IsEnabled = broken && !busy && Database.IsEnabled;
        Refresh.IsEnabled = broken && !busy;
        if (_security.Required)
        {
            Connection.Content = _security.Text;
            Connection.Foreground = _security.Brush;
            ErrorDetails.Text = "";
            ErrorDetails.Visibility = Visibility.Collapsed;
            return;
        }
        var snapshot = _account?.Loaded == true ? _account.Snapshot : AccountSnapshot.None;
        // Quota text priority: a sign-out notice when the session cannot use the backend, then
        // free or trial text, then remaining seconds only when above zero; otherwise the text is
        // empty.
        var quota = !SessionCanUseBackend
            ? Strings.SignOutRequired
            : snapshot.SubscriptionStatus == BackendWireMap.FreePlan
            ? Strings.QuotaLeftFree(snapshot.SecondsRemaining)
            : snapshot.SubscriptionStatus == BackendWireMap.TrialPlan
            ? Strings.QuotaLeftTrial(snapshot.SecondsRemaining)
            : snapshot.SecondsRemaining > 0 ? Strings.QuotaLeft(snapshot.SecondsRemaining) : "";
        Connection.Content = state switch
        {
            BackendState.Connected =>
                quota.Length == 0 ? Strings.Ready : $"{Strings.Ready} · {quota}",
            BackendState.Starting or BackendState.Reconnecting => Strings.Connecting,
            BackendState.Checking => Strings.Checking,
            _ => Strings.Reconnecting
        };
        // Green only when connected with no quota text. Connected with quota, Reconnecting and
        // Checking are muted. Every other state, Starting included, uses the warning colour.
        Connection.Foreground = state == BackendState.Connected && quota.Length == 0
            ? (Brush)FindResource("ElroNixSuccess")
            : state is BackendState.Connected or BackendState.Reconnecting or BackendState.Checking
            ? (Brush)FindResource("ElroNixTextMuted")
            : (Brush)FindResource("ElroNixWarning");
        ErrorDetails.Text = "";
        ErrorDetails.Visibility = Visibility.Collapsed;
    }

    private void ClearDiagnostics(Button? selected = null)
    {
        ErrorDetails.Text = "";
        ErrorDetails.Visibility = Visibility.Collapsed;
        SetConnectionBanner(_account?.Backend.State ?? BackendState.Disconnected);
    }

    private void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        _ = RetryBackendStartAsync();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Diagnostics are cleared on the thread pool without waiting, while the banner updates at
        // once.
        _ = Task.Run(() => _diagnostics.Clear());
        ClearDiagnostics(Clear);
    }

    /// <summary>
    /// Each call cancels the previous retry and takes over `_retryUse`. Cancellation is swallowed
    /// as a normal end.
    /// </summary>
    private async Task RestartAndRetryAsync()
    {
        var use = new CancellationTokenSource();
        _retryUse?.Cancel();
        _retryUse = use;
        Reconnect.IsEnabled = false;
        try
        {
            ClearDiagnostics(Reconnect);
            await _backend.RestartAsync(use.Token);
            await RestartAccountStreamAsync(use.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the still-current attempt resets the field and the buttons, so an older attempt
            // that finishes late cannot overwrite a newer one's state.
            if (ReferenceEquals(_retryUse, use))
            {
                _retryUse = null;
                Reconnect.IsEnabled = _backend.State is BackendState.Disconnected or BackendState.Error;
                SetConnectionBanner(_backend.State);
            }
            use.Dispose();
        }
    }

    private async void Database_Click(object sender, RoutedEventArgs e)
    {
        // Private mode must stop first; if it cannot, nothing happens. With no command,
        // diagnostics are only saved.
        if (!await StopPrivateForUseAsync()) return;
        var command = await _actions.DatabaseCommandAsync(CancellationToken.None);
        if (command is null)
        {
            WindowsApplication.SaveDiagnostics(_diagnostics.Snapshot());
            SetConnectionBanner(_backend.State);
            return;
        }
        try
        {
            Database.IsEnabled = false;
            var started = WindowsOperatingSystem.StartDetachedCommand(command);
            WindowsApplication.SaveDiagnostics(_diagnostics.Snapshot());
            // The window closes only when the detached command actually started. Failures are
            // logged by exception type name only.
            if (started) Close();
            else SetConnectionBanner(_backend.State);
        }
        catch (Exception ex)
        {
            _diagnostics.Error(ex.GetType().Name);
            WindowsApplication.SaveDiagnostics(_diagnostics.Snapshot());
            SetConnectionBanner(_backend.State);
        }
    }
}
