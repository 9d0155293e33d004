/*
 * Drives the main window's subtitle preferences, caption history and backend-mode switching, plus
 * two self-checks that run under validation profiles. InitializePresentation loads preferences
 * once and SyncSubtitleSettings copies them into the settings controls. The control handlers or
 * screen-based recommendations then change them, and each change is pushed to the overlay and
 * written through a 250 ms debounce. _preferencesReady stops control events from writing back
 * while the controls are being filled. Caption history is partitioned per backend credential
 * profile and user, and the backend properties all branch on the _privateMode and _publicMode
 * flags.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ElroNix.Core.Accounts;
using ElroNix.Core.Connectivity;
using ElroNix.Core.Development;
using ElroNix.Core.Presentation;
using ElroNix.Core.Protocol;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using Microsoft.Win32;
using WindowsMessageBox = System.Windows.MessageBox;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks that the header icon has a 1024 by 1024 source with high-quality scaling and pixel
    /// snapping. At four DPI scales it renders the icon once with low-quality scaling and once with
    /// its own mode, requires the pixels to differ, and writes a side-by-side PNG beside output.
    /// Each result goes to check with a label.
    /// </summary>
    private void ValidateHeaderLogo(string output, Action<bool, string> check)
    {
        check(BrandIcon.Source is System.Windows.Media.Imaging.BitmapSource source &&
            source.PixelWidth == 1024 &&
            source.PixelHeight == 1024,
            "header_uses_supplied_1024_master");
        var sampling = System.Windows.Media.RenderOptions.GetBitmapScalingMode(BrandIcon);
        check(sampling == System.Windows.Media.BitmapScalingMode.HighQuality &&
            BrandIcon.SnapsToDevicePixels,
            "header_high_quality_scaling_and_pixel_alignment");
        // Each scale maps to 96 times scale DPI. For example, 1.25 gives a 37 by 37 pixel capture
        // (the ceiling of 36.25) at 120 DPI, saved in a file ending .logo-dpi-120.png.
        foreach (var scale in new[] { 1.0, 1.25, 1.5, 2.0 })
        {
            System.Windows.Media.Imaging.RenderTargetBitmap Capture(
                System.Windows.Media.BitmapScalingMode sampleMode)
            {
                // Capture changes the icon's scaling mode in place, and the mode read at the start
                // is put back after the loop.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(BrandIcon, sampleMode);
                BrandIcon.UpdateLayout();
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)Math.Ceiling(29 * scale),
                    (int)Math.Ceiling(29 * scale),
                    96 * scale,
                    96 * scale,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(BrandIcon);
                return bitmap;
            }
            var lowQuality = Capture(System.Windows.Media.BitmapScalingMode.LowQuality);
            var highQuality = Capture(sampling);
            // Pbgra32 takes four bytes per pixel, so the stride is width times 4. Both captures
            // have the same size, so one length serves both arrays.
            byte[] lowPixels = new byte[
                lowQuality.PixelWidth * lowQuality.PixelHeight * 4];
            byte[] highPixels = new byte[lowPixels.Length];
            lowQuality.CopyPixels(lowPixels, lowQuality.PixelWidth * 4, 0);
            highQuality.CopyPixels(highPixels, highQuality.PixelWidth * 4, 0);
            // Identical bytes would mean the scaling mode has no visible effect at this DPI.
            check(!lowPixels.AsSpan().SequenceEqual(highPixels),
                $"header_scaling_changes_native_pixels_at_dpi_{96 * scale}");
            // The comparison image is 90 by 45 DIPs on white. The low-quality capture sits on the
            // left at x 5 and the configured mode on the right at x 50, each drawn at the icon's
            // 29 DIP size.
            var composition = new System.Windows.Media.DrawingVisual();
            using (var context = composition.RenderOpen())
            {
                context.DrawRectangle(System.Windows.Media.Brushes.White, null,
                    new Rect(0, 0, 90, 45));
                context.DrawImage(lowQuality, new Rect(5, 8, 29, 29));
                context.DrawImage(highQuality, new Rect(50, 8, 29, 29));
            }
            var comparison = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Math.Ceiling(90 * scale),
                (int)Math.Ceiling(45 * scale),
                96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
            comparison.Render(composition);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(comparison));
            using var stream = System.IO.File.Create(output + ".logo-dpi-" + (96 * scale) + ".png");
            encoder.Save(stream);
        }
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(BrandIcon, sampling);
    }

    /// <summary>
    /// Validation-only fixture: it signs in, starts a live captioning run, waits for the first
    /// caption and hides the window to the tray. It then writes a .ready marker and stays pending
    /// until _lifetime is cancelled.
    /// </summary>
    private async Task MaintenanceValidationAsync(string output)
    {
        if (!IsValidation) throw new InvalidOperationException("Maintenance fixture requires isolated validation.");
        await RequestCodeAsync();
        await LoginAsync();
        AudioSourceBox.SelectedIndex = 0; // CI framework selection, not human capture permission.
        // The run task is kept in _run so the wait below can tell whether it ended early.
        _run = RunCommunicationAsync(false);
        UpdateControls();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 25 ms for at most 5 s, stopping early once the overlay shows a line or the
        // run ends.
        while (_overlay!.Display.VisibleLines.Count == 0 &&
            !_run.IsCompleted && watch.ElapsedMilliseconds < 5000) await Task.Delay(25);
        // A finished run, no visible line or no active history session all count as failure,
        // because a live session must still be running.
        if (_run.IsCompleted || _overlay.Display.VisibleLines.Count == 0 ||
            _historyLibrary?.ActiveId is null)
        {
            throw new InvalidOperationException(
                "Active maintenance fixture did not receive its first mock caption.");
        }
        // The flag is set only around Close, and the check below then requires the window to be
        // hidden, not closing, with the tray registered and the overlay still shown.
        _validateTrayClose = true;
        Close();
        _validateTrayClose = false;
        if (IsVisible || _closing || _tray?.Registered != true || !_overlay.Visible)
        {
            throw new InvalidOperationException(
                "Maintenance fixture must be hidden in tray with a live session.");
        }
        _maintenanceValidationOutput = output;
        // The .ready file records the state just verified together with the backend process id;
        // Requests and Confirmed are written as zero.
        File.WriteAllText(output + ".ready", JsonSerializer.Serialize(new
        {
            ProductionWindow = true,
            Pid = _backend!.ProcessId,
            Tray = true,
            Hidden = true,
            Captioning = true,
            LiveSession = true,
            Requests = 0,
            Confirmed = 0
        }));
        // Never completes on its own: the infinite delay ends only when _lifetime is cancelled,
        // and the task then ends as cancelled.
        await Task.Delay(Timeout.Infinite, _lifetime.Token);
    }

    private void InitializePresentation()
    {
        var profile = ((App)Application.Current).ProfileDirectory;
        var preferencesPath = Path.Combine(profile, "subtitle-preferences-v1.json");
        var developmentProfile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElroNixWindowsDev");
        // Outside validation, a new user is judged from the preferences file and a separate
        // development profile folder. Validation profiles never count as new unless the build86
        // smoke mode below applies.
        var newUser = !IsValidation && SubtitleDisplayRecommendations.ConfirmedNewUser(
            File.Exists(preferencesPath), Directory.Exists(developmentProfile));
        // The build86 smoke mode judges by the profile's own folder instead.
        if (IsValidation && Argument("--smoke-mode") == "build86")
        {
            newUser = SubtitleDisplayRecommendations.ConfirmedNewUser(
                File.Exists(preferencesPath), Directory.Exists(profile));
        }
        _preferenceFile = new SubtitlePreferenceFile(preferencesPath);
        _historyLibrary = new SubtitleSessionLibrary(Path.Combine(profile, "SubtitleHistoryV1"));
        try
        {
            _subtitlePreferences = _preferenceFile.Load();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // An unreadable or invalid file turns off writing for this session, so later saves
            // leave it untouched, and _subtitlePreferences keeps the value it already had.
            _preferencesWritable = false;
            TranslationStatus.Text = "字幕偏好无法读取，原文件已保留；本次调整仅临时生效。";
        }
        // This runs before _preferencesReady is true, so the ModelChanged it raises updates the
        // source-language box but saves nothing.
        ModelBox.SelectedIndex = _subtitlePreferences.TranslationModel == "advanced" ? 1 : 0;
        RefreshModelDescription();
        // A new user with a writable file gets the full recommendation, where restore ignores any
        // manual size. Everyone else gets AutomaticUpdate, which is given the current size when
        // that size was chosen manually.
        if (newUser && _preferencesWritable)
        {
            _subtitlePreferences = SubtitleDisplayRecommendations.Restore(
                _subtitlePreferences, CurrentRecommendation(restore: true));
        }
        else
        {
            _subtitlePreferences = SubtitleDisplayRecommendations.AutomaticUpdate(
                _subtitlePreferences, CurrentRecommendation());
        }
        // Range(14, 17) yields the sizes 14 through 30; SyncSubtitleSettings adds any other stored
        // size.
        foreach (var size in Enumerable.Range(14, 17))
        {
            SubtitleFontBox.Items.Add((double)size);
        }
        SyncSubtitleSettings();
        _overlay!.Preferences(_subtitlePreferences);
        // Changes committed from the overlay itself replace the stored preferences and go through
        // the debounced save.
        _overlay.PreferencesCommitted += value =>
        {
            _subtitlePreferences = value;
            SaveSubtitlePreferences();
        };
        // Set only after the controls are filled, so handlers fired during loading write nothing;
        // RefreshDisplayRecommendations also returns early until this point.
        _preferencesReady = true;
        _overlay.Display.ScreenChanged += () => RefreshDisplayRecommendations();
        if (newUser)
        {
            // A new user's recommended settings are written at once, without waiting for the
            // debounce.
            PersistSubtitlePreferences();
        }
        SelectPage(false);
    }

    /// <summary>
    /// Builds a recommendation for the given metrics or, when none are passed, for the screen
    /// holding the overlay.
    /// </summary>
    private SubtitleDisplayRecommendation CurrentRecommendation(
        SubtitleScreenMetrics? metrics = null, bool restore = false)
    {
        var screen = metrics;
        if (metrics is null)
        {
            // A missing overlay gives a null handle, and null > 0 is false, so the main window's
            // screen is measured instead.
            var overlayHandle = _overlay?.Display.Handle;
            screen = NativeWindows.ScreenMetrics(overlayHandle > 0
                ? _overlay!.Display.Handle
                : new WindowInteropHelper(this).Handle);
        }
        // Only a manually chosen size is passed on, and not when restoring; an automatic size or a
        // restore passes null.
        double? currentSize = !restore && !_subtitlePreferences.FontAutomatic
            ? _subtitlePreferences.FontSize
            : null;
        // Candidate sizes are judged by text width with trailing whitespace included.
        return SubtitleDisplayRecommendations.Recommend(screen, currentSize,
            (text, size) => SubtitleTypography.Measure(text, size, 1).WidthIncludingTrailingWhitespace);
    }

    /// <summary>
    /// Copies _subtitlePreferences into the settings controls. Ready is cleared while this runs so
    /// the change events raised by these assignments return early instead of reading half-updated
    /// controls back. Its earlier value is restored afterwards.
    /// </summary>
    private void SyncSubtitleSettings()
    {
        var wasReady = _preferencesReady;
        _preferencesReady = false;
        // A size outside the list, such as 31 or a fractional slider value, is added so
        // SelectedItem can match it.
        if (!SubtitleFontBox.Items.Contains(_subtitlePreferences.FontSize))
        {
            SubtitleFontBox.Items.Add(_subtitlePreferences.FontSize);
        }
        SubtitleFontBox.SelectedItem = _subtitlePreferences.FontSize;
        SubtitleFontSlider.Value = _subtitlePreferences.FontSize;
        // The slider shows transparency: an opacity of 0.8 puts it at 0.2.
        SubtitleOpacitySlider.Value = 1 - _subtitlePreferences.Opacity;
        // Rows count from 1, while the index counts from 0.
        SubtitleRowsBox.SelectedIndex = _subtitlePreferences.Rows - 1;
        FutureLightBox.IsChecked = _subtitlePreferences.FutureLightEnabled;
        // 125 and 150 map to the second and third entries; any other percent shows as the first
        // entry, which is 100.
        FutureLightSizeBox.SelectedIndex = _subtitlePreferences.FutureLightSizePercent switch
        {
            125 => 1,
            150 => 2,
            _ => 0
        };
        DoubleClickAdjustBox.IsChecked = _subtitlePreferences.DoubleClickAdjust;
        ShowSourceBox.IsChecked = _subtitlePreferences.ShowSource;
        _preferencesReady = wasReady;
    }

    /// <summary>
    /// Picking a size from the list clears FontAutomatic, so CurrentRecommendation passes this size
    /// on to later recommendations.
    /// </summary>
    private void SubtitleFontSelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while the controls are being filled, and when the selection is not a double.
        if (!_preferencesReady || SubtitleFontBox.SelectedItem is not double size) return;
        _subtitlePreferences = _subtitlePreferences with { FontAutomatic = false, FontSize = size };
        SubtitleFontSlider.Value = size;
        _overlay?.Preferences(_subtitlePreferences);
        SaveSubtitlePreferences();
    }

    private void RestoreRecommendedClick(object sender, RoutedEventArgs e)
    {
        // While the flag is set, RefreshDisplayRecommendations returns early, so a screen change
        // raised while new preferences reach the overlay is not applied on top.
        _applyingRecommendation = true;
        try
        {
            _subtitlePreferences = SubtitleDisplayRecommendations.Restore(
                _subtitlePreferences, CurrentRecommendation(restore: true));
            SyncSubtitleSettings();
            _overlay?.Preferences(_subtitlePreferences);
            SaveSubtitlePreferences();
        }
        finally
        {
            _applyingRecommendation = false;
        }
    }

    /// <summary>
    /// Reapplies the automatic recommendation when the overlay's screen metrics differ from the
    /// last ones seen.
    /// </summary>
    private void RefreshDisplayRecommendations(SubtitleScreenMetrics? metrics = null)
    {
        if (!_preferencesReady || _applyingRecommendation || _overlay is null) return;
        metrics ??= NativeWindows.ScreenMetrics(_overlay.Display.Handle);
        // The same metrics as last time mean there is nothing to do. They are recorded before the
        // update, so an unchanged result still counts as handled for that screen.
        if (metrics == _recommendationScreen) return;
        _recommendationScreen = metrics;
        _applyingRecommendation = true;
        try
        {
            var updated = SubtitleDisplayRecommendations.AutomaticUpdate(
                _subtitlePreferences, CurrentRecommendation(metrics));
            // An unchanged result returns here without touching the controls or saving; the
            // finally block still clears the flag.
            if (updated == _subtitlePreferences) return;
            _subtitlePreferences = updated;
            SyncSubtitleSettings();
            _overlay.Preferences(updated);
            SaveSubtitlePreferences();
        }
        finally
        {
            _applyingRecommendation = false;
        }
    }

    private void SettingsCategoryClick(object sender, RoutedEventArgs e)
    {
        ApplySettingsCategory();
    }

    /// <summary>
    /// Shows only the panel whose category toggle is checked, and resizes the window when the
    /// settings tab is active.
    /// </summary>
    private void ApplySettingsCategory()
    {
        // Returns when GeneralSettings is not assigned yet, which covers calls made before the
        // named elements exist.
        if (GeneralSettings is null) return;
        GeneralSettings.Visibility = GeneralCategory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SubtitleSettings.Visibility = SubtitleCategory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        AccountSettings.Visibility = AccountCategory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (SettingsTab.IsChecked == true)
        {
            SizeForPage(true);
        }
    }

    /// <summary>
    /// Sets the window height for the page. Settings pages use 530 for subtitles, 475 for general
    /// and 480 otherwise, and the main page uses 350; each gets the chrome height added.
    /// </summary>
    private void SizeForPage(bool settings)
    {
        // Layout is updated first so the ActualHeight values are current.
        UpdateLayout();
        // Chrome is the window height left over beyond the root view and its margins. A 400-high
        // window with a 340 root and margins of 10 and 10 gives 40, so the subtitles page becomes
        // 570.
        var chrome = Math.Max(0, ActualHeight - RootView.ActualHeight -
            RootView.Margin.Top - RootView.Margin.Bottom);
        if (WindowState == WindowState.Normal)
        {
            Height = (settings
                ? SubtitleCategory.IsChecked == true ? 530 : GeneralCategory.IsChecked == true ? 475 : 480
                : 350) + chrome;
        }
    }

    private void SubtitlePreferenceChanged(object sender, RoutedEventArgs e)
    {
        ApplySubtitlePreferences();
    }

    private void SubtitleOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ApplySubtitlePreferences();
    }

    private void SubtitleRowsChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplySubtitlePreferences();
    }

    /// <summary>
    /// Maps the list index to a percent (1 gives 125, 2 gives 150, otherwise 100) and marks the
    /// light size as manual.
    /// </summary>
    private void FutureLightSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative index means nothing is selected, so the change is skipped.
        if (!_preferencesReady || FutureLightSizeBox.SelectedIndex < 0) return;
        var percent = FutureLightSizeBox.SelectedIndex switch
        {
            1 => 125,
            2 => 150,
            _ => 100
        };
        _subtitlePreferences = (_subtitlePreferences with { LightAutomatic = false })
            .WithFutureLightSize(percent);
        _overlay?.Preferences(_subtitlePreferences);
        SaveSubtitlePreferences();
    }

    /// <summary>
    /// Reads every subtitle control back into the preferences at once. Font size comes from the
    /// slider, and FontAutomatic is left as it was.
    /// </summary>
    private void ApplySubtitlePreferences()
    {
        if (!_preferencesReady) return;
        _subtitlePreferences = _subtitlePreferences with
        {
            FutureLightEnabled = FutureLightBox.IsChecked == true,
            FontSize = SubtitleFontSlider.Value,
            Opacity = 1 - SubtitleOpacitySlider.Value,
            Rows = SubtitleRowsBox.SelectedIndex + 1,
            DoubleClickAdjust = DoubleClickAdjustBox.IsChecked == true,
            ShowSource = ShowSourceBox.IsChecked == true
        };
        _overlay?.Preferences(_subtitlePreferences);
        SaveSubtitlePreferences();
    }

    /// <summary>
    /// Debounces saving. Each call restarts a one-shot 250 ms timer at background priority, so a
    /// burst of changes such as a slider drag writes the file once, 250 ms after the last change,
    /// with the latest preferences.
    /// </summary>
    private void SaveSubtitlePreferences()
    {
        if (!_preferencesReady || _preferenceFile is null) return;
        _preferenceSave ??= new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        // Tag marks that the Tick handler is attached, so the handler is added only once however
        // often this runs.
        if (_preferenceSave.Tag is null)
        {
            _preferenceSave.Tag = true;
            _preferenceSave.Tick += (_, _) =>
            {
                _preferenceSave.Stop();
                PersistSubtitlePreferences();
            };
        }
        _preferenceSave.Stop();
        _preferenceSave.Start();
    }

    /// <summary>
    /// Writes immediately. It does nothing when loading failed, so an unreadable file is never
    /// overwritten.
    /// </summary>
    private void PersistSubtitlePreferences()
    {
        if (!_preferencesWritable) return;
        try
        {
            _preferenceFile?.Save(_subtitlePreferences);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed write only shows a status message; writing stays enabled, so the next
            // change tries again.
            TranslationStatus.Text = "字幕偏好暂未保存，请检查本机文件权限。";
        }
    }

    private void ModelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SourceLanguageBox is null || ModelBox is null) return;
        // The advanced model (index 1) forces source language index 0 and locks that box; other
        // models unlock it.
        if (ModelBox.SelectedIndex == 1)
        {
            SourceLanguageBox.SelectedIndex = 0;
        }
        SourceLanguageBox.IsEnabled = ModelBox.SelectedIndex != 1;
        RefreshModelDescription();
        // Only an item with a string Tag is stored, and only once the preferences are ready.
        if (_preferencesReady && ModelBox.SelectedItem is ComboBoxItem { Tag: string model })
        {
            _subtitlePreferences = _subtitlePreferences.WithTranslationModel(model);
            _overlay?.Preferences(_subtitlePreferences);
            SaveSubtitlePreferences();
        }
    }

    private void RefreshModelDescription()
    {
        if (ModelDescription is null) return;
        var model = (ModelBox.SelectedItem as ComboBoxItem)?.Tag as string;
        ModelDescription.Text = ModelPresentation.Description(model) ?? "";
        // Blank or missing descriptions hide the text block.
        ModelDescription.Visibility = string.IsNullOrWhiteSpace(ModelDescription.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Points the history library at the partition of the signed-in user under the active backend,
    /// or at null when there is no session.
    /// </summary>
    private async Task EnsureHistoryOwnerAsync()
    {
        if (_historyLibrary is null) return;
        // The gate runs owner switches one at a time, so overlapping calls cannot interleave
        // inside SwitchOwnerAsync.
        await _historyOwnerGate.WaitAsync();
        try
        {
            var snapshot = _account?.Snapshot;
            // The credential profile separates histories by backend. Public and private modes use
            // their connection's profile or a fixed fallback name, and the mock uses its own fixed
            // name.
            var credentialProfile = _publicMode
                ? _publicConnection?.Endpoint.PublicCredentialProfile ?? "public-disconnected"
                : _privateMode
                    ? _privateConnection?.CredentialProfile ?? "validation-private"
                    : "local-mock-v1";
            // The owner key is the profile, a slash and the user id, so the same id under two
            // backends lands in separate partitions.
            var owner = snapshot?.HasSession == true && snapshot.User is { } user
                ? SubtitleSessionLibrary.OwnerPartition(credentialProfile + "/" + user.Id)
                : null;
            await _historyLibrary.SwitchOwnerAsync(owner);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // File errors leave history unavailable and show a status message instead of failing
            // the caller.
            TranslationStatus.Text = "字幕记录暂时不可用，原文件已保留。";
        }
        finally
        {
            _historyOwnerGate.Release();
        }
    }

    /// <summary>
    /// The owner is settled first so the record goes to the right partition. A resumed run
    /// continues its current record instead of beginning a new one.
    /// </summary>
    private async Task StartHistoryAsync(bool resume)
    {
        await EnsureHistoryOwnerAsync();
        if (!resume)
        {
            _historyLibrary?.Begin(SelectedConfiguration());
        }
    }

    /// <summary>
    /// A paused run leaves its record open; otherwise the record is finished as failed or finished.
    /// Buffered entries are flushed either way.
    /// </summary>
    private async Task FinishHistoryAsync(bool paused, bool failed)
    {
        if (!paused)
        {
            _historyLibrary?.Finish(failed ? "failed" : "finished");
        }
        if (_historyLibrary is not null)
        {
            await _historyLibrary.FlushAsync();
        }
    }

    private bool RemoteMode => _privateMode || _publicMode;

    private string RemoteLabel => _publicMode ? "公网服务" : "私有后台";

    /// <summary>
    /// Public mode accepts the real connection or, in validation profiles, the validation
    /// connection. All other modes defer to PrivateConnectionUsable.
    /// </summary>
    private bool RemoteConnectionUsable => _publicMode
        ? _publicConnection?.IsUsable == true ||
            (IsValidation && _validationPublicConnection?.IsUsable == true)
        : PrivateConnectionUsable;

    /// <summary>
    /// Any profile name starting with validation-, compared ordinally, marks a validation run.
    /// </summary>
    private bool IsValidation =>
        ((App)Application.Current).Profile.StartsWith("validation-", StringComparison.Ordinal);

    /// <summary>
    /// A validation endpoint counts only when it is also marked usable.
    /// </summary>
    private bool PrivateConnectionUsable =>
        _privateConnection?.IsUsable == true ||
        (IsValidation && _validationPrivateEndpoint is not null && _validationPrivateUsable);

    private bool BackendUsable => RemoteMode ? RemoteConnectionUsable : _backend is not null;

    /// <summary>
    /// Resolves the endpoint for the current mode. It prefers the real connection, then the
    /// validation one in validation profiles, and otherwise throws that mode's BackendException
    /// code.
    /// </summary>
    private BackendEndpoint ActiveEndpoint => _publicMode
        ? _publicConnection?.Endpoint ??
            (IsValidation ? _validationPublicConnection?.Endpoint : null) ??
            throw new BackendException("connection_unavailable")
        : _privateMode
            ? _privateConnection?.Endpoint ??
                (IsValidation ? _validationPrivateEndpoint : null) ??
                throw new BackendException("private_connection_lost")
            : _backend?.Endpoint ?? throw new BackendException("connection_unavailable");

    private string CaptionLabel(bool final)
    {
        if (!RemoteMode)
        {
            return final ? "模拟定稿" : "模拟临时字幕";
        }
        return final ? "定稿" : "临时字幕";
    }

    /// <summary>
    /// Checks the connection, then takes the token from the private connection in private mode or
    /// from _account otherwise. After awaiting the account token it checks again, so a connection
    /// lost in the meantime still throws.
    /// </summary>
    private async Task<string> ActiveAccessTokenAsync(CancellationToken cancellation)
    {
        EnsurePrivateConnection();
        // Private mode with only a validation endpoint has no _privateConnection and falls through
        // to _account.
        if (_privateMode)
        {
            EnsurePrivateConnection();
            if (_privateConnection is not null)
            {
                return await _privateConnection.GetAccessTokenAsync(cancellation);
            }
        }
        var token = await _account!.GetAccessTokenAsync(cancellation);
        EnsurePrivateConnection();
        return token;
    }

    /// <summary>
    /// Throws the mode's code when the public or private connection is unusable; mock mode always
    /// passes.
    /// </summary>
    private void EnsurePrivateConnection()
    {
        if (_publicMode && !RemoteConnectionUsable)
        {
            throw new BackendException("connection_unavailable");
        }
        if (_privateMode && !PrivateConnectionUsable)
        {
            throw new BackendException("private_connection_lost");
        }
    }

    private async void BackendModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 1 selects private and 2 public, anything else the local mock; changes made before
        // _backendModeReady are ignored.
        if (!_backendModeReady) return;
        await ChangeBackendModeAsync(
            BackendModeBox.SelectedIndex == 1,
            BackendModeBox.SelectedIndex == 2);
    }

    private async Task ChangeBackendModeAsync(bool requestedPrivate, bool requestedPublic = false)
    {
        if (requestedPrivate == _privateMode && requestedPublic == _publicMode) return;
        // The switch is refused while anything is running, and the combo box is set back to the
        // current mode. The SelectionChanged this raises returns at the first check, because the
        // request then matches the flags.
        if (_busy || _closing || _paused || _run is { IsCompleted: false })
        {
            BackendModeBox.SelectedIndex = _publicMode ? 2 : _privateMode ? 1 : 0;
            return;
        }
        _busy = true;
        UpdateControls();
        try
        {
            // A pending refresh on the old account is completed before its connection is released.
            if (_account is not null)
            {
                await _account.CompletePendingRefreshAsync();
            }
            await ReleasePrivateConnectionAsync();
            _privateMode = requestedPrivate;
            _publicMode = requestedPublic;
            // Remote modes start signed out with no account; the mock mode reuses its mock
            // account.
            _account = RemoteMode ? null : _mockAccount;
            _loginWindow.Hide();
            ResetLoggedOutView();
            // Mock mode prefills the mock user's email, or a fixed address when there is none;
            // remote modes leave the box empty.
            EmailBox.Text = RemoteMode
                ? ""
                : _account?.Snapshot.User?.Email ?? "windows@example.test";
            LoginStatus.Text = RemoteMode
                ? "请先连接所选服务，再使用邮箱验证码登录。"
                : "本地模拟账号：无需接收邮件。";
            PrivateStatus.Text = RemoteMode ? RemoteLabel + "尚未连接 · 登录分别保存" : "";
            RefreshBackendLabels();
            RefreshAccountView();
        }
        catch (Exception error)
        {
            // On failure the combo box is set to whatever the flags hold at that point, and the
            // error is shown.
            BackendModeBox.SelectedIndex = _publicMode ? 2 : _privateMode ? 1 : 0;
            TranslationStatus.Text = Friendly(error);
        }
        finally
        {
            _busy = false;
            UpdateControls();
        }
    }

    private async void PrivateConnectClick(object sender, RoutedEventArgs e)
    {
        // A connect starts only when the window is idle, in a remote mode, not yet usable, not
        // paused and not running.
        if (_busy || _closing || !RemoteMode || RemoteConnectionUsable || _paused ||
            _run is { IsCompleted: false })
        {
            return;
        }
        // The connect task is stored in _privateConnectTask in public mode as well.
        _privateConnectTask = _publicMode ? ConnectPublicBackendAsync() : ConnectPrivateBackendAsync();
        await _privateConnectTask;
    }
}
