/*
 * WASAPI loopback capture of a playback device: what the device plays is mixed to mono, resampled
 * to 16 kHz, converted to PCM16 and delivered in 200 ms frames (6,400 bytes), each with the
 * Stopwatch timestamp at which its last sample was captured. Capture runs until cancelled; a
 * failing device ends it with an AudioCaptureException. A consumer that falls 10 s behind ends it
 * as an overrun rather than dropping sound silently.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ElroNix.Audio.Windows;

public sealed class SystemLoopbackCapture
{
    private const int OutputRate = 16_000, FrameBytes = 6_400, Backlog = 50;

    /// <summary>The active playback devices, the default one first.</summary>
    public static IReadOnlyList<OutputDevice> ListDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                using (var preferred = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) defaultId = preferred.ID;
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(device => new OutputDevice(device)).OrderBy(device => device.Id != defaultId).ToArray();
            return devices.Length > 0 ? devices : throw AudioCaptureException.NoOutputDevice();
        }
        catch (COMException error) { throw AudioCaptureException.DeviceUnavailable(error); }
    }

    /// <summary>
    /// Captures the device (the default playback device when <paramref name="deviceId"/> is null)
    /// until <paramref name="cancellation"/> is cancelled, handing each frame and its capture
    /// timestamp to <paramref name="onAudio"/>; <paramref name="onStatistics"/> gets the input
    /// format once capture has started (a silent device delivers no frames at all).
    /// </summary>
    public async Task FeedTimestampedAsync(string? deviceId, Func<ReadOnlyMemory<byte>, long, Task> onAudio,
        Action<CaptureStatistics> onStatistics, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var frames = Channel.CreateBounded<(byte[] Frame, long CapturedAt)>(new BoundedChannelOptions(Backlog) { SingleReader = true, SingleWriter = true });
        var (device, capture) = await Task.Run(() => Open(deviceId), cancellation).ConfigureAwait(false);
        try
        {
            var format = capture.WaveFormat;
            var converter = new Converter(format);
            capture.DataAvailable += (_, e) =>
            {
                var arrival = Stopwatch.GetTimestamp();
                try
                {
                    foreach (var frame in converter.Convert(e.Buffer.AsSpan(0, e.BytesRecorded), arrival))
                        if (!frames.Writer.TryWrite(frame)) { frames.Writer.TryComplete(AudioCaptureException.Overrun()); return; }
                }
                catch (Exception error) { frames.Writer.TryComplete(AudioCaptureException.DeviceUnavailable(error)); }
            };
            // The device stops on its own only when it fails or goes away.
            capture.RecordingStopped += (_, e) => frames.Writer.TryComplete(cancellation.IsCancellationRequested ? null : AudioCaptureException.DeviceUnavailable(e.Exception));
            try { capture.StartRecording(); }
            catch (COMException error) { throw AudioCaptureException.DeviceUnavailable(error); }
            onStatistics(new CaptureStatistics(format.SampleRate, format.Channels, format.BitsPerSample));
            await foreach (var (frame, capturedAt) in frames.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
                await onAudio(frame, capturedAt).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
        }
        finally
        {
            capture.StopRecording();
            capture.Dispose();
            device.Dispose();
        }
    }

    private static (MMDevice, WasapiLoopbackCapture) Open(string? deviceId)
    {
        MMDevice? device = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (deviceId is null && !enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) throw AudioCaptureException.NoOutputDevice();
            device = deviceId is null ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : enumerator.GetDevice(deviceId);
            if (device.State != DeviceState.Active) throw AudioCaptureException.DeviceUnavailable();
            return (device, new WasapiLoopbackCapture(device));
        }
        catch (Exception error) when (error is not AudioCaptureException)
        {
            device?.Dispose();
            throw AudioCaptureException.DeviceUnavailable(error);
        }
        catch { device?.Dispose(); throw; }
    }

    /// <summary>Device buffers in, 16 kHz mono PCM16 frames out (runs on the capture thread).</summary>
    private sealed class Converter
    {
        private readonly int _channels, _bytesPerSample;
        private readonly bool _float;
        private readonly BufferedWaveProvider _mono;
        private readonly ISampleProvider _resampled;
        private readonly float[] _output = new float[OutputRate / 10];
        private float[] _mixed = [];
        private byte[] _frame = new byte[FrameBytes];
        private int _filled;

        internal Converter(WaveFormat format)
        {
            _channels = format.Channels; _bytesPerSample = format.BitsPerSample / 8;
            _float = format.Encoding == WaveFormatEncoding.IeeeFloat
                || format is WaveFormatExtensible extensible && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
            if (_channels < 1 || (_float ? _bytesPerSample != 4 : _bytesPerSample is not (2 or 3 or 4)))
                throw AudioCaptureException.DeviceUnavailable();
            _mono = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, 1), TimeSpan.FromSeconds(2)) { ReadFully = false };
            _resampled = new WdlResamplingSampleProvider(_mono.ToSampleProvider(), OutputRate);
        }

        internal List<(byte[], long)> Convert(ReadOnlySpan<byte> input, long arrival)
        {
            var count = input.Length / (_channels * _bytesPerSample);
            if (_mixed.Length < count) _mixed = new float[count];
            for (int i = 0, at = 0; i < count; i++)
            {
                float sum = 0;
                for (var c = 0; c < _channels; c++, at += _bytesPerSample) sum += Sample(input.Slice(at, _bytesPerSample));
                _mixed[i] = sum / _channels;
            }
            _mono.AddSamples(MemoryMarshal.AsBytes(_mixed.AsSpan(0, count)));
            var frames = new List<(byte[], long)>();
            var ends = new List<long>();
            long produced = 0;
            for (int read; (read = _resampled.Read(_output)) > 0;)
                for (var i = 0; i < read; i++)
                {
                    var value = (short)Math.Clamp(Math.Round(_output[i] * 32767f), short.MinValue, short.MaxValue);
                    BinaryPrimitives.WriteInt16LittleEndian(_frame.AsSpan(_filled), value);
                    _filled += 2; produced++;
                    if (_filled < FrameBytes) continue;
                    frames.Add((_frame, 0)); ends.Add(produced);
                    _frame = new byte[FrameBytes]; _filled = 0;
                }
            // A frame's last sample was captured as long before the buffer's arrival as the
            // samples that follow it in this buffer last.
            for (var i = 0; i < frames.Count; i++)
                frames[i] = (frames[i].Item1, arrival - (produced - ends[i]) * Stopwatch.Frequency / OutputRate);
            return frames;
        }

        private float Sample(ReadOnlySpan<byte> bytes) => _float ? BinaryPrimitives.ReadSingleLittleEndian(bytes) : _bytesPerSample switch
        {
            2 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
            3 => (bytes[0] << 8 | bytes[1] << 16 | bytes[2] << 24) / 2147483648f,
            _ => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648f
        };
    }
}
