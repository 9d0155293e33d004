/*
 * Sends a PCM16 buffer out at real-time pace. It sends 6,400-byte chunks and waits for each
 * chunk's playback time before the next one. The constructor caps the playable length at a maximum
 * duration. FeedAsync moves PositionBytes forward, and an interlocked flag rejects a second feed
 * while one is running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElroNix.Core.Audio;

public sealed class PcmPlaybackCursor
{
    private readonly byte[] _pcm;
    private readonly int _length;
    private int _feeding;

    public int PositionBytes { get; private set; }
    public bool HasRemaining => PositionBytes < _length;

    public PcmPlaybackCursor(byte[] pcm, TimeSpan maximumDuration)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        if (pcm.Length % 2 != 0 || maximumDuration <= TimeSpan.Zero) throw new ArgumentException("PCM16 and positive duration required.");
        _pcm = pcm;
        // At 32 bytes per millisecond, a 2-second cap allows at most 64,000 bytes.
        _length = (int)Math.Min(pcm.Length, maximumDuration.TotalMilliseconds * 32);
        // The length is cut to whole milliseconds, which also keeps it sample-aligned.
        _length -= _length % 32;
    }

    public async Task FeedAsync(Func<ReadOnlyMemory<byte>, Task> send, CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _feeding, 1) != 0) throw new InvalidOperationException("Only one fixed sample feed can run.");
        try
        {
            while (HasRemaining)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // 6,400 bytes is 200 ms of audio.
                int count = Math.Min(6400, _length - PositionBytes);
                await send(_pcm.AsMemory(PositionBytes, count));
                // The position moves only after send completes. If a send fails or is canceled,
                // that chunk is sent again by a later FeedAsync.
                PositionBytes += count;
                await Task.Delay(TimeSpan.FromMilliseconds(count / 32D), cancellationToken);
            }
        }
        finally { Volatile.Write(ref _feeding, 0); }
    }
}
