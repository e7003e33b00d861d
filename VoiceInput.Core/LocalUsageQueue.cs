using System.Text.Json;

namespace VoiceInput.Core;

/// <summary>One Local dictation waiting to be reported; the id lets the service count it once.</summary>
public sealed record LocalUsageEvent(string ClientEventId, double Seconds, int Words, DateTimeOffset RecordedAt);

/// <summary>
/// Local dictations not yet reported to the service, kept in usage-queue.json under the directory
/// given, so usage recorded offline is still sent after a restart. A synced event leaves the file.
/// A file that cannot be read or written costs only the reporting, never the dictation: the queue
/// then lives in memory.
/// </summary>
public sealed class LocalUsageQueue
{
    private readonly object _sync = new();
    private readonly string _path;
    private readonly List<LocalUsageEvent> _pending;

    public LocalUsageQueue(string directory)
    {
        _path = Path.Combine(directory, "usage-queue.json");
        try
        {
            _pending = File.Exists(_path)
                ? JsonSerializer.Deserialize<List<LocalUsageEvent>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch
        {
            _pending = [];
        }
    }

    public void Enqueue(double seconds, int words, DateTimeOffset recordedAt)
    {
        lock (_sync)
        {
            _pending.Add(new LocalUsageEvent(Guid.NewGuid().ToString("N"), seconds, words, recordedAt));
            Save();
        }
    }

    /// <summary>A copy, oldest first, so the caller may sync while new events arrive.</summary>
    public IReadOnlyList<LocalUsageEvent> GetPending()
    {
        lock (_sync)
        {
            return _pending.ToList();
        }
    }

    public void MarkSynced(string clientEventId)
    {
        lock (_sync)
        {
            if (_pending.RemoveAll(usage => usage.ClientEventId == clientEventId) > 0)
            {
                Save();
            }
        }
    }

    /// <summary>Written to a temporary file and moved over, so a crash never leaves half a file.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_pending));
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        catch
        {
        }
    }
}
