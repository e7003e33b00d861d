namespace VoiceInput.Core;

/// <summary>
/// Settings from before free shortcuts named a preset in HotkeyId ("AltV", "CtrlWin"); the
/// shortcut now lives in HotkeyKeys as virtual-key codes.
/// </summary>
public static class HotkeyMigration
{
    /// <summary>
    /// Fills HotkeyKeys from the preset when they are empty, e.g. "AltV" gives [0x12, 0x56]. True
    /// when it changed something, so the store saves once and the next load finds nothing to do.
    /// </summary>
    public static bool Apply(AppSettings settings)
    {
        if (settings.HotkeyKeys is { Length: > 0 })
            return false;
        var preset = HotkeyBinding.FromPreset(settings.HotkeyId);
        if (preset is null)
            return false;
        settings.HotkeyKeys = preset.Keys.ToArray();
        return true;
    }
}
