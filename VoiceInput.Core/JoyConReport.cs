namespace VoiceInput.Core;

/// <summary>Which controller a Nintendo HID device turned out to be.</summary>
public enum JoyConSide
{
    Unknown,
    Left,
    Right,
    ProController,
}

/// <summary>
/// Reads Joy-Con input reports into one 22-slot button array that both halves share, so a left
/// and a right Joy-Con read into separate arrays can be merged by OR into one pad.
/// </summary>
/// <remarks>
/// The slots follow the three button bytes of the standard full report (0x30) in order: bytes 3
/// (right half), 4 (shared, six bits) and 5 (left half). For example A is byte 3 bit 3, slot 3;
/// ZL is byte 5 bit 7, slot 14 + 7 = 21.
/// </remarks>
public static class JoyConReport
{
    public const int ButtonCount = 22;

    private const byte StandardFullReport = 0x30;
    private const byte SubcommandReply = 0x21;
    private const byte SimpleHidReport = 0x3F;
    private const byte SubcommandDeviceInfo = 0x02;
    private const int RightByteSlot = 0;
    private const int SharedByteSlot = 8;
    private const int SharedBits = 6;
    private const int LeftByteSlot = 14;

    private static readonly string[] Labels =
    [
        "Y", "X", "B", "A", "SR (R)", "SL (R)", "R", "ZR",
        "Minus", "Plus", "Right Stick", "Left Stick", "Home", "Capture",
        "D-pad Down", "D-pad Up", "D-pad Right", "D-pad Left", "SR (L)", "SL (L)", "L", "ZL",
    ];

    /// <summary>
    /// Simple HID mode (0x3F, what a Joy-Con sends before it is switched to 0x30) packs byte 1
    /// differently per half, so it is mapped through these: bit i of byte 1 goes to slot [i].
    /// </summary>
    private static readonly int[] SimpleLeftByte1 = [14, 16, 17, 15, 19, 18];
    private static readonly int[] SimpleRightByte1 = [3, 1, 2, 0, 5, 4];

    /// <summary>
    /// Fills <paramref name="buttons"/> from one input report (report id in byte 0, as HidSharp
    /// reads it). Returns false, leaving the array alone, for reports that carry no buttons; a
    /// simple-mode report is read only when the side is known, because its layout depends on it.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> report, bool[] buttons, JoyConSide side)
    {
        if (buttons.Length < ButtonCount || report.Length == 0)
            return false;

        if (report[0] is StandardFullReport or SubcommandReply)
        {
            if (report.Length < 6)
                return false;
            ReadBits(report[3], 8, RightByteSlot, buttons);
            ReadBits(report[4], SharedBits, SharedByteSlot, buttons);
            ReadBits(report[5], 8, LeftByteSlot, buttons);
            return true;
        }

        if (report[0] != SimpleHidReport || report.Length < 3
            || side is not (JoyConSide.Left or JoyConSide.Right))
            return false;

        Array.Clear(buttons, 0, ButtonCount);
        var byte1 = side == JoyConSide.Left ? SimpleLeftByte1 : SimpleRightByte1;
        for (var bit = 0; bit < byte1.Length; bit++)
            buttons[byte1[bit]] = (report[1] & (1 << bit)) != 0;
        // Byte 2: Minus, Plus, left stick, right stick, Home, Capture, then L or R, ZL or ZR.
        int[] byte2 = [8, 9, 11, 10, 12, 13,
            side == JoyConSide.Left ? 20 : 6, side == JoyConSide.Left ? 21 : 7];
        for (var bit = 0; bit < byte2.Length; bit++)
            buttons[byte2[bit]] = (report[2] & (1 << bit)) != 0;
        return true;
    }

    /// <summary>
    /// Recognises the reply to the Get-Device-Info subcommand (0x21 report, ACK with data in byte
    /// 13, subcommand 0x02 in byte 14, two firmware bytes, then the type in byte 17: 1 left, 2
    /// right, 3 Pro Controller).
    /// </summary>
    public static bool TryParseDeviceInfoReply(ReadOnlySpan<byte> report, out JoyConSide side)
    {
        side = JoyConSide.Unknown;
        if (report.Length < 18 || report[0] != SubcommandReply
            || (report[13] & 0x80) == 0 || report[14] != SubcommandDeviceInfo)
            return false;

        side = report[17] switch
        {
            1 => JoyConSide.Left,
            2 => JoyConSide.Right,
            3 => JoyConSide.ProController,
            _ => JoyConSide.Unknown,
        };
        return side != JoyConSide.Unknown;
    }

    public static JoyConSide SideFromProductId(int productId) => productId switch
    {
        0x2006 => JoyConSide.Left,
        0x2007 => JoyConSide.Right,
        0x2009 => JoyConSide.ProController,
        _ => JoyConSide.Unknown,
    };

    public static string LabelForIndex(int index)
        => index >= 0 && index < Labels.Length ? Labels[index] : "Button " + index;

    /// <summary>
    /// ORs the other half's buttons into <paramref name="target"/>; both use the same slots, so
    /// a left and a right Joy-Con read as one pad.
    /// </summary>
    public static void MergeInto(bool[] target, bool[] partner)
    {
        var count = Math.Min(target.Length, partner.Length);
        for (var i = 0; i < count; i++)
            target[i] |= partner[i];
    }

    private static void ReadBits(byte value, int bits, int firstSlot, bool[] buttons)
    {
        for (var bit = 0; bit < bits; bit++)
            buttons[firstSlot + bit] = (value & (1 << bit)) != 0;
    }
}
