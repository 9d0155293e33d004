/*
 * Loads the data chunk of a RIFF/WAVE file, but only if its format chunk declares 16 kHz mono
 * 16-bit PCM. Read walks the chunks in order, checks that each one fits inside the declared RIFF
 * size, and keeps the format result and the data bytes. FeedAsync paces a PCM buffer out in 200 ms
 * chunks the same way the playback cursor does, but keeps no position between calls.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace ElroNix.Core.Audio;

public static class PcmWaveFile
{
    public static byte[] Read(string path)
    {
        using var f = File.OpenRead(path);
        using var r = new BinaryReader(f, Encoding.ASCII);
        if (f.Length < 12 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("需要 RIFF WAV 固定样本。");
        // The RIFF size counts the bytes after the first 8, so the file must hold at least riff +
        // 8 bytes.
        var riff = r.ReadUInt32(); if (riff + 8UL > (ulong)f.Length || Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("WAV 文件不完整。");
        var end = riff + 8L; bool format = false; byte[]? data = null;
        // Each chunk needs an 8-byte header: a four-character id and a 32-bit size.
        while (f.Position + 8 <= end)
        {
            string id = Encoding.ASCII.GetString(r.ReadBytes(4)); uint size = r.ReadUInt32(); long body = f.Position;
            // 19,200,000 bytes is 600 seconds at 32,000 bytes per second.
            if (body + size > end || size > 19_200_000) throw new InvalidDataException("WAV 区块无效。");
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("WAV 格式区块无效。"); var b = r.ReadBytes(16);
                // The six fields are checked in order: format tag 1 (PCM), 1 channel, 16,000 Hz,
                // 32,000 bytes/s, block align 2, and 16 bits per sample.
                format = BinaryPrimitives.ReadUInt16LittleEndian(b) == 1 && BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2)) == 1 &&
                    BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) == 16_000 && BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8)) == 32_000 &&
                    BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(12)) == 2 && BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(14)) == 16;
            }
            else if (id == "data") data = r.ReadBytes((int)size);
            // Chunks are padded to an even length. Seeking from the chunk start also skips any
            // format bytes past the first 16. If there are several data chunks, a later one
            // replaces an earlier one.
            f.Position = body + size + (size & 1);
        }
        if (!format || data is null || data.Length == 0 || data.Length % 2 != 0) throw new InvalidDataException("阶段 1 样本必须是 16 kHz 单声道 PCM16 WAV。");
        return data;
    }

    public static async Task FeedAsync(byte[] pcm, Func<ReadOnlyMemory<byte>, CancellationToken, Task> send, TimeSpan maximumDuration, CancellationToken cancellationToken)
    {
        // The duration cap works as in PcmPlaybackCursor: 32 bytes per millisecond, cut to whole
        // milliseconds.
        var length = (int)Math.Min(pcm.Length, maximumDuration.TotalMilliseconds * 32); length -= length % 32; int offset = 0;
        while (offset < length)
        {
            cancellationToken.ThrowIfCancellationRequested(); int n = Math.Min(6400, length - offset);
            // The offset moves by a full 6,400 bytes even after a shorter final chunk, which still
            // ends the loop because it then reaches or passes length.
            await send(pcm.AsMemory(offset, n), cancellationToken); await Task.Delay(TimeSpan.FromMilliseconds(n / 32D), cancellationToken); offset += 6400;
        }
    }
}
