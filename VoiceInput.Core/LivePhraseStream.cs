namespace VoiceInput.Core;

/// <summary>
/// Slash-command normalization for Live dictation, which types its text phrase by phrase. A
/// spoken phrase can be split across two segments ("... slash" then "two ..."), so the words at
/// the end of a segment that could still begin a phrase are held back until the next segment or
/// <see cref="Flush"/> decides them. Typed together, the pieces equal
/// <see cref="SlashCommandNormalizer.Normalize"/> of the whole transcript.
/// </summary>
public sealed class LivePhraseStream
{
    private readonly bool _enabled;
    private readonly IReadOnlyList<SlashCommandNormalizer.Phrase> _phrases;
    private readonly List<string> _held = [];
    /// <summary>False until something was typed: only then can the start-of-text rules apply.</summary>
    private bool _started;

    public LivePhraseStream(bool enabled, IReadOnlyList<SlashCommandMapping>? mappings)
    {
        _enabled = enabled;
        _phrases = SlashCommandNormalizer.Phrases(mappings);
    }

    /// <summary>
    /// The text to type now for one final segment; may be empty while words are held. With
    /// "slash" mapped by "slash two": Push("Slash") gives "", Push("two, hi") gives "/2 hi".
    /// </summary>
    public string Push(string segment)
    {
        if (!_enabled)
            return segment;
        _held.AddRange((segment ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var keys = _held.Select(SlashCommandNormalizer.Key).ToList();
        var keep = HeldTail(keys);
        return Emit(_held.Count - keep);
    }

    /// <summary>Whatever is still held, normalized as the end of the text.</summary>
    public string Flush() => _enabled ? Emit(_held.Count) : "";

    private string Emit(int count)
    {
        if (count == 0)
            return "";
        var text = string.Join(" ", _held.Take(count));
        _held.RemoveRange(0, count);
        var atStart = !_started;
        _started = true;
        return SlashCommandNormalizer.NormalizeCore(text, _phrases, atStart);
    }

    /// <summary>
    /// How many trailing words to hold: the longest tail that a longer phrase starts with. At the
    /// start of the text all words are held while they may still become "slash word", "forward
    /// slash word" or a /command phrase.
    /// </summary>
    private int HeldTail(List<string> keys)
    {
        for (var from = 0; from < keys.Count; from++)
        {
            var tail = keys.Skip(from).ToArray();
            var atTextStart = !_started && from == 0;
            if (atTextStart && SlashCommandNormalizer.SlashRuleLength(keys) == 0 && IsSlashRulePrefix(tail))
                return tail.Length;
            if (_phrases.Any(p => (!p.StartOnly || atTextStart) && p.Words.Length > tail.Length
                                  && p.Words.Take(tail.Length).SequenceEqual(tail)))
                return tail.Length;
        }

        return 0;
    }

    private static bool IsSlashRulePrefix(string[] keys) => keys switch
    {
        ["slash"] or ["forward"] or ["forward", "slash"] => true,
        _ => false,
    };
}
