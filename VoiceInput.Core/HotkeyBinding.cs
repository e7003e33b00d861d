namespace VoiceInput.Core;

/// <summary>
/// One keyboard shortcut as Windows virtual-key codes. Left and right Ctrl, Alt, Shift and Win are
/// stored as the one generic code each (0x11, 0x12, 0x10, and 0x5B for Win), modifiers first in
/// the order Ctrl, Alt, Shift, Win, so [0x5C, 0xA2] and [0x11, 0x5B] are the same "Ctrl + Win".
/// </summary>
public sealed class HotkeyBinding
{
    public const int VkShift = 0x10;
    public const int VkControl = 0x11;
    public const int VkAlt = 0x12;
    public const int VkWin = 0x5B;
    public const int VkRightWin = 0x5C;

    /// <summary>RegisterHotKey's MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.</summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;

    private static readonly int[] ModifierOrder = [VkControl, VkAlt, VkShift, VkWin];

    private readonly int[] _keys;

    private HotkeyBinding(int[] keys)
    {
        _keys = keys;
        Label = string.Join(" + ", keys.Select(KeyName));
        foreach (var key in keys)
        {
            ModifierMask |= key switch
            {
                VkAlt => ModAlt,
                VkControl => ModControl,
                VkShift => ModShift,
                VkWin => ModWin,
                _ => 0u,
            };
        }

        var normal = keys.Where(k => !IsModifier(k)).ToArray();
        SingleNormalKey = normal.Length == 1 ? normal[0] : 0;
    }

    /// <summary>Dictate: Ctrl + Win, held or tapped.</summary>
    public static HotkeyBinding Default { get; } = new([VkControl, VkWin]);

    /// <summary>Translate: Alt + Win, so it never overlaps the Ctrl + Win dictate default.</summary>
    public static HotkeyBinding DefaultTranslate { get; } = new([VkAlt, VkWin]);

    /// <summary>Agent: Ctrl + Alt + Space.</summary>
    public static HotkeyBinding DefaultAgent { get; } = new([VkControl, VkAlt, 0x20]);

    public IReadOnlyList<int> Keys => _keys;

    /// <summary>Keycaps joined by " + ", e.g. "Ctrl + Shift + Space".</summary>
    public string Label { get; }

    public uint ModifierMask { get; }

    /// <summary>The one non-modifier key, or 0 when there is none or more than one.</summary>
    public int SingleNormalKey { get; }

    /// <summary>
    /// RegisterHotKey takes modifiers plus exactly one other key; anything else (Ctrl + Win, two
    /// letters) is listened for with the keyboard hook.
    /// </summary>
    public bool CanUseRegisterHotKey => SingleNormalKey != 0;

    public bool IsCtrlWin => _keys.Length == 2 && _keys[0] == VkControl && _keys[1] == VkWin;

    public bool SameKeys(HotkeyBinding? other) => other is not null && _keys.SequenceEqual(other._keys);

    public static bool IsModifier(int virtualKey) => NormalizeKey(virtualKey) is VkControl or VkAlt or VkShift or VkWin;

    /// <summary>Left/right variants to the generic code: 0xA2 (left Ctrl) gives 0x11, 0x5C gives 0x5B.</summary>
    public static int NormalizeKey(int virtualKey) => virtualKey switch
    {
        0xA0 or 0xA1 => VkShift,
        0xA2 or 0xA3 => VkControl,
        0xA4 or 0xA5 => VkAlt,
        VkRightWin => VkWin,
        _ => virtualKey,
    };

    /// <summary>
    /// Null for a missing or empty list, or one holding a code outside 1..254; duplicates are
    /// dropped and modifiers sorted to the front, other keys keep their order.
    /// </summary>
    public static HotkeyBinding? FromKeys(IEnumerable<int>? keys)
    {
        if (keys is null)
            return null;
        var list = new List<int>();
        foreach (var raw in keys)
        {
            if (raw is <= 0 or > 254)
                return null;
            var key = NormalizeKey(raw);
            if (!list.Contains(key))
                list.Add(key);
        }

        if (list.Count == 0)
            return null;
        var ordered = ModifierOrder.Where(list.Contains).Concat(list.Where(k => !IsModifier(k))).ToArray();
        return new HotkeyBinding(ordered);
    }

    /// <summary>The old preset names kept in HotkeyId: "CtrlWin" and "AltV"; null for any other.</summary>
    public static HotkeyBinding? FromPreset(string? hotkeyId) => hotkeyId switch
    {
        "CtrlWin" => Default,
        "AltV" => new HotkeyBinding([VkAlt, 0x56]),
        _ => null,
    };

    public static HotkeyBinding FromSettings(AppSettings settings)
        => ResolvePair(settings.HotkeyKeys, settings.HotkeyId, settings.TranslateHotkeyKeys).Dictate;

    public static HotkeyBinding TranslateFromSettings(AppSettings settings)
        => ResolvePair(settings.HotkeyKeys, settings.HotkeyId, settings.TranslateHotkeyKeys).Translate;

    /// <summary>
    /// Dictate: its keys, else its old preset, else <see cref="Default"/>. Translate: its keys
    /// unless they equal dictate's, else <see cref="DefaultTranslate"/>, and when dictate already
    /// uses that, <see cref="Default"/>. One key press never starts both.
    /// </summary>
    public static (HotkeyBinding Dictate, HotkeyBinding Translate) ResolvePair(
        IEnumerable<int>? hotkeyKeys,
        string? hotkeyId,
        IEnumerable<int>? translateHotkeyKeys)
    {
        var dictate = FromKeys(hotkeyKeys) ?? FromPreset(hotkeyId) ?? Default;
        var translate = FromKeys(translateHotkeyKeys);
        if (translate is null || translate.SameKeys(dictate))
            translate = DefaultTranslate.SameKeys(dictate) ? Default : DefaultTranslate;
        return (dictate, translate);
    }

    /// <summary>Game chat has no default: null when unset or when it equals dictate or translate.</summary>
    public static HotkeyBinding? ResolveGameChat(
        IEnumerable<int>? gameChatHotkeyKeys,
        HotkeyBinding dictate,
        HotkeyBinding translate)
    {
        var gameChat = FromKeys(gameChatHotkeyKeys);
        return gameChat is null || gameChat.SameKeys(dictate) || gameChat.SameKeys(translate)
            ? null
            : gameChat;
    }

    /// <summary>
    /// Keycap text for one code. No name contains '+', which separates keycaps in a label, so the
    /// plus keys are "=" and "Num Plus".
    /// </summary>
    public static string KeyName(int virtualKey) => virtualKey switch
    {
        VkControl => "Ctrl",
        VkAlt => "Alt",
        VkShift => "Shift",
        VkWin => "Win",
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
        >= 0x60 and <= 0x69 => "Num " + (virtualKey - 0x60),
        >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x6F),
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x13 => "Pause",
        0x14 => "Caps Lock",
        0x1B => "Esc",
        0x20 => "Space",
        0x21 => "Page Up",
        0x22 => "Page Down",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x2C => "Print Screen",
        0x2D => "Insert",
        0x2E => "Delete",
        0x5D => "Menu",
        0x6A => "Num *",
        0x6B => "Num Plus",
        0x6D => "Num -",
        0x6E => "Num .",
        0x6F => "Num /",
        0x90 => "Num Lock",
        0x91 => "Scroll Lock",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        _ => "Key " + virtualKey.ToString("X2"),
    };
}
