/*
 * Self-test helpers that MainWindow's checks build to share state with lambdas and callbacks:
 * checklists that stop the run on the first failed check, audio producers and senders, and probes
 * of the overlay's light effect and window icons. Each class holds the fields a test fills in
 * before use (owner, output path, check list, session) and reads them again when a condition is
 * polled or an event fires. The Check methods throw with the check's name and record it only if it
 * passed. Polling waits read live state again until it holds or a deadline passes, then make one
 * final check.
 */
using Microsoft.Win32;
using ElroNix.Adapters;
using ElroNix.Audio.Windows;
using ElroNix.Core;
using ElroNix.Core.Doctor;
using ElroNix.Core.Presentation;
using ElroNix.Core.Translation;
using ElroNix.Windows.Overlay;
using ElroNix.Windows.Runtime;
using NAudio.Wave;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ElroNix.Windows;

public partial class MainWindow : Window
{
    private sealed class ChecklistScope
    {
        public List<string> checks;

        /// <summary>
        /// Only passed names reach checks, because a failure throws first, so the list always ends
        /// with the last check that passed.
        /// </summary>
        internal void Check(bool passed, string name)
        {
            if (!passed)
                throw new InvalidOperationException(name);
            checks.Add(name);
        }
    }

    private sealed class DragTrace
    {
        public List<object> placements;
        public MainWindow owner;
        public string output;
        public PixelBounds start;

        /// <summary>
        /// Each placement is appended and the whole trace file is rewritten at once, so the file on
        /// disk always holds every placement so far. This needs owner._overlay to be set.
        /// </summary>
        internal void RecordPlacement(SubtitlePreferences preferences)
        {
            placements.Add(new { bounds = NativeWindows.Bounds(owner._overlay.Display.Handle), automatic = preferences.WidthAutomatic });
            WriteTrace();
        }

