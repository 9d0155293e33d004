namespace ElroNix.Core.Translation;

/// <summary>
/// The overlay's captions: the session rules of <see cref="SubtitleTimeline"/>, plus expiry.
/// Once no shown caption has changed for 5 s, the shown captions leave
/// together; an expired sentence comes back only with a new revision.
/// </summary>
public sealed class CaptionDisplayTimeline(TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);
    private readonly SubtitleTimeline _timeline = new();
    private readonly HashSet<(string SessionId, string SentenceId)> _shown = [];
    private long _changed;

    public IReadOnlyList<CaptionEvent> Captions => _timeline.Captions.Where(c => _shown.Contains((c.SessionId, c.SentenceId))).ToArray();

    public void BeginSession(string session, bool preserveFinals = false)
    {
        _timeline.BeginSession(session, preserveFinals);
        _shown.IntersectWith(_timeline.Captions.Select(c => (c.SessionId, c.SentenceId)));
    }

    public bool Accept(CaptionEvent caption)
    {
        if (!_timeline.Accept(caption)) return false;
        _shown.Add((caption.SessionId, caption.SentenceId));
        _changed = _time.GetTimestamp();
        return true;
    }

    /// <summary>Hides the shown captions once the newest change is older than the lifetime; true when it did.</summary>
    public bool Expire()
    {
        if (_shown.Count == 0 || _time.GetElapsedTime(_changed) < Lifetime) return false;
        _shown.Clear();
        return true;
    }

    public void Clear()
    {
        _timeline.Clear();
        _shown.Clear();
    }
}
