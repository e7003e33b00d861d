using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>
/// The language codes Live transcription listens for. They are BCP-47 tags such as "en" or "pt-BR";
/// anything else is dropped so the service never refuses the session setup over a typo.
/// </summary>
public static class GeminiLanguages
{
    private static readonly Regex CodePattern = new("^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Trims, drops malformed codes and repeats, and writes the region in upper case, e.g.
    /// [" en ", "pt-br", "EN", "??"] gives ["en", "pt-BR"]. None left means the service detects it.
    /// </summary>
    public static string[] Normalize(IEnumerable<string>? codes) =>
        (codes ?? [])
            .Select(code => (code ?? "").Trim())
            .Where(code => CodePattern.IsMatch(code))
            .Select(code =>
            {
                var parts = code.Split('-');
                return string.Join('-', parts.Select((part, i) => i == 0 ? part.ToLowerInvariant() : part.Length == 2 ? part.ToUpperInvariant() : part));
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Settings from before Live languages carry only Language (the codes read back null): a user
    /// who chose one language for dictation gets it for Live too. Saved codes are normalized, and
    /// a saved empty list stays empty, so Live keeps detecting the language.
    /// </summary>
    public static void Migrate(AppSettings settings)
    {
        settings.GeminiLanguageCodes = Normalize(settings.GeminiLanguageCodes ?? [settings.Language]);
    }
}
