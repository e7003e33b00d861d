namespace VoiceInput.Core;

/// <summary>
/// One spoken phrase and the slash command typed in its place, e.g. "slash clear" -> "/clear".
/// </summary>
public sealed record SlashCommandMapping(string Spoken, string Command);
