/* A playback device whose sound can be captured; the device list shows its name. */
using NAudio.CoreAudioApi;

namespace ElroNix.Audio.Windows;

public sealed class OutputDevice
{
    internal OutputDevice(MMDevice endpoint)
    {
        Endpoint = endpoint; Id = endpoint.ID; Name = endpoint.FriendlyName;
    }

    public MMDevice Endpoint { get; }
    public string Id { get; }
    public string Name { get; }
    public override string ToString() => Name;
}

/// <summary>The capture's input format as the device delivers it.</summary>
public sealed record CaptureStatistics(int InputSampleRate, int InputChannels, int InputBits);
