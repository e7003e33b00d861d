using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>Joins the chunk texts of one recording into one transcript.</summary>
public static class TranscriptAssembler
{
    /// <summary>
    /// Fast speech runs near four words a second and a word cut at either edge of the overlap is
    /// heard in both chunks, so five words per second of overlap are compared: the 1 s overlap of
    /// a hard split compares at most 5.
    /// </summary>
    private const int OverlapWordsPerSecond = 5;

    /// <summary>
    /// Chunks go in index order, whatever order they finished in. After a hard split the next
    /// chunk starts with the overlap audio again, so the longest run of words that ends the text
    /// so far and starts the next chunk is dropped from the next chunk, compared without case or
    /// punctuation: "we walked to the" then "To the old bridge." gives "we walked to the old
    /// bridge.". Chunks split at a pause (no overlap) are joined as they are.
    /// </summary>
    public static string Assemble(IEnumerable<ChunkTranscript> chunks)
    {
        var words = new List<string>();
        foreach (var chunk in chunks.OrderBy(chunk => chunk.Index))
        {
            var next = Words(chunk.Text);
            var repeated = chunk.OverlapSeconds > 0
                ? RepeatedCount(words, next, (int)Math.Ceiling(chunk.OverlapSeconds * OverlapWordsPerSecond))
                : 0;
            words.AddRange(next.Skip(repeated));
        }

        return string.Join(" ", words);
    }

    private static string[] Words(string? text) =>
        (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static int RepeatedCount(List<string> before, string[] next, int limit)
    {
        for (var count = Math.Min(limit, Math.Min(before.Count, next.Length)); count > 0; count--)
        {
            var start = before.Count - count;
            if (Enumerable.Range(0, count).All(i => Normalize(before[start + i]) == Normalize(next[i])))
            {
                return count;
            }
        }

        return 0;
    }

    private static string Normalize(string word) => Regex.Replace(word, @"[^\p{L}\p{N}']", "").ToLowerInvariant();
}
