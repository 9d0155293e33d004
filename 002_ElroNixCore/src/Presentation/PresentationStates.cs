namespace ElroNix.Core.Presentation;

/// <summary>Animation mode of the status light.</summary>
public enum FutureLightMode
{
    Off, Idle, Logo, Connecting, Waiting, Listening, Mute, Paused, Recovering, Warning, Stalled, Error
}

/// <summary>Activity shown by the subtitle ring.</summary>
public enum SubtitleActivityState { Idle, Connecting, Waiting, Receiving, Stalled, Paused, Restricted, Failed }
