using System.Buffers.Binary;
using System.Text;
using ElroNix.Core.Audio;

namespace ElroNix.Core.Tests;

public class AudioTests
{
    static byte[] Chunk(string id, byte[] body) =>
        [.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes((uint)body.Length), .. body, .. body.Length % 2 == 1 ? new byte[1] : []];

    static byte[] Format(ushort channels = 1)
    {
        const uint rate = 16_000;
        var b = new byte[16];
        BinaryPrimitives.WriteUInt16LittleEndian(b, 1); BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), channels);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), rate); BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), rate * 2 * channels);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(12), (ushort)(2 * channels)); BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(14), 16);
        return b;
    }

    static byte[] Wave(params byte[][] chunks)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes("WAVE"), .. chunks.SelectMany(c => c)];
        return [.. Encoding.ASCII.GetBytes("RIFF"), .. BitConverter.GetBytes((uint)body.Length), .. body];
    }

    static string Write(byte[] bytes)
    {
        var path = Path.Combine(Path.GetTempPath(), "elronix-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static byte[] Tone(double amplitude, int milliseconds)
    {
        var pcm = new byte[milliseconds * 32];
        for (var i = 0; i < pcm.Length / 2; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(i % 2 == 0 ? amplitude * 32767 : -amplitude * 32767));
        return pcm;
    }

    [Fact]
    public void ReadsPcmDataPastOtherChunks()
    {
        var data = new byte[] { 1, 2, 3, 4, 5, 6 };
        var path = Write(Wave(Chunk("fmt ", Format()), Chunk("LIST", [9, 9, 9]), Chunk("data", data)));
        try { Assert.Equal(data, PcmWaveFile.Read(path)); }
        finally { File.Delete(path); }
    }

    public static TheoryData<byte[]> Refused => new()
    {
        Encoding.ASCII.GetBytes("RIFX0000WAVE"),
        Wave(Chunk("fmt ", Format()), Chunk("data", [1, 2]))[..^1],
        Wave(Chunk("fmt ", Format(channels: 2)), Chunk("data", [1, 2, 3, 4])),
        Wave(Chunk("fmt ", Format())),
        Wave(Chunk("fmt ", Format()), [.. Encoding.ASCII.GetBytes("data"), .. BitConverter.GetBytes(100u), 1, 2]),
    };

    [Theory, MemberData(nameof(Refused))]
    public void RefusesAnythingButACompleteMonoPcm16At16kHz(byte[] bytes)
    {
        var path = Write(bytes);
        try { Assert.Throws<InvalidDataException>(() => PcmWaveFile.Read(path)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task CursorFeedsWholeMillisecondsInFramesOfAtMost200Ms()
    {
        var cursor = new PcmPlaybackCursor(new byte[8000], TimeSpan.FromMilliseconds(210.5));
        var sizes = new List<int>();
        var gate = new TaskCompletionSource();
        var feeding = cursor.FeedAsync(async chunk => { sizes.Add(chunk.Length); await gate.Task; }, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => cursor.FeedAsync(_ => Task.CompletedTask, CancellationToken.None));
        gate.SetResult();
        await feeding.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal([6400, 320], sizes);
        Assert.False(cursor.HasRemaining);
    }

    [Fact]
    public void DetectorWakesOnLoudOrSustainedSoftSound()
    {
        var detector = new PcmActivityDetector();
        Assert.True(detector.ObserveFrame(Tone(0.02, 10), false));
        Assert.False(detector.ObserveFrame(Tone(0.0005, 200), false));
        Assert.True(detector.ObserveFrame(Tone(0.0006, 10), streamActive: true));
        // Soft sound counts only after 80 ms in a row; silence restarts the count.
        Assert.False(detector.ObserveFrame(Tone(0.003, 70), false));
        Assert.False(detector.ObserveFrame(Tone(0, 10), false));
        Assert.False(detector.ObserveFrame(Tone(0.003, 70), false));
        Assert.True(detector.ObserveFrame(Tone(0.003, 10), false));
        Assert.Equal(0.5, AudioActivity.Rms(Tone(0.5, 1)), 3);
        Assert.Throws<ArgumentException>(() => AudioActivity.Rms(new byte[3]));
    }
}
