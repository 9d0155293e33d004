/* A capture failure: Code is the fixed machine code (operator reports), Message the user text. */
namespace ElroNix.Audio.Windows;

public class AudioCaptureException : Exception
{
    public AudioCaptureException(string code, string message, Exception? inner = null) : base(message, inner) { Code = code; }

    public string Code { get; }

    internal static AudioCaptureException NoOutputDevice() => new("no_output_device", "没有找到可用的播放设备。");
    internal static AudioCaptureException DeviceUnavailable(Exception? inner = null) => new("device_unavailable", "播放设备不可用，请重新选择设备。", inner);
    internal static AudioCaptureException Overrun() => new("capture_overrun", "音频采集积压，部分声音已丢弃。");
}
