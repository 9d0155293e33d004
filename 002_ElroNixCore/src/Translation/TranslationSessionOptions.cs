/*
 * Holds init-only session limits, each keeping its default unless set in an object initializer.
 */
namespace ElroNix.Core.Translation;

public sealed record TranslationSessionOptions
{
    public TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(12);

    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(8);

    public TimeSpan WriteTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The default is 65,536 bytes.
    /// </summary>
    public int MaximumMessageBytes { get; init; } = 64 * 1024;
}
