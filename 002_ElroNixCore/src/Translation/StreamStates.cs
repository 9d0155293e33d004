namespace ElroNix.Core.Translation;

/// <summary>
/// State of one <see cref="TranslationSession"/>: Paused is the end after a confirmed stop (audio settled; a resume
/// opens a new session), Error any other end.
/// </summary>
public enum SessionState { Created, Connecting, Streaming, Stopping, Paused, Error }

/// <summary>
/// State of the live controller; Listening is a run that has opened no connection yet (waiting for sound),
/// Paused the silence pause (connection closed, still listening).
/// </summary>
public enum LiveStreamState { Stopped, Listening, Connecting, Streaming, Paused, Recovering, Failed }

/// <summary>What the health panel shows for a live stream.</summary>
public enum StreamHealth
{
    Stopped, Failed, Recovering, Connecting, WaitingSound, RelayDelayed, CaptionDelayed, WaitingCaption, Receiving
}
