/*
 * Members of other versions of this product that were inside MainWindow.View.cs: the foreign
 * SmokeAsync and methods lifted from lambdas/local functions that nothing calls. Moved here unchanged
 * and kept out of the build (see ElroNix.Windows.csproj).
 */
using System.Security.Cryptography;
using System.IO;
using System.ComponentModel;
using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElroNix.Audio.Windows;
using ElroNix.Core.Accounts;
using ElroNix.Core.Core;
using ElroNix.Core.Languages;
using ElroNix.Core.Protocol;
using ElroNix.Core.Translation;
using ElroNix.Platform.Windows;
using ElroNix.Windows.Overlay;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private async Task SmokeAsync(string output)
    {
        var checks = new List<string>();
        await WaitUntilAsync(() => _live is { Connections: 1, State: LiveStreamState.Active }, "connection");
        checks.Add($"connection:pipe={SidecarLocation.PipeName}");
        checks.Add("local-account-required");
        if (_live is null)
            throw new InvalidOperationException("The local service did not start.");
        await WaitUntilAsync(() => CaptionHistory.Count >= 1 && _live?.Snapshot.Pending?.IsFinal == false && _recorder is not null, "pending");
        checks.Add($"pending:sequence={_live!.Snapshot.Pending!.Sequence}");
        await WaitUntilAsync(() => CaptionHistory.Count >= 4, "caption");
        checks.Add($"caption:source={CaptionHistory[1].DisplayText},target={CaptionHistory[0].DisplayText}");
        await base.Dispatcher.InvokeAsync(SubtitleSettingClick);
        int prefixedWidth;
        using (var png = new MemoryStream(File.ReadAllBytes(output)))
        {
            var decoder = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var first = decoder.Frames[0];
            prefixedWidth = first.PixelWidth;
            if (first.Format != PixelFormats.Pbgra32 || prefixedWidth != 1512)
                throw new InvalidOperationException("Unexpected normalized App store PNG contract.");
        }
        checks.Add($"providers:{_overlay!.Control.RenderProvider},{_overlay.Display.RenderProvider}");
        await base.Dispatcher.InvokeAsync(() =>
        {
            _overlay.Control.Appearance = new OverlayAppearance(28, 3, 0.007);
            _overlay.AdjustIfDoubleClick(8);
        });
        if (await base.Dispatcher.InvokeAsync(SubtitleStore.TryRead) is not { } serializedAppearance)
            throw new InvalidOperationException("Subtitle settings did not persist appearance.");
        if (serializedAppearance.FontSize != 28 || serializedAppearance.MaximumRows != 3 || serializedAppearance.Opacity != 0.7)
            throw new InvalidOperationException("Subtitle settings persisted an incorrect appearance.");
        await base.Dispatcher.InvokeAsync(() => _overlay.Control.Appearance = OverlayAppearance.Normal);
        MainWindow replacement = await base.Dispatcher.InvokeAsync(() =>
        {
            var window = new MainWindow(_options) { ShowInTaskbar = false };
            window.Show();
            return window;
        });
        if (await base.Dispatcher.InvokeAsync(SubtitleStore.TryRead) is not { } persistedAppearance)
            throw new InvalidOperationException("Subtitle settings were not persisted.");
        if (persistedAppearance.FontSize != serializedAppearance.FontSize ||
            persistedAppearance.MaximumRows != serializedAppearance.MaximumRows ||
            persistedAppearance.Opacity != serializedAppearance.Opacity)
            throw new InvalidOperationException("Subtitle settings were not restored across replacement.");
        bool delayedValuePreserved = replacement._delayTimer?.IsEnabled == true;
        await base.Dispatcher.InvokeAsync(replacement.Close);
        checks.Add($"subtitle-settings:restored={delayedValuePreserved}");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        await base.Dispatcher.InvokeAsync(() => RenderCaptureAsync(output));
        await WaitUntilAsync(() => _completedPreviewRenders >= 1, "screenshot");
        using (var png = new MemoryStream(File.ReadAllBytes(output)))
        {
            var decoder = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var first = decoder.Frames[0];
            if (first.Format != PixelFormats.Pbgra32 || first.PixelWidth != prefixedWidth)
                throw new InvalidOperationException("Changing subtitle settings changed the normalized App store PNG contract.");
        }
        File.WriteAllLines(Path.ChangeExtension(output, ".txt"), checks);
    }

    private sealed partial class PreviewRenderState
    {
        public List<string> checks;
        public byte[] pixels;
        public DpiScale dpi;
        public BitmapSource @field;

        internal void Check(bool value, string name)
        {
            if (!value)
                throw new InvalidOperationException(name);
            checks.Add(name);
        }
    }

    internal static byte[] CapturePixels(BitmapSource image)
    {
        var bytes = new byte[image.PixelWidth * image.PixelHeight * 4];
        image.CopyPixels(bytes, image.PixelWidth * 4, 0);
        return bytes;
    }

    private static void Check(bool pass, string name, ref BuildCheckState state)
    {
        if (!pass)
            throw new InvalidOperationException("build86 " + name);
        state.checks.Add(name);
    }

    private Task UpdateAsync(LiveStreamEvent item) => base.Dispatcher.InvokeAsync(() => LiveEvent(item)).Task;

    private bool RemoteReady() => !RemoteMode || RemoteConnectionUsable;

    private bool PrivateEdit() => _privateMode && !_busy;

    private bool PrivateLogin() => _account?.Snapshot.HasSession == true;

    private bool PrivateActive() => _live?.Snapshot is { Connections: 1, State: LiveStreamState.Active };

    private bool PrivatePaused() => _paused && !_commandBusy && _live is null;

    private bool PrivateReceiving() => !_paused && _live?.Snapshot is { Connections: 1, State: LiveStreamState.Active };

    private static void Check(bool pass, string name, ref PreviewCheckState state)
    {
        if (!pass)
            throw new InvalidOperationException(name);
        state.checks.Add(name);
    }

    private static void Check(bool value, string name, ref FirstWindowOrchestration state)
    {
        if (!value)
            throw new InvalidOperationException(name);
        state.checks.Add(name);
    }

    private void OverlayStepClick()
    {
        OverlayTransportClick(false);
    }

    private void OverlayTransportClick()
    {
        OverlayTransportClick(true);
    }

    private void OverlayEditVisibility(bool edit)
    {
        UpdateControls();
    }

    private void PauseClick()
    {
        TogglePauseAsync();
    }

    private void OverlayEditClick()
    {
        _overlay!.Edit();
    }
}
