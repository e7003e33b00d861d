using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>
/// Turns the release notes that the update feed carries as markdown into plain text for a Windows
/// Forms text box: headings lose their #, list items become bullets, emphasis and code marks go,
/// links keep their text, and lines end in "\r\n" as the text box needs.
/// </summary>
public static class ReleaseNotesFormatter
{
    private static readonly Regex Link = new(@"\[([^\]]*)\]\([^)]*\)", RegexOptions.CultureInvariant);
    private static readonly Regex Emphasis = new(@"(\*\*|__|\*|`)", RegexOptions.CultureInvariant);
    private static readonly Regex Heading = new(@"^#{1,6}\s*", RegexOptions.CultureInvariant);
    private static readonly Regex ListItem = new(@"^\s*[-*+]\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// E.g. "## Fixes\n- **Faster** start, see [notes](https://x)" gives
    /// "Fixes\r\n• Faster start, see notes". No notes give a line naming the version.
    /// </summary>
    public static string ForDisplay(string? markdown, string version)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return $"Version {version} is ready to install.";
        }

        var lines = markdown.Replace("\r\n", "\n").Split('\n').Select(line =>
        {
            var text = ListItem.IsMatch(line) ? "• " + ListItem.Replace(line, "") : Heading.Replace(line, "");
            return Emphasis.Replace(Link.Replace(text, "$1"), "").TrimEnd();
        });
        return string.Join("\r\n", lines).Trim();
    }
}
