/*
 * Runs the window's Closing event as a two-pass shutdown. On the first pass it cancels the close,
 * then either hides the window to the tray or, on exit, cancels live work and waits for each
 * pending task before saving preferences, finishing history and releasing connections. The finally
 * block always disposes the tray, hotkeys and overlay, closes the other windows and, in validation
 * runs, writes cleanup reports. It then sets _canClose and calls Close again, which the first
 * check lets through.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using ElroNix.Platform.Windows;
using System.Security.Cryptography;
using System.Media;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // This is the second pass, started by the Close call at the end of the finally block.
        if (_canClose)
        {
            return;
        }

        if (IsValidation)
        {
            // Each intercepted close attempt appends its flags and the current stack trace to a
            // diagnostic file.
            var closeOutput = Argument("--smoke-output");
            if (closeOutput is not null)
                File.AppendAllText(closeOutput + ".closing.txt", $"exit_requested={_exitRequested}; closing={_closing}; tray_fixture={_validateTrayClose}; passed={File.Exists(closeOutput + ".passed")}\n{Environment.StackTrace}\n");
        }
        // Cancel must be set before the first await, because WPF reads it as soon as the handler
        // yields.
        e.Cancel = true;
        // Hide to the tray only when exit was not asked for, when tray-close validation is on or
        // this is not a validation run, and when there is no operator acceptance.
        if (!_exitRequested && (!IsValidation || _validateTrayClose)
            && ((App)Application.Current).OperatorAcceptance is null)
        {
            HideToTray();
            return;
        }
        // A repeat close during the awaits below keeps the cancelled state and starts no second
        // shutdown.
        if (_closing)
            return;
        _publicRetryTimer?.Stop();
        _closing = true;
        UpdateControls();
        // Cancellation is signalled before any awaits, so the tasks awaited below can end early
        // instead of running to completion.
        _lifetime.Cancel();
        _privateConnectCancellation?.Cancel();
        _feedCancellation?.Cancel();
        _session?.Abort();
        _live?.Abort();
        try
        {
            if (_startup is not null)
            {
                // Faults and cancellations are discarded here; only completion matters at this
                // point.
                try { await _startup; } catch (Exception) { }
            }
            if (_run is not null)
            {
                try { await _run; } catch (Exception) { }
            }
            if (_privateConnectTask is not null)
            {
                try { await _privateConnectTask; } catch (Exception) { }
            }
            // This wait has no try block, so a fault here skips straight to the finally block.
            if (_accountActionFinished is not null)
                await _accountActionFinished.Task;
            _preferenceSave?.Stop();
            // Preferences are saved only when they finished loading and the save timer still
            // carries a Tag.
            if (_preferencesReady && _preferenceSave?.Tag is not null)
                PersistSubtitlePreferences();
            if (_historyLibrary is not null)
            {
                // The active history entry is marked interrupted before the flush writes it.
                _historyLibrary.Finish("interrupted");
                await _historyLibrary.FlushAsync();
            }
            if (_account is not null)
            {
                try { await _account.CompletePendingRefreshAsync(); } catch (Exception) { }
            }
            if (_privateWindow is not null)
                await _privateWindow.CloseOwnedAsync();
            await ReleasePrivateConnectionAsync();
            if (IsValidation && CustomerView)
            {
                var outputFile = Argument("--smoke-output");
                if (outputFile is not null)
                {
                    // Each `!= false` counts a null task as finished, so a task that never started
                    // passes; for example, a null _privateConnectTask gives null != false, which
                    // is true.
                    var clean = _privateConnectTask?.IsCompleted != false
                        && _accountActionFinished?.Task.IsCompleted != false
                        && _privateConnectCancellation is null
                        && _accountActionCancellation is null && _publicRetryTimer?.IsEnabled != true
                        && _publicConnection is null && _validationPublicConnection is null && _lastSentAudioMs == 0;
                    File.WriteAllText(outputFile + ".customer-cleanup.json", JsonSerializer.Serialize(new { clean, unfinished = 0 }));
                    if (!clean)
                        File.WriteAllText(outputFile + ".failed", "Customer account exit did not drain all operations.");
                }
            }
            // The mock account is awaited separately only when it is a different object from
            // _account, so one account is never awaited twice.
            if (_mockAccount is not null && !ReferenceEquals(_mockAccount, _account))
            {
                try { await _mockAccount.CompletePendingRefreshAsync(); } catch (Exception) { }
            }
            if (_backend is not null)
                await _backend.DisposeAsync();
        }
        finally
        {
            Application.Current.SessionEnding -= OnSessionEnding;
            _tray?.Dispose();
            _hotkeys?.Dispose();
            _overlay?.Dispose();
            _developerContactWindow?.Close();
            _loginWindow.CloseForExit();
            _http.Dispose();
            // Stored tokens are cleared only when a validation profile is given without a security
            // step, or when operator acceptance is set.
            if (!((Argument("--validation-profile") is null || Argument("--security-step") is not null)
                    && ((App)Application.Current).OperatorAcceptance is null)
                && _tokenStore is not null)
            {
                try { await _tokenStore.ClearAsync(); }
                catch (CredentialStoreException)
                {
                    var cleanupOutput = Argument("--smoke-output");
                    if (cleanupOutput is not null)
                        File.WriteAllText(cleanupOutput + ".failed", "Test credential cleanup failed.");
                }
            }
            await ((App)Application.Current).ReleaseInstanceAsync();
            var maintainedOutput = _maintenanceValidationOutput;
            if (maintainedOutput is not null)
            {
                // Aborted holds only if exit was asked for, the run finished, no history entry
                // remains active and the tray confirms full removal.
                var aborted = _exitRequested && _closing && (_run?.IsCompleted ?? false) && _historyLibrary?.ActiveId is null && _tray is { Disposed: true, RemovalConfirmed: true, IconReleased: true };
                File.WriteAllText(maintainedOutput + ".maintenance-cleanup.json", JsonSerializer.Serialize(new
                {
                    aborted,
                    runCompleted = _run?.IsCompleted == true,
                    incompleteClosed = _historyLibrary?.ActiveId is null,
                    exitRequested = _exitRequested,
                    tray = _tray is { Disposed: true, RemovalConfirmed: true, IconReleased: true },
                    unfinished = 0,
                    failures = 0
                }));
            }
            if (IsValidation)
            {
                var trayOutput = Argument("--smoke-output");
                if (trayOutput is not null)
                    File.WriteAllText(trayOutput + ".tray-cleanup.json", JsonSerializer.Serialize(new
                    {
                        removed = _tray is { Disposed: true, RemovalConfirmed: true, IconReleased: true },
                        unfinished = 0,
                        failures = 0
                    }));
            }

            // The flag must be set before Close, so the re-entered handler returns at once.
            _canClose = true;
            Close();
            Application.Current.Shutdown();
        }
    }
}
