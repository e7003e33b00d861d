using System.Text.Json;

namespace VoiceInput.Core;

/// <summary>
/// What the Settings window decides, kept apart from the window so a test reaches it: the window
/// edits <see cref="Settings"/>, a copy of the live settings, so Cancel leaves the live ones as they
/// were. Save hands back that copy; Apply commits a further copy, so edits made after an Apply never
/// reach what was committed.
/// </summary>
public sealed class SettingsDraft
{
    private readonly bool _agentAvailable;

    /// <param name="agentAvailable">
    /// Whether the agent exists this run; only then does its shortcut take keys from the others.
    /// </param>
    public SettingsDraft(AppSettings live, bool agentAvailable)
    {
        Settings = Copy(live);
        _agentAvailable = agentAvailable;
    }

    /// <summary>The copy the window's controls write into.</summary>
    public AppSettings Settings { get; }

    /// <summary>Save: the edited copy, for the caller to commit as the new live settings.</summary>
    public AppSettings Save() => Settings;

    /// <summary>
    /// Apply without closing: commits a snapshot of the copy through <paramref name="commit"/> and
    /// returns whether it took.
    /// </summary>
    public bool Apply(Func<AppSettings, bool> commit) => commit(Copy(Settings));

    /// <summary>
    /// A deep copy through the same JSON the settings file uses. The plain AccessToken and
    /// LocalLicense are left out of that JSON, so they are carried over by hand; without them a
    /// Save would sign the user out.
    /// </summary>
    public static AppSettings Copy(AppSettings settings)
    {
        var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(settings))!;
        copy.AccessToken = settings.AccessToken;
        copy.LocalLicense = settings.LocalLicense;
        // The deserialized dictionary compares keys by case; the settings' own one ignores case.
        if (copy.AgentBackendOptions is not null)
        {
            copy.AgentBackendOptions = new(copy.AgentBackendOptions, StringComparer.OrdinalIgnoreCase);
        }

        return copy;
    }

    /// <summary>
    /// The shortcut each slot has now, resolved the way the tray registers them: an empty list
    /// means the default, game chat has none, the agent's exists only when the agent does. Null
    /// means no shortcut.
    /// </summary>
    public HotkeyBinding? Shortcut(ShortcutSlot slot)
    {
        var (dictate, translate) = HotkeyBinding.ResolvePair(
            Settings.HotkeyKeys,
            Settings.HotkeyId,
            Settings.TranslateHotkeyKeys);
        return slot switch
        {
            ShortcutSlot.Dictate => dictate,
            ShortcutSlot.Translate => translate,
            ShortcutSlot.GameChat => HotkeyBinding.ResolveGameChat(Settings.GameChatHotkeyKeys, dictate, translate),
            _ => _agentAvailable ? HotkeyBinding.FromKeys(Settings.AgentHotkeyKeys) ?? HotkeyBinding.DefaultAgent : null,
        };
    }

    /// <summary>
    /// Whether <paramref name="keys"/> may become the shortcut of <paramref name="slot"/>: usable
    /// on their own, and not what another slot has now, so one key press never starts two things.
    /// For example Alt + Win for dictate is refused while translate keeps its default Alt + Win.
    /// </summary>
    public HotkeyValidation CheckShortcut(ShortcutSlot slot, IEnumerable<int> keys)
    {
        var others = Enum.GetValues<ShortcutSlot>()
            .Where(other => other != slot)
            .Select(other => (Name(other), Shortcut(other)));
        return HotkeyValidation.Check(keys, others);
    }

    /// <summary>Stores the keys in the copy when <see cref="CheckShortcut"/> lets them through.</summary>
    public HotkeyValidation SetShortcut(ShortcutSlot slot, IEnumerable<int> keys)
    {
        var list = keys.ToArray();
        var validation = CheckShortcut(slot, list);
        if (!validation.IsValid)
        {
            return validation;
        }

        var stored = HotkeyBinding.FromKeys(list)!.Keys.ToArray();
        switch (slot)
        {
            case ShortcutSlot.Dictate:
                Settings.HotkeyKeys = stored;
                break;
            case ShortcutSlot.Translate:
                Settings.TranslateHotkeyKeys = stored;
                break;
            case ShortcutSlot.GameChat:
                Settings.GameChatHotkeyKeys = stored;
                break;
            default:
                Settings.AgentHotkeyKeys = stored;
                break;
        }

        return validation;
    }

    private static string Name(ShortcutSlot slot) => slot switch
    {
        ShortcutSlot.Dictate => "Dictate",
        ShortcutSlot.Translate => "Translate",
        ShortcutSlot.GameChat => "Game chat",
        _ => "Agent",
    };

    /// <summary>
    /// The Live languages box holds codes separated by commas or spaces, e.g. "en, pt-br de" is
    /// saved as ["en", "pt-BR", "de"]; an empty box lets the service detect the language.
    /// </summary>
    public void SetLiveLanguages(string text)
    {
        Settings.GeminiLanguageCodes = GeminiLanguages.Normalize(
            text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries));
    }
}

/// <summary>The four keyboard shortcuts the Settings window captures.</summary>
public enum ShortcutSlot
{
    Dictate,
    Translate,
    GameChat,
    Agent,
}
