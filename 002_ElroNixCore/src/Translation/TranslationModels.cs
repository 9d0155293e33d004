/*
 * Keeps a bounded, ordered caption list for the current session and checks the listening options
 * chosen at start. BeginSession must run before Accept takes anything. Captions are keyed by
 * session and sentence ID: a known key is updated in place, and a new one is appended, evicting
 * the oldest once the limit is passed.
 */
namespace ElroNix.Core.Translation;

/// <summary>
/// Retains the newest captions for one active session.
/// </summary>
public sealed class SubtitleTimeline
{
    private readonly int _retained, _maximumIds;
    private readonly LinkedList<CaptionEvent> _captions = new();
    private readonly Dictionary<(string SessionId, string SentenceId), LinkedListNode<CaptionEvent>> _nodes = new();
    /// <summary>
    /// Holds every sentence ID added this session, including evicted ones, so an evicted ID cannot
    /// come back.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private string? _session;

    public SubtitleTimeline(int retainedCaptions = 256, int maximumSentenceIds = 8192)
    {
        if (retainedCaptions <= 0) throw new ArgumentOutOfRangeException(nameof(retainedCaptions));
        _retained = retainedCaptions;
        if (maximumSentenceIds < retainedCaptions) throw new ArgumentOutOfRangeException(nameof(maximumSentenceIds));
        _maximumIds = maximumSentenceIds;
    }

    /// <summary>
    /// Returns a snapshot array, so later changes do not show through it.
    /// </summary>
    public IReadOnlyList<CaptionEvent> Captions => _captions.ToArray();

    public void BeginSession(string session, bool preserveFinals = false)
    {
        if (string.IsNullOrWhiteSpace(session)) throw new ArgumentException("A session ID is required.");
        // Carried-over finals keep their old session ID, so captions from the new session never
        // match their keys.
        var preserved = preserveFinals ? _captions.Where(c => c.IsFinal).TakeLast(_retained).ToArray() : [];
        _session = session;
        _captions.Clear(); _nodes.Clear(); _seen.Clear();
        foreach (var caption in preserved)
            _nodes[(caption.SessionId, caption.SentenceId)] = _captions.AddLast(caption);
    }

    public bool Accept(CaptionEvent caption)
    {
        if (_session is null || caption.SessionId != _session || string.IsNullOrWhiteSpace(caption.SentenceId) ||
            string.IsNullOrWhiteSpace(caption.Text)) return false;
        var key = (caption.SessionId, caption.SentenceId);
        if (_nodes.TryGetValue(key, out var node))
        {
            // A repeat of the same caption, or a non-final replacing a final, is refused; an
            // accepted update keeps its place in the order.
            if (node.Value == caption || (node.Value.IsFinal && !caption.IsFinal)) return false;
            node.Value = caption;
            return true;
        }
        if (_seen.Contains(caption.SentenceId)) return false;
        // With the default cap of 8192, the 8193rd distinct ID in one session throws instead of
        // being added.
        if (_seen.Count == _maximumIds) throw new SubtitleCapacityException();
        _seen.Add(caption.SentenceId);
        _nodes.Add(key, _captions.AddLast(caption));
        // With a limit of 2, a third new caption drops the first one, but its ID stays in _seen.
        if (_captions.Count > _retained)
        {
            var oldest = _captions.First!.Value;
            _nodes.Remove((oldest.SessionId, oldest.SentenceId));
            _captions.RemoveFirst();
        }
        return true;
    }

    public void Clear()
    {
        _session = null;
        _captions.Clear(); _nodes.Clear(); _seen.Clear();
    }
}

/// <summary>User-selected listening options.</summary>
public sealed record StartConfiguration(string SourceLanguage = "auto", string TargetLanguage = "zh", string Model = "standard")
{
    private static readonly HashSet<string> Languages = [
        "zh", "en", "ja", "ko", "ru", "fr", "de", "pt", "es", "it",
        "id", "vi", "th", "ar", "yue", "hi", "el", "tr"];

    public void Validate()
    {
        // The advanced model is only valid with automatic source detection.
        if (!Languages.Contains(TargetLanguage) ||
            (SourceLanguage != "auto" && !Languages.Contains(SourceLanguage)) ||
            Model is not ("standard" or "advanced") ||
            (Model == "advanced" && SourceLanguage != "auto"))
            throw new Protocol.BackendException("invalid_start");
    }
}
