namespace ElroNix.Core.Presentation;

public sealed record SavedSubtitleEntry(
    string Id,
    string Text,
    string SourceText,
    DateTimeOffset ReceivedAt,
    bool IsFinal);

/// <summary>
/// A user-owned transcript of what was shown on the bottom strip, with a
/// versioned schema.
/// </summary>
public sealed record SavedSubtitleSession(
    Guid Id,
    string Title,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? EndedAt,
    string SourceLanguage,
    string TargetLanguage,
    string Outcome,
    IReadOnlyList<SavedSubtitleEntry> Entries)
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Plain text preserving the strip contents; timestamps are optional.</summary>
    public string Export(bool timestamps = true)
        => string.Join("\n\n", Entries.Select(entry =>
        {
            var offset = Math.Max(0, (int)(entry.ReceivedAt - StartedAt).TotalSeconds);
            var stamp = offset >= 3600 ? $"[{offset / 3600:00}:{offset / 60 % 60:00}:{offset % 60:00}] " : $"[{offset / 60:00}:{offset % 60:00}] ";
            return (timestamps ? stamp : "") + (entry.IsFinal ? "" : "【未完成】") + entry.Text;
        })) + (Entries.Count == 0 ? "" : "\n");
}
