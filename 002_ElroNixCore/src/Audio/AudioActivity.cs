/*
 * Measures the loudness of 16-bit little-endian PCM and turns it into an activity decision. Rms
 * gives each frame one level, and PcmActivityDetector.Observe compares that level with three
 * thresholds while adding up the time spent in the soft band between them. ObserveFrame cuts a
 * buffer into 320-byte frames and reports activity if any frame is active. The detector keeps the
 * soft-band time between calls, so frames must arrive in stream order.
 */
using System;
using System.Buffers.Binary;

namespace ElroNix.Core.Audio;

public static class AudioActivity
{
    public const double StrongThreshold = 0.008;
    public const double WakeThreshold = 0.001;
    public const double KeepAliveThreshold = 0.0005;

    public static double Rms(ReadOnlySpan<byte> pcm)
    {
        if (pcm.IsEmpty || pcm.Length % 2 != 0) throw new ArgumentException("PCM16 requires whole samples.");
        double sum = 0;
        for (int i = 0; i < pcm.Length; i += 2)
        {
            // Dividing by 32768 maps each sample into [-1, 1), so a sample of 16384 becomes 0.5.
            double value = BinaryPrimitives.ReadInt16LittleEndian(pcm[i..]) / 32768D;
            sum += value * value;
        }
        // The divisor is the sample count, which is half the byte count.
        return Math.Sqrt(sum / (pcm.Length / 2));
    }
}

public sealed class PcmActivityDetector
{
    private double _softSeconds;

    public bool Observe(double rms, int bytes, bool streamActive)
    {
        if (!double.IsFinite(rms) || bytes <= 0)
        {
            _softSeconds = 0;
            return false;
        }
        // Passing the strong threshold, or the lower keep-alive threshold while a stream is
        // already active, counts at once and clears the soft-band time.
        if (rms >= AudioActivity.StrongThreshold || (streamActive && rms >= AudioActivity.KeepAliveThreshold))
        {
            _softSeconds = 0;
            return true;
        }
        if (rms < AudioActivity.WakeThreshold)
        {
            _softSeconds = 0;
            return false;
        }
        // At 16 kHz mono PCM16 one second is 32,000 bytes, so a 320-byte frame adds 0.01 s and
        // eight soft frames in a row reach 0.08 s. The tiny epsilon absorbs rounding from repeated
        // 0.01 additions.
        _softSeconds += bytes / 32_000D;
        return _softSeconds + 0.000000001 >= 0.080;
    }

    public bool ObserveFrame(ReadOnlySpan<byte> pcm, bool streamActive)
    {
        bool active = false;
        for (int offset = 0; offset < pcm.Length; offset += 320)
        {
            // The last frame may be shorter than 320 bytes. An odd-length tail makes Rms throw,
            // and an empty buffer skips the loop and returns false.
            var frameSpan = pcm.Slice(offset, Math.Min(320, pcm.Length - offset));
            active |= Observe(AudioActivity.Rms(frameSpan), frameSpan.Length, streamActive);
        }
        return active;
    }
}
