namespace ElroNix.Core.Translation;

// Per-sentence upsert: later revisions replace the displayed text in place,
// and a final caption is never replaced by a non-final one.
public sealed class CaptionStore
{
    private readonly List<CaptionEvent> _entries = [];
    private readonly Dictionary<(string SessionId, string SentenceId), int> _indices = [];

    public IReadOnlyList<CaptionEvent> Entries => _entries;

    public bool Accept(CaptionEvent caption)
    {
        if (string.IsNullOrWhiteSpace(caption.Text))
            return false;
        var key = (caption.SessionId, caption.SentenceId);
        if (_indices.TryGetValue(key, out var index))
        {
            var existing = _entries[index];
            if (existing.IsFinal && !caption.IsFinal || existing == caption)
                return false;
            _entries[index] = caption;
            return true;
        }
        _indices[key] = _entries.Count;
        _entries.Add(caption);
        return true;
    }

    public void Clear()
    {
        _entries.Clear();
        _indices.Clear();
    }
}