        internal void WriteTrace()
        {
            // The trace is written next to the output path with a ".drag-ui.json" suffix. failures
            // and retries are always written as 0.
            File.WriteAllText(
                output + ".drag-ui.json",
                JsonSerializer.Serialize(
                new
                {
                    version = ProductBrand.Version,
                    dragged = true,
                    start,
                    placements,
                    final = NativeWindows.Bounds(owner._overlay.Display.Handle),
                    editing = owner._overlay.Display.IsEditing,
                    failures = 0,
                    retries = 0
                },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private sealed class ValueChecks
    {
        public List<string> checks;

        internal void Check(bool value, string name)
        {
            if (!value)
                throw new InvalidOperationException(name);
            checks.Add(name);
        }
    }
    private sealed class SelectedOutputMatch
    {
        public string? selected;

        /// <summary>
        /// A plain string comparison, so a null selected matches only devices whose Id is also
        /// null.
        /// </summary>
        internal bool Matches(ElroNix.Audio.Windows.OutputDevice d)
        {
            return d.Id == selected;
        }
    }

    private sealed class HistoryChecks
    {
        public List<string> checks;
        public Guid? historyId;

        /// <summary>
        /// Failure messages carry a fixed prefix before the check name, which sets them apart from
        /// other checklists' failures.
        /// </summary>
        internal void Check(bool value, string name)
        {
            if (!value)
                throw new InvalidOperationException("build83 " + name);
            checks.Add(name);
        }

        /// <summary>
        /// A session counts only if it is the one recorded in historyId, has at least one entry and
        /// ended with the outcome "finished".
        /// </summary>
        internal bool IsFinishedSession(SavedSubtitleSession s)
        {
            return s.Id == historyId && s.Entries.Count > 0 && s.Outcome == "finished";
        }
    }
    private sealed class AudioSender
    {
        public MainWindow owner;
        public TranslationSession session;

        internal async Task SendAsync(ReadOnlyMemory<byte> frame)
        {
            // The private connection is ensured before every frame, not once per session.
            owner.EnsurePrivateConnection();
            await session.SendAudioAsync(frame, owner._lifetime.Token);
            // The session and the app lifetime token are touched off the UI thread, but the label
            // is updated through the dispatcher. The total adds the sent time from earlier runs to
            // this session's, and is shown in seconds with one decimal: 12345 ms shows as 12.3.
            await owner.Dispatcher.InvokeAsync(() =>
            {
                owner._lastSentAudioMs = owner._sentBeforeRun + session.SentAudioMs;
                owner.SentLabel.Text = $"{owner._lastSentAudioMs / 1000d:0.0} 秒";
            });
        }

        /// <summary>
        /// Writes SentLabel directly, so callers must already be on the UI thread.
        /// </summary>
        internal void UpdateSent()
        {
            owner._lastSentAudioMs = owner._sentBeforeRun + session.SentAudioMs;
            owner.SentLabel.Text = $"{owner._lastSentAudioMs / 1000d:0.0} 秒";
        }
    }
    private sealed class LiveCaptureScope
    {
        public LiveTranslationController live;
        public long baseSent;
        public long baseRelay;
        public int baseCaptions;
        public CancellationTokenSource cancellation;
        public long lastUpdate;
        public MainWindow owner;

        internal void OnHealthTick(object? sender, EventArgs e)
        {
            owner.UpdateLiveHealth(live, baseSent, baseRelay, baseCaptions);
        }

        /// <summary>
        /// When the acceptance harness refuses a frame, the frame is dropped and the shared
        /// cancellation is cancelled, which ends the capture.
        /// </summary>
        internal Task OnCaptured(ReadOnlyMemory<byte> frame, long capturedAt)
        {
            var acceptance = ((App)Application.Current).OperatorAcceptance;
            if (acceptance != null && !acceptance.AdmitCaptureFrame())
            {
                cancellation.Cancel();
                return Task.CompletedTask;
            }
            live.OfferCaptured(frame, capturedAt);
            return Task.CompletedTask;
        }

        internal void OnStatistics(CaptureStatistics stats)
        {
            // TrySetResult lets every statistics callback signal that audio started, without
            // throwing after the first one.
            owner._audioStarted?.TrySetResult();
            var acceptance = ((App)Application.Current).OperatorAcceptance;
            if (acceptance != null)
            {
                acceptance.Report.InputSampleRate = stats.InputSampleRate;
                acceptance.Report.InputChannels = stats.InputChannels;
                acceptance.Report.InputBits = stats.InputBits;
            }
            // The report gets every update, but the UI text is limited to one update per 250 ms. A
            // call 100 ms after the last one returns here.
            var now = Environment.TickCount64;
            if (now - lastUpdate < 250L)
                return;
            lastUpdate = now;
            owner.Dispatcher.InvokeAsync(() =>
            {
                // Runs later on the UI thread, so it drops the update if the window is closing or
                // a newer controller has replaced this one.
                if (!ReferenceEquals(owner._live, live) || owner._closing)
                    return;
                owner.AudioStats.Text = $"设备输入：{stats.InputSampleRate} Hz · {stats.InputChannels} 声道 · {stats.InputBits} 位；输出：16 kHz 单声道 PCM16";
            });
        }
    }

    private sealed class StatisticsUpdate
    {
        public CaptureStatistics stats;
        public MainWindow.LiveCaptureScope capture;

        internal void Apply()
        {
            // The same staleness guard as the statistics callback: only the controller still
            // current on the owner may write the text.
            if (!ReferenceEquals(capture.owner._live, capture.live) || capture.owner._closing)
                return;
            capture.owner.AudioStats.Text =
                $"设备输入：{stats.InputSampleRate} Hz · {stats.InputChannels} 声道 · {stats.InputBits} 位；输出：16 kHz 单声道 PCM16";
        }
    }
    private sealed class ProducerChecks
    {
        public List<string> checks;
        public int producers;
        public bool sound;
        public int stoppedProducers;
        public MainWindow owner;

        internal void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException(name);
            checks.Add(name);
        }

        /// <summary>
        /// Polls every 25 ms until timeout ms have passed. The failure name takes the number of
        /// checks passed so far, so the third wait after two passes fails as "state_deadline_2".
        /// </summary>
        internal async Task WaitAsync(Func<bool> condition, int timeout = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < timeout)
                await Task.Delay(25);
            Check(condition(), "state_deadline_" + checks.Count);
        }

        internal async Task ProduceAsync(LiveTranslationController live, CancellationToken cancellation)
        {
            // producers and stoppedProducers count starts and ends, so a test can tell whether
            // every producer loop has exited.
            producers++;
            owner._audioStarted?.TrySetResult();
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    // A new buffer each turn. Without sound it stays all zeros (silence),
                    // otherwise every 16-bit little-endian sample is 1500. If frames are 16 kHz
                    // mono PCM16, as the statistics text reports, 6400 bytes is 3200 samples, or
                    // 200 ms, which matches the delay below.
                    var frame = new byte[6400];
                    if (sound)
                    {
                        for (var i = 0; i < frame.Length; i += 2)
                            BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(i), 1500);
                    }
                    live.Offer(frame);
                    // Cancelling makes the delay throw. The filter below swallows that only when
                    // this token asked for it, and finally counts the stop in every case.
                    await Task.Delay(200, cancellation);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            finally
            {
                stoppedProducers++;
            }
        }
    }

