using System.Linq;

namespace VoiceInput.Windows;

/// <summary>
/// Keycap / flasher metadata for UI. Parsing and matching live in <see cref="VoiceInput.Core.HotkeyBinding"/>.
/// </summary>
internal static class HotkeyPresets
{
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    /// <summary>
    /// Added to the modifier mask on every RegisterHotKey call so auto-repeat does not fire the
    /// shortcut again.
    /// </summary>
    public const uint ModNoRepeat = 0x4000;

    // WPF flasher layout uses VK codes; generic VK_SHIFT/CONTROL/MENU map to the left-side key.
    public const int VkShift = 0x10;
    public const int VkControl = 0x11;
    public const int VkAlt = 0x12;
    public const int VkLeftShift = 0xA0;
    public const int VkRightShift = 0xA1;
    public const int VkLeftControl = 0xA2;
    public const int VkRightControl = 0xA3;
    public const int VkLeftAlt = 0xA4;
    public const int VkRightAlt = 0xA5;
    public const int VkLeftWin = 0x5B;
    public const int VkRightWin = 0x5C;

    /// <summary>
    /// Splits on '+' and drops blank pieces, so "Ctrl + Win" gives ["Ctrl", "Win"]; an empty label
    /// gives an empty array.
    /// </summary>
    public static string[] Keycaps(string label) =>
        label.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static int[][] PracticeFlashSides(VoiceInput.Core.HotkeyBinding binding)
    {
        // Generic Control, Alt and Shift map to their left-hand codes so the practice screen
        // lights one physical key; other keys are left as they are.
        int ToLeftSide(int vk) => vk switch
        {
            VkControl => VkLeftControl,
            VkAlt => VkLeftAlt,
            VkShift => VkLeftShift,
            VkLeftWin => VkLeftWin,
            _ => vk
        };

        var sides = binding.Keys.Select(ToLeftSide).ToArray();

        // Keys form one combo: Ctrl+Win lights together, not as separate popup lanes.
        return new[] { sides };
    }
}
