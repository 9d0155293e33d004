/*
 * Sealed, immutable records derived from TranslationEvent; record equality compares them by their
 * field values.
 */
namespace ElroNix.Core.Translation;

public sealed record ReadyEvent(string SessionId, long RemainingMs) : TranslationEvent;

/// <summary>
/// SourceText and SpeakerId default to null when a caller leaves them out.
/// </summary>
public sealed record CaptionEvent(
    string SessionId,
    string SentenceId,
    string Text,
    bool IsFinal,
    string? SourceText = null,
    int? SpeakerId = null) : TranslationEvent;

public sealed record RelayProgressEvent(long ForwardedAudioMs) : TranslationEvent;

public sealed record StoppedEvent(long UsedMs, long RemainingMs) : TranslationEvent;

public sealed record ErrorEvent(string Code) : TranslationEvent;