    private sealed class SentProgress
    {
        public long quietSent;
        public long pausedSent;
        public MainWindow.ProducerChecks producer;

        internal bool ResumedAfterQuiet()
        {
            // Passes only once the live snapshot shows two connections and more sent audio than
            // was recorded at the quiet point.
            return producer.owner._live.Snapshot.Connections == 2 && producer.owner._live.Snapshot.SentMs > quietSent;
        }

        internal bool ResumedAfterPause()
        {
            // Returns false while _live is null. Otherwise it needs one connection and a sent
            // total that has grown past the value saved at the pause.
            return producer.owner._live != null && producer.owner._live.Snapshot.Connections == 1 && producer.owner._lastSentAudioMs > pausedSent;
        }
    }
    private sealed class FutureLightChecks
    {
        public List<string> checks;
        public MainWindow owner;
        public string output;
        public List<object> nativeIcons;
        public FutureLightVisual future;

        internal void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("build84 " + name);
            checks.Add(name);
        }

        internal async Task WaitAsync(Func<bool> condition, string name, double timeoutSeconds = 5)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < timeoutSeconds)
                await Task.Delay(25);
            // On timeout with an overlay present, the failure message carries a JSON snapshot of
            // the light effect's state. Without an overlay, Check below throws with the plain
            // name.
            if (!condition() && owner._overlay is { } overlay)
                throw new InvalidOperationException(name + " fixture flags: " +
                    JsonSerializer.Serialize(new
                    {
                        visible = overlay.Control.IsVisible,
                        chip = owner.FutureLightBox.IsChecked,
                        frame = overlay.Control.Future.HasFrame,
                        unavailable = overlay.Control.Future.RenderingUnavailable,
                        clock = overlay.Control.Future.ClockRunning,
                        submitted = overlay.Control.Future.SubmittedFrames,
                        grid = overlay.Control.Future.LastGrid,
                        mode = overlay.Control.Future.Motion.Mode.ToString()
                    }));
            Check(condition(), name);
        }

        internal void CheckNativeIcons(Window window, string name)
        {
            // Layout is updated first so the window has a handle and icons before they are
            // queried.
            window.UpdateLayout();
            var hwnd = new WindowInteropHelper(window).Handle;
            foreach (var size in new[] { 0, 1 })
            {
                // Sizes 0 and 1 ask for the small and the large window icon. A zero handle fails
                // the check.
                var hIcon = NativeWindows.SendMessage(hwnd, 0x007f, size, 0);
                Check(hIcon != 0, name + "_native_" + (size == 0 ? "title_small" : "taskbar_alt_tab_large"));
                var native = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // After converting to Bgra32, each pixel is four bytes in the order blue, green,
                // red, alpha. The loop steps by four.
                var pixels = Pixels(new FormatConvertedBitmap(native, PixelFormats.Bgra32, null, 0));
                var blueInk = 0;
                var accentInk = 0;
                for (var i = 0; i < pixels.Length; i += 4)
                {
                    // The first counter takes opaque pixels with every channel below 90. The
                    // second takes opaque pixels where blue exceeds red and red exceeds green,
                    // each by more than 15.
                    if (pixels[i + 3] > 200 && pixels[i] < 90 && pixels[i + 1] < 90 && pixels[i + 2] < 90) blueInk++;
                    if (pixels[i + 3] > 200 && pixels[i] > pixels[i + 2] + 15 && pixels[i + 2] > pixels[i + 1] + 15) accentInk++;
                }
                Check(blueInk > 5 && accentInk > 0, name + "_native_brand_pixels_" + size);
                SaveBitmap(native, output + $".{name}-native-icon-{size}.png");
                nativeIcons.Add(new { window = name, size, width = native.PixelWidth, height = native.PixelHeight, blueInk, accentInk });
            }
        }

        internal bool HasFrame()
        {
            return future.HasFrame;
        }

        internal bool IsReleased()
        {
            // Released means the clock has stopped and no renderer device is still active
            // anywhere.
            return !future.ClockRunning && FutureLightRenderer.ActiveDevices == 0;
        }

        internal bool IsRunning()
        {
            return future.HasFrame && future.ClockRunning;
        }

        internal bool IsPaused()
        {
            // Paused differs from released in that a frame is still held.
            return !future.ClockRunning && future.HasFrame;
        }
    }
    private sealed class ByteDifference
    {
        public byte[] b;

        /// <summary>
        /// The (value, index) shape fits LINQ's indexed overloads. An index past the end of b
        /// throws.
        /// </summary>
        internal bool Differs(byte value, int i)
        {
            return value != b[i];
        }
    }
    private sealed class ByteMismatch
    {
        public byte[] b;

        internal bool Differs(byte value, int i)
        {
            return value != b[i];
        }
    }
    private sealed class ScaledWidthCheck
    {
        public int percent;
        public double actualScale;
        public MainWindow.FutureLightChecks lights;

        /// <summary>
        /// If Width(percent) gave 400 at a scale of 1.5, the last grid must be 600 wide, within
        /// 0.01.
        /// </summary>
        internal bool Matches()
        {
            return lights.future.HasFrame && !lights.future.RenderingUnavailable &&
                       Math.Abs(lights.future.LastGrid.PresentationWidth - FutureLightLayout.Width(percent) * actualScale) < 0.01;
        }
    }

    private sealed class UnscaledWidthCheck
    {
        public int percent;
        public MainWindow.FutureLightChecks lights;

        internal bool Matches()
        {
            // Dividing by ScaleX turns the presented width back into layout units. This waits
            // until no frame is in flight.
            return !lights.future.FrameInFlight &&
                       Math.Abs(lights.future.LastGrid.PresentationWidth / lights.future.LastGrid.ScaleX - FutureLightLayout.Width(percent)) < 0.01;
        }
    }
    private sealed class ReportChecks
    {
        public OperatorReport report;
        public MainWindow owner;

        internal void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException(name);
            report.Checks.Add(name);
        }
        internal async Task WaitAsync(Func<bool> condition, string name, int seconds = 12, bool watchRun = false)
        {
            var watch = Stopwatch.StartNew();
            // Delays use the window's lifetime token, so closing the window ends the wait by
            // throwing, not by failing a check.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                // With watchRun set, a finished run ends the wait early, and the condition is then
                // checked once more.
                if (watchRun && owner._run is { IsCompleted: true })
                    break;
                await Task.Delay(30, owner._lifetime.Token);
            }
            Check(condition(), name);
        }
    }
    private sealed class DeviceMatch
    {
        public NAudio.CoreAudioApi.MMDevice device;

        /// <summary>
        /// Pairs a list entry with a device enumerated through NAudio by its ID.
        /// </summary>
        internal bool Matches(ElroNix.Audio.Windows.OutputDevice item)
        {
            return item.Id == device.ID;
        }
    }
}
