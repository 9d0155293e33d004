/*
 * Declares what a live translation stream exposes: a snapshot of its state, health, counters and
 * ages, a translation event tagged with a generation number, and tunable options whose defaults
 * pass their own Validate check.
 */
using System.Net.WebSockets;

namespace ElroNix.Core.Translation;

public sealed record LiveStreamSnapshot(
    LiveStreamState State,
    StreamHealth Health,
    int Generation,
    int Connections,
    int Recoveries,
    long SentMs,
    long ForwardedMs,
    long DroppedMs,
    long ConfirmedUsedMs,
    int CaptionEvents,
    double Rms,
    double? CaptureAgeSeconds,
    double? RelayAgeSeconds,
    double? CaptionAgeSeconds);

public sealed record LiveStreamEvent(int Generation, TranslationEvent Event);

public sealed record LiveStreamOptions
{
    public bool PauseOnSilence { get; init; } = true;
    public StartConfiguration Configuration { get; init; } = new("auto", "zh", "standard");
    public TimeSpan SilenceAfter { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromMilliseconds(100);
    public TimeSpan MaximumFrameAge { get; init; } = TimeSpan.FromMilliseconds(400);
    public TimeSpan RelayWarningAfter { get; init; } = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Validate requires this to be strictly longer than RelayWarningAfter, and the defaults of 6
    /// and 12 seconds satisfy that.
    /// </summary>
    public TimeSpan RelayFailureAfter { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan CaptionWarningAfter { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Validate accepts zero here, unlike the other timings, which must be positive.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan RecoveryWindow { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Validate rejects anything outside 0 to 3, so the default is already the upper bound.
    /// </summary>
    public int MaximumRecoveries { get; init; } = 3;

    public TranslationSessionOptions Session { get; init; } = new();

    internal void Validate()
    {
        Configuration.Validate();
        // Any single bad value fails the whole set with one generic message that does not name the
        // offending field.
        if (SilenceAfter <= TimeSpan.Zero || TickInterval <= TimeSpan.Zero ||
            MaximumFrameAge <= TimeSpan.Zero || RelayWarningAfter <= TimeSpan.Zero ||
            RelayFailureAfter <= RelayWarningAfter || CaptionWarningAfter <= TimeSpan.Zero ||
            RetryDelay < TimeSpan.Zero || RecoveryWindow <= TimeSpan.Zero ||
            MaximumRecoveries is < 0 or > 3)
            throw new ArgumentException("Invalid live stream options.");
    }
}
