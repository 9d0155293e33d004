using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElroNix.Core.Translation;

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

/// <summary>
/// The local caption history: one JSON file per session under
/// <c>&lt;directory&gt;/&lt;owner partition&gt;/&lt;id&gt;.json</c>, written atomically on flush. Only the
/// signed-in owner's partition is loaded; without an owner nothing is recorded. A run keeps one
/// active session from Begin to Finish, and captions of the same sentence replace each other.
/// </summary>
public sealed class SubtitleSessionLibrary(string directory)
{
    private const string Recording = "active";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _root = Path.GetFullPath(directory);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<SavedSubtitleSession> _sessions = [];
    private readonly HashSet<Guid> _dirty = [];
    private readonly List<SavedSubtitleEntry> _entries = [];
    private readonly Dictionary<string, int> _entryIndex = [];
    private SavedSubtitleSession? _active;
    private bool _activeChanged;
    private string? _owner, _readMessage, _writeMessage;

    public Guid? ActiveId => _active?.Id;
    public string? Message => _writeMessage ?? _readMessage;

    /// <summary>The owner's sessions, newest first, the active one included.</summary>
    public IReadOnlyList<SavedSubtitleSession> Sessions { get { Materialize(); return _sessions; } }

    public static string OwnerPartition(string owner) =>
        "owner-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(owner)))[..32];

    /// <summary>Closes an active session of the previous owner, saves it and loads the new owner's sessions.</summary>
    public async Task SwitchOwnerAsync(string? owner)
    {
        if (owner == _owner) return;
        Finish("interrupted");
        await FlushAsync();
        await _gate.WaitAsync();
        try
        {
            _owner = owner; _sessions.Clear(); _dirty.Clear(); _readMessage = _writeMessage = null;
            if (owner is null || !Directory.Exists(Path.Combine(_root, owner))) return;
            foreach (var file in Directory.EnumerateFiles(Path.Combine(_root, owner), "*.json"))
            {
                try
                {
                    var session = JsonSerializer.Deserialize<SavedSubtitleSession>(await File.ReadAllTextAsync(file), Json);
                    if (session is not { SchemaVersion: 1, Title: not null, Entries: not null }) throw new JsonException();
                    // A session still marked active was cut off by an earlier exit.
                    _sessions.Add(session.Outcome == Recording ? session with { Outcome = "interrupted" } : session);
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                { _readMessage = "部分字幕记录无法读取，原文件已保留。"; }
            }
            _sessions.Sort((a, b) => b.StartedAt.CompareTo(a.StartedAt));
        }
        finally { _gate.Release(); }
    }

    public void Begin(StartConfiguration configuration)
    {
        if (_owner is null) return;
        Finish("interrupted");
        var now = DateTimeOffset.Now;
        _active = new(Guid.NewGuid(), $"字幕 {now:yyyy-MM-dd HH:mm}", now, now, null,
            configuration.SourceLanguage, configuration.TargetLanguage, Recording, []);
        _entries.Clear(); _entryIndex.Clear();
        _sessions.Insert(0, _active); _dirty.Add(_active.Id);
    }

    /// <summary>Records a caption in the active session; a non-final caption never replaces a final one.</summary>
    public void Accept(CaptionEvent caption)
    {
        if (_active is null) return;
        var id = caption.SessionId + "/" + caption.SentenceId;
        var entry = new SavedSubtitleEntry(id, caption.Text, caption.SourceText ?? "", DateTimeOffset.Now, caption.IsFinal);
        if (_entryIndex.TryGetValue(id, out var index))
        {
            if (_entries[index].IsFinal && !caption.IsFinal) return;
            _entries[index] = entry with { ReceivedAt = _entries[index].ReceivedAt };
        }
        else { _entryIndex[id] = _entries.Count; _entries.Add(entry); }
        _active = _active with { UpdatedAt = entry.ReceivedAt };
        _activeChanged = true; _dirty.Add(_active.Id);
    }

    /// <summary>Ends the active session with "finished", "failed" or "interrupted"; no-op without one.</summary>
    public void Finish(string outcome)
    {
        if (_active is null) return;
        var now = DateTimeOffset.Now;
        _active = _active with { Outcome = outcome, EndedAt = now, UpdatedAt = now };
        _activeChanged = true; Materialize();
        _dirty.Add(_active.Id); _active = null;
    }

    public void Rename(Guid id, string title)
    {
        title = title.Trim();
        if (title.Length is < 1 or > 120) throw new ArgumentException("标题需要 1–120 个字符。", nameof(title));
        var index = _sessions.FindIndex(s => s.Id == id);
        if (index < 0) throw new ArgumentException("字幕记录不存在。", nameof(id));
        if (_active?.Id == id) { _active = _active with { Title = title }; _activeChanged = true; }
        else _sessions[index] = _sessions[index] with { Title = title };
        _dirty.Add(id);
    }

    public async Task DeleteAsync(Guid id)
    {
        if (_active?.Id == id) throw new InvalidOperationException("正在记录的字幕不能删除。");
        await _gate.WaitAsync();
        try
        {
            if (_owner is null) return;
            File.Delete(Path.Combine(_root, _owner, id.ToString("N") + ".json"));
            _sessions.RemoveAll(s => s.Id == id); _dirty.Remove(id);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Writes every changed session; a failed write keeps it pending and sets Message.</summary>
    public async Task FlushAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_owner is null || _dirty.Count == 0) return;
            Materialize();
            var folder = Path.Combine(_root, _owner);
            foreach (var session in _sessions.Where(s => _dirty.Contains(s.Id)).ToArray())
            {
                var path = Path.Combine(folder, session.Id.ToString("N") + ".json");
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    Directory.CreateDirectory(folder);
                    await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(session, Json));
                    File.Move(temporary, path, true);
                    _dirty.Remove(session.Id); _writeMessage = null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { _writeMessage = "字幕记录暂时无法保存，将在下次保存时重试。"; }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        finally { _gate.Release(); }
    }

    private void Materialize()
    {
        if (!_activeChanged || _active is null) return;
        _activeChanged = false;
        var index = _sessions.FindIndex(s => s.Id == _active.Id);
        if (index >= 0) _sessions[index] = _active with { Entries = _entries.ToArray() };
    }
}
