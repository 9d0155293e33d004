/*
 * Handles account-stream restarts, the update-check loop, backend authentication on start and the
 * window's teardown on exit. Authentication tries a pending profile transfer first, then a stored
 * checkpoint, and falls back to the login window when neither works. Closing either hides the
 * window to the tray or cancels all work, drains the running tasks, disposes resources and writes
 * validation reports. `_closing` blocks a second teardown while awaits are pending, and
 * `_canClose` lets the final `Close` call through.
 */
using ElroNix.Core;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using NAudio.CoreAudioApi;
using System.Text.Json;
using System.Runtime.ExceptionServices;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancels the current account loop and waits for it to end, so the old loop has finished
    /// before a new token source replaces `_accountCancellation`. Does nothing when no account
    /// exists.
    /// </summary>
    private async Task RestartAccountStreamAsync(CancellationToken cancellation)
    {
        if (_account is null) return;
        _accountCancellation?.Cancel();
        if (_accountLoop is not null) await _accountLoop.ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        _accountCancellation = new CancellationTokenSource();
        var load = _account.LoadAsync(_accountCancellation.Token);
        // Waits at most 7 seconds for the load; on timeout the new loop starts anyway while the
        // load keeps running. If `cancellation` fires, the delay task wins the race and the method
        // goes on without throwing.
        var loaded = await Task.WhenAny(load, Task.Delay(TimeSpan.FromSeconds(7), cancellation)).ConfigureAwait(false);
        // Awaiting a load that has already finished rethrows its exception, if it failed.
        if (loaded == load) await load.ConfigureAwait(false);
        _statusRefreshes.Clear();
        _accountLoop = RunAccountAsync();
    }

    private async Task CheckUpdatesAsync()
    {
        // Release trust is set up before any check. Validation runs that have neither a profile
        // nor a security step stop here and never check for updates.
        await _updates.InitializeReleaseTrustAsync(_lifetime.Token).ConfigureAwait(false);
        if (IsValidation && Argument("--validation-profile") is null &&
            Argument("--security-step") is null) return;
        await _updates.CheckCachedAsync(_lifetime.Token).ConfigureAwait(false);
        // Runs a due check each time the wait returns true, and stops when it returns false.
        while (await _updates.WaitForNextCheckAsync(_lifetime.Token).ConfigureAwait(false))
            await _updates.CheckIfDueAsync(_lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// A non-null result is a token from the login window. Null means authentication was already
    /// tested here with a transferred or stored token.
    /// </summary>
    private async Task<string?> GetAuthenticationTokenAsync(CancellationToken cancellation)
    {
        if (_pendingTransfer is not null)
        {
            // A transfer for the open private window's own profile is used as is. Otherwise it is
            // taken from the account store, which can return null and send control on to the
            // checkpoint path.
            var pending = _privateWindow is not null && _pendingTransfer.Profile == _privateWindow.Profile
                ? _pendingTransfer
                : await _account!.TakePendingTransferAsync(_pendingTransfer.Profile.Name, cancellation).ConfigureAwait(false);
            if (pending is not null)
            {
                var tokenSet = new BackendTokens(pending.ProductToken, pending.LicenseToken, pending.Expires);
                var transferredServer = _account is null
                    ? AccountServer.Standard
                    : await _account.PendingTransferServerAsync(_pendingTransfer.Profile.Name, cancellation).ConfigureAwait(false);
                // Only a server listed in `LiveServers` is accepted; any other value throws
                // `InvalidDataException`.
                var liveServer = AccountServerClient.LiveServers.Contains(transferredServer)
                    ? transferredServer
                    : throw new InvalidDataException();
                // The final flag is true only for the standard server when the account reports
                // that its backend mode needs loopback. The test's result is kept in
                // `_transferCarriedAuthentication`.
                _transferCarriedAuthentication = await _backend.TestAuthenticationAsync(tokenSet, cancellation,
                    TimeSpan.FromMinutes(12), liveServer, liveServer == AccountServer.Standard &&
                    _account is not null && await _account.BackendModeRequiresLoopbackAsync(
                        _pendingTransfer.Profile.Name, cancellation).ConfigureAwait(false)).ConfigureAwait(false);
                return null;
            }
        }
        string? checkpoint;
        try
        {
            // The token store is read on the thread pool. A private window supplies its own
            // checkpoint instead.
            checkpoint = _privateWindow is null
                ? await Task.Run(_tokenStore.Load, cancellation).ConfigureAwait(false)
                : await _privateWindow.LoadCheckpointAsync(cancellation).ConfigureAwait(false);
        }
        catch (CredentialStoreException)
        {
            // A credential-store failure asks the login window for account access rather than a
            // full login.
            return await _loginWindow.RequestAccountAccessCancellableAsync(cancellation)
                .ConfigureAwait(false);
        }
        cancellation.ThrowIfCancellationRequested();
        if (checkpoint is null)
        {
            _loginRestartQueued = false;
            SetState(BackendState.WaitingForLogin);
            return await _loginWindow.RequestLoginAsync(cancellation).ConfigureAwait(false);
        }
        try
        {
            _restoringSession = true;
            SetState(BackendState.Checking);
            // Uses the pending reset server if one is set, otherwise the standard server. The last
            // flag is true only when there is no private window and no pending reset.
            await _backend.TestAuthenticationAsync(
                checkpoint,
                cancellation,
                TimeSpan.FromMinutes(12),
                _pendingPrivateResetServer ?? AccountServer.Standard,
                _privateWindow is null &&
                _pendingPrivateResetServer is null).ConfigureAwait(false);
            _pendingPrivateResetServer = null;
            _loginRestartQueued = false;
            return null;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // A checkpoint that failed its test is cleared before login, so it is not tried again.
            // The login gets no server hint when the server equals the private profile's account.
            if (_privateWindow is null) await Task.Run(() => _tokenStore.Clear(), cancellation).ConfigureAwait(false);
            else await _privateWindow.ClearCheckpointAsync(cancellation).ConfigureAwait(false);
            var server = _pendingPrivateResetServer ?? AccountServer.Standard;
            _pendingPrivateResetServer = null;
            return await _loginWindow.RequestLoginAsync(cancellation,
                _privateWindow?.Profile.Account == server ? null : server).ConfigureAwait(false);
        }
        finally
        {
            // `_restoringSession` is reset on every exit path, including rethrown cancellation.
            _restoringSession = false;
        }
    }

    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_canClose) return;
        if (IsValidation)
        {
            Argument("--smoke-output")?.Do(output => File.AppendAllText(
                output + ".closing.txt",
                $"exit_requested={_exitRequested}; closing={_closing}; tray_fixture={_validateTrayClose}; passed={File.Exists(output + ".passed")}\n{Environment.StackTrace}\n"));
        }
        // Set before the first await. The handler returns to WPF at that await, and WPF reads
        // `Cancel` then, so the window stays open while teardown runs.
        e.Cancel = true;
        // Without an explicit exit the window only hides to the tray. Validation runs do the same
        // only for the tray fixture, and operator acceptance always forces a real close.
        if (!_exitRequested && (!IsValidation || _validateTrayClose) &&
            ((App)Application.Current).OperatorAcceptance is null)
        {
            HideToTray();
            return;
        }
        if (_closing) return;
        _closing = true;
        UpdateControls();
        // Tokens are cancelled and sessions aborted first, so the tasks awaited below can finish
        // quickly.
        _lifetime.Cancel();
        _privateConnectCancellation?.Cancel();
        _feedCancellation?.Cancel();
        _session?.Abort();
        _live?.Abort();
        Exception? closeFailure = null;
        try
        {
            // Each task's exception is swallowed, so one failed task does not stop the rest of the
            // teardown.
            if (_startup is not null) try { await _startup; } catch { }
            if (_run is not null) try { await _run; } catch { }
            if (_privateConnectTask is not null) try { await _privateConnectTask; } catch { }
            _preferenceSave?.Stop();
            // Preferences are written only when they are ready and a pending save is marked in the
            // timer's `Tag`.
            if (_preferencesReady && _preferenceSave?.Tag is not null)
                PersistSubtitlePreferences();
            if (_historyLibrary is not null)
            {
                _historyLibrary.Finish("interrupted");
                await _historyLibrary.FlushAsync();
            }
            if (_account is not null) try { await _account.CompletePendingRefreshAsync(); } catch { }
            if (_privateWindow is not null) await _privateWindow.CloseOwnedAsync();
            await ReleasePrivateConnectionAsync();
            if (_mockAccount is not null && _mockAccount != _account)
                try { await _mockAccount.CompletePendingRefreshAsync(); } catch { }
            if (_backend is not null) await _backend.DisposeAsync();
        }
        catch (Exception ex)
        {
            // A failure in this block is held back so the disposal, cleanup and shutdown below
            // still run. It is rethrown with its original stack at the end.
            closeFailure = ex;
        }
        Application.Current.SessionEnding -= OnSessionEnding;
        _tray?.Dispose();
        _hotkeys?.Dispose();
        _overlay?.Dispose();
        _loginWindow.CloseForExit();
        _http.Dispose();
        // The token store is cleared when a validation profile is given without a security step,
        // or whenever operator acceptance is set.
        if (!((Argument("--validation-profile") is null ||
               Argument("--security-step") is not null) &&
              ((App)Application.Current).OperatorAcceptance is null) &&
            _tokenStore is not null) try
        {
            await _tokenStore.ClearAsync();
        }
        catch (CredentialStoreException)
        {
            Argument("--smoke-output")?.Do(output => File.WriteAllText(output + ".failed", "Test credential cleanup failed."));
        }
        await ((App)Application.Current).ReleaseInstanceAsync();
        var cleanupOutput = _maintenanceValidationOutput;
        // `backend_stopped` is true only when exit was requested, closing began, the run task
        // completed, no history is active and the tray reports removal and icon release.
        if (cleanupOutput is not null)
            File.WriteAllText(cleanupOutput + ".maintenance-cleanup.json",
                JsonSerializer.Serialize(new
                {
                    backend_stopped = _exitRequested && _closing &&
                        (_run?.IsCompleted ?? false) &&
                        _historyLibrary?.ActiveId is null &&
                        _tray is { Disposed: true, RemovalConfirmed: true, IconReleased: var released } && released,
                    operation_drained = _run?.IsCompleted ?? false,
                    active_history_cleared = _historyLibrary?.ActiveId is null,
                    close_requested = _exitRequested,
                    tray_removed = _tray is { Disposed: true, RemovalConfirmed: true } &&
                        _tray.IconReleased,
                    account_worker_closed = 0,
                    network_clients_closed = 0
                }));
        if (IsValidation)
        {
            var trayOutput = Argument("--smoke-output");
            if (trayOutput is not null)
                File.WriteAllText(trayOutput + ".tray-cleanup.json", JsonSerializer.Serialize(new
                {
                    tray_icon_released = _tray is { Disposed: true, RemovalConfirmed: true } && _tray.IconReleased,
                    old_instances_closed = 0,
                    validation_processes_closed = 0
                }));
        }
        // Set before `Close` so the re-entered `OnClosing` returns at once and the window really
        // closes.
        _canClose = true;
        Close();
        Application.Current.Shutdown();
        if (closeFailure is not null) ExceptionDispatchInfo.Capture(closeFailure).Throw();
    }
}
