namespace VoiceInput.Core;

/// <summary>
/// The user's spelling prompt: names and terms they want spelled their way. Cloud dictation sends
/// the text as the prompt; Live transcription takes it as a list of vocabulary terms.
/// </summary>
public static class SpellingPrompt
{
    /// <summary>Live transcription keeps at most this many terms.</summary>
    public const int MaxVocabularyTerms = 100;

    private static readonly char[] TermSeparators = [',', ';', '\n', '\r'];

    /// <summary>The prompt as saved: trimmed, with Windows line breaks folded to "\n".</summary>
    public static string UserText(string? prompt) =>
        (prompt ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// <summary>
    /// Splits the prompt on commas, semicolons and line breaks, dropping blanks and repeats, e.g.
    /// "Peltevel, OpenCode;\nopencode" gives ["Peltevel", "OpenCode"].
    /// </summary>
    public static IReadOnlyList<string> VocabularyTerms(string? prompt) =>
        UserText(prompt)
            .Split(TermSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxVocabularyTerms)
            .ToArray();
}
