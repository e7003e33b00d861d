using System.Text.Json;

namespace VoiceInput.Core;

/// <summary>One finished dictation: Source is "live", "local" or "cloud".</summary>
public sealed record UsageHistoryEntry(string Source, double Seconds, int Words, DateTimeOffset RecordedAt);

/// <summary>
/// Every finished dictation on this PC, one JSON line each in usage-history.jsonl under the
/// directory given: appending a line never rewrites the file. It is what the weekly stats fall
/// back on when the service cannot be reached. Like the usage queue it never fails a dictation.
/// </summary>
public sealed class UsageHistoryStore
{
    private readonly object _sync = new();
    private readonly string _path;

    public UsageHistoryStore(string directory)
    {
        _path = Path.Combine(directory, "usage-history.jsonl");
    }

    public void Record(string source, double seconds, int words, DateTimeOffset recordedAt)
    {
        var line = JsonSerializer.Serialize(new UsageHistoryEntry(source, seconds, words, recordedAt));
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    /// <summary>The entries recorded at or after start; a damaged line is skipped.</summary>
    public IReadOnlyList<UsageHistoryEntry> Since(DateTimeOffset start)
    {
        var entries = new List<UsageHistoryEntry>();
        lock (_sync)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return entries;
                }

                foreach (var line in File.ReadLines(_path))
                {
                    try
                    {
                        if (JsonSerializer.Deserialize<UsageHistoryEntry>(line) is { } entry && entry.RecordedAt >= start)
                        {
                            entries.Add(entry);
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        return entries;
    }
}
