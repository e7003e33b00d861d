using System.Text;
using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>
/// Turns spoken commands into typed ones. Speech recognition writes "Slash dance." where a chat
/// box or a command line wants "/dance", so: a text that starts with "slash" or "forward slash"
/// and a word becomes "/" plus that word in lower case, and each mapping replaces its spoken
/// phrase with its text. Phrases match whole words, ignoring case and punctuation; a mapping that
/// types a /command matches only at the start of the text, others anywhere, longest first.
/// </summary>
public static partial class SlashCommandNormalizer
{
    /// <summary>
    /// The numbered chat channels (World of Warcraft's /1 general, /2 trade, ...), which the
    /// "slash" rule alone would type as "/one".
    /// </summary>
    public static IReadOnlyList<SlashCommandMapping> Defaults { get; } =
    [
        new("slash one", "/1"),
        new("slash two", "/2"),
        new("slash three", "/3"),
        new("slash four", "/4"),
        new("slash five", "/5"),
    ];

    /// <summary>
    /// Null or empty means the defaults. Example with the defaults: "Slash two, selling ore." gives
    /// "/2 selling ore."; "Slash Dance." gives "/dance"; "use and slash or" is left alone.
    /// </summary>
    public static string Normalize(string text, IReadOnlyList<SlashCommandMapping>? mappings)
        => NormalizeCore(text ?? "", Phrases(mappings), atStart: true);

    /// <summary>The word "slash" and every spoken phrase, so the recognizer expects them.</summary>
    public static IReadOnlyList<string> VocabularyFor(IReadOnlyList<SlashCommandMapping>? mappings)
    {
        var terms = new List<string> { "slash" };
        foreach (var mapping in Effective(mappings))
        {
            var spoken = mapping.Spoken.Trim();
            if (!terms.Contains(spoken, StringComparer.OrdinalIgnoreCase))
                terms.Add(spoken);
        }

        return terms;
    }

    /// <summary>A mapping needs a spoken word (not only punctuation) and something to type.</summary>
    public static bool IsValidMapping(SlashCommandMapping mapping)
        => Words(mapping.Spoken ?? "").Count > 0 && !string.IsNullOrWhiteSpace(mapping.Command);

    /// <summary>
    /// Version 2 stores no list for "the defaults" (an empty one), so an older file's copy of
    /// the defaults follows later changes to them; unusable rows are dropped. True when it changed
    /// the settings.
    /// </summary>
    public static bool MigrateSettings(AppSettings settings)
    {
        if (settings.PhraseMappingsVersion >= 2)
            return false;
        var kept = (settings.SlashCommandMappings ?? [])
            .Select(m => new SlashCommandMapping((m.Spoken ?? "").Trim(), (m.Command ?? "").Trim()))
            .Where(IsValidMapping)
            .ToArray();
        settings.SlashCommandMappings = kept.SequenceEqual(Defaults) ? [] : kept;
        settings.PhraseMappingsVersion = 2;
        return true;
    }

    internal sealed record Phrase(string[] Words, string Command)
    {
        public bool StartOnly => Command.StartsWith('/');
    }

    /// <summary>The usable mappings as word lists, longest first.</summary>
    internal static IReadOnlyList<Phrase> Phrases(IReadOnlyList<SlashCommandMapping>? mappings)
        => Effective(mappings)
            .Select(m => new Phrase(Words(m.Spoken).ToArray(), m.Command.Trim()))
            .OrderByDescending(p => p.Words.Length)
            .ToArray();

    /// <summary>
    /// <paramref name="atStart"/> is false for a later piece of a longer text (Live), where
    /// /command mappings and the "slash" rule cannot apply.
    /// </summary>
    internal static string NormalizeCore(string text, IReadOnlyList<Phrase> phrases, bool atStart)
    {
        var tokens = TokenPattern().Matches(text);
        var keys = tokens.Select(t => Key(t.Value)).ToArray();
        var result = new StringBuilder();
        var copied = 0;
        for (var i = 0; i < tokens.Count;)
        {
            var first = tokens[i];
            string replacement;
            int count;
            var phrase = phrases.FirstOrDefault(
                p => (!p.StartOnly || (atStart && i == 0)) && MatchesAt(keys, i, p.Words));
            if (phrase is not null)
            {
                count = phrase.Words.Length;
                var last = tokens[i + count - 1].Value;
                // A command ends the phrase bare; ordinary text keeps the punctuation around it.
                replacement = LeadingPunctuation(first.Value) + phrase.Command
                    + (phrase.StartOnly ? "" : last[(last.TrimEnd(PunctuationChars(last)).Length)..]);
            }
            else if (atStart && i == 0 && SlashRuleLength(keys) is var n and > 0)
            {
                count = n;
                replacement = "/" + keys[n - 1].ToLowerInvariant();
            }
            else
            {
                i++;
                continue;
            }

            result.Append(text, copied, first.Index - copied).Append(replacement);
            var end = tokens[i + count - 1];
            copied = end.Index + end.Length;
            i += count;
        }

        return copied == 0 ? text : result.Append(text, copied, text.Length - copied).ToString();
    }

    /// <summary>
    /// How many words the "slash" rule takes at the start: 2 for "slash clear", 3 for "forward
    /// slash clear", 0 when it does not apply.
    /// </summary>
    internal static int SlashRuleLength(IReadOnlyList<string> keys)
    {
        var at = keys.Count > 0 && keys[0] == "slash" ? 1
            : keys.Count > 1 && keys[0] == "forward" && keys[1] == "slash" ? 2
            : 0;
        return at > 0 && keys.Count > at && keys[at].Length > 0 ? at + 1 : 0;
    }

    /// <summary>A word as matched: punctuation stripped from both ends, lower case.</summary>
    internal static string Key(string token)
    {
        var start = 0;
        var end = token.Length;
        while (start < end && IsPunctuation(token[start]))
            start++;
        while (end > start && IsPunctuation(token[end - 1]))
            end--;
        return token[start..end].ToLowerInvariant();
    }

    internal static List<string> Words(string text)
        => TokenPattern().Matches(text).Select(t => Key(t.Value)).Where(k => k.Length > 0).ToList();

    private static IEnumerable<SlashCommandMapping> Effective(IReadOnlyList<SlashCommandMapping>? mappings)
        => (mappings is { Count: > 0 } ? mappings : Defaults).Where(IsValidMapping);

    private static bool MatchesAt(string[] keys, int index, string[] words)
    {
        if (words.Length == 0 || index + words.Length > keys.Length)
            return false;
        for (var w = 0; w < words.Length; w++)
        {
            if (keys[index + w] != words[w])
                return false;
        }

        return true;
    }

    private static string LeadingPunctuation(string token)
        => token[..(token.Length - token.TrimStart(PunctuationChars(token)).Length)];

    private static char[] PunctuationChars(string token) => token.Where(IsPunctuation).Distinct().ToArray();

    private static bool IsPunctuation(char c) => char.IsPunctuation(c) || char.IsSymbol(c);

    [GeneratedRegex(@"\S+")]
    private static partial Regex TokenPattern();
}
