/*
 * Draws a five-row keyboard and highlights keys on it. Target keys come either from SetTargets or
 * from SetAlternateFlash, whose groups a 1400 ms timer cycles through. Pressed keys come from
 * polling the live key state. The owner must call RefreshPressedState repeatedly, because the view
 * has no polling of its own, and it redraws only when the pressed set changes. OnRender splits
 * each row's width by key units, and DrawKey reads _down, _targets and _flashGroups to choose each
 * key's face, ring and label.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace VoiceInput.Windows;

public sealed class PracticeKeyboardView : FrameworkElement
{
    private static readonly Color Well = Color.FromRgb(0x14, 0x1C, 0x19);
    private static readonly Color KeyFace = Color.FromRgb(0x30, 0x3A, 0x36);
    private static readonly Color KeyTarget = Color.FromRgb(0x3A, 0x56, 0x4A);
    private static readonly Color KeyFlash = Color.FromRgb(0x2A, 0xB2, 0x76);
    private static readonly Color KeyPressed = Color.FromRgb(0x24, 0xA8, 0x6E);
    private static readonly Color KeyText = Color.FromRgb(0xE8, 0xEE, 0xEA);
    private static readonly Color TargetRing = Color.FromRgb(0x7E, 0xE8, 0xBA);

    /// <summary>
    /// Each KeySpec maps one drawn key to one or more virtual-key codes, so several drawn keys can
    /// share codes.
    /// </summary>
    private readonly KeySpec[] _keys = BuildLayout();
    /// <summary>
    /// Holds every code of every drawn key that has any of its codes held; RefreshPressedState
    /// replaces its contents as a whole.
    /// </summary>
    private readonly HashSet<int> _down = [];
    /// <summary>
    /// Runs only while two or more flash groups exist; each tick moves to the next group.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromMilliseconds(1400) };
    private HashSet<int> _targets = [];
    /// <summary>
    /// Non-empty only while an alternate flash is set; a length above one also switches DrawKey to
    /// the flash style.
    /// </summary>
    private int[][] _flashGroups = [];
    private int _flashIndex;

    public PracticeKeyboardView()
    {
        _flashTimer.Tick += (_, _) => AdvanceFlash();
        // Stops the ticks once the view leaves the tree.
        Unloaded += (_, _) => _flashTimer.Stop();
    }

    public void SetTargets(IEnumerable<int> virtualKeys)
    {
        // Ends any flash cycle first, so a later tick cannot overwrite these targets and the keys
        // draw in the steady target style.
        StopFlash();
        _targets = [.. virtualKeys];
        InvalidateVisual();
    }

    public void SetAlternateFlash(params int[][] groups)
    {
        // Empty groups are dropped, so groups {A}, {}, {B} become two groups: the timer starts and
        // alternates A and B. One group shows steadily, and none clears the targets.
        _flashGroups = groups.Where(group => group.Length > 0).ToArray();
        _flashIndex = 0;
        _targets = _flashGroups.Length == 0 ? [] : [.. _flashGroups[0]];
        if (_flashGroups.Length > 1)
            _flashTimer.Start();
        else
            _flashTimer.Stop();
        InvalidateVisual();
    }

    public void StopFlash()
    {
        _flashTimer.Stop();
        _flashGroups = [];
    }

    private void AdvanceFlash()
    {
        // Guards the modulo below against zero groups.
        if (_flashGroups.Length == 0)
            return;
        // With three groups, index 2 wraps back to 0.
        _flashIndex = (_flashIndex + 1) % _flashGroups.Length;
        _targets = [.. _flashGroups[_flashIndex]];
        InvalidateVisual();
    }

    public void RefreshPressedState()
    {
        var down = new HashSet<int>();
        foreach (var key in _keys)
        {
            // If any code of a key is down, all of its codes are added, so keys that share codes
            // light together; either Shift lights both Shift keys.
            if (key.VirtualKeys.Any(IsDown))
            {
                foreach (var virtualKey in key.VirtualKeys)
                    down.Add(virtualKey);
            }
        }

        // Skips the redraw when nothing changed, so frequent polling does no drawing while the
        // keys are idle.
        if (_down.SetEquals(down))
            return;
        _down.Clear();
        foreach (var key in down)
            _down.Add(key);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var wellRect = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRoundedRectangle(new SolidColorBrush(Well), null, wellRect, 18, 18);

        var inset = new Rect(14, 14, Math.Max(0, ActualWidth - 28), Math.Max(0, ActualHeight - 28));
        // 18 covers the four gaps of 4.5 between the five rows, so the rows fill the inset
        // exactly. Before layout, or under 46 pixels high, the rows and keys collapse to zero
        // rather than a negative size, which Rect refuses.
        var rowHeight = Math.Max(0, (inset.Height - 18) / 5);
        for (var row = 0; row < 5; row++)
        {
            var rowKeys = _keys.Where(key => key.Row == row).ToArray();
            var units = rowKeys.Sum(key => key.Units);
            var gap = 4.5;
            // Each row fills the full inset width whatever its unit total. Row 0 has 13 one-unit
            // keys plus 1.85, so 14.85 units; at an inset 600 wide, (600 − 13 × 4.5) / 14.85 ≈
            // 36.5 per unit.
            var unitWidth = Math.Max(0, (inset.Width - (rowKeys.Length - 1) * gap) / units);
            var x = inset.X;
            var y = inset.Y + row * (rowHeight + gap);
            foreach (var key in rowKeys)
            {
                var keyWidth = key.Units * unitWidth;
                DrawKey(dc, key, new Rect(x, y, keyWidth, rowHeight));
                x += keyWidth + gap;
            }
        }
    }

    private void DrawKey(DrawingContext dc, KeySpec key, Rect bounds)
    {
        // A pressed state wins over target and flash, and flash needs more than one group.
        var pressed = key.VirtualKeys.Any(_down.Contains);
        var target = key.VirtualKeys.Any(_targets.Contains);
        var flash = _flashGroups.Length > 1 && target && !pressed;
        var face = pressed
            ? KeyPressed
            : flash ? KeyFlash : target ? KeyTarget : KeyFace;
        // A pressed key is drawn one pixel lower.
        if (pressed)
            bounds.Offset(0, 1);

        dc.DrawRoundedRectangle(new SolidColorBrush(face), null, bounds, 7, 7);
        // Only targets that are not pressed get a ring, drawn thicker while flashing.
        if (target && !pressed)
            dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(TargetRing), flash ? 2.4 : 1.5), bounds, 7, 7);

        // The space bar has an empty label, so only its face is drawn.
        if (string.IsNullOrEmpty(key.Label))
            return;

        // Labels longer than three characters, such as Caps, Shift or Enter, use the smaller size.
        var size = key.Label.Length > 3 ? 11 : 13;
        var typeface = new Typeface(new FontFamily("Segoe UI Semibold"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var text = new FormattedText(
            key.Label,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            pressed ? Brushes.White : new SolidColorBrush(KeyText),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point(
            bounds.X + (bounds.Width - text.Width) / 2,
            bounds.Y + (bounds.Height - text.Height) / 2));
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down now;
    /// HotkeyForm.IsWindowsKeyHeld is asked as well.
    /// </summary>
    private static bool IsDown(int virtualKey) =>
        (GetAsyncKeyState(virtualKey) & 0x8000) != 0 || HotkeyForm.IsWindowsKeyHeld(virtualKey);

    /// <summary>
    /// Units is a width relative to a one-unit key; Row runs from 0 at the top to 4.
    /// </summary>
    private readonly record struct KeySpec(int Row, string Label, float Units, int[] VirtualKeys);

    /// <summary>
    /// Within each row, the order here is the left-to-right drawing order.
    /// </summary>
    private static KeySpec[] BuildLayout()
    {
        return
        [
            K(0, "`", 1, 192), K(0, "1", 1, 49), K(0, "2", 1, 50), K(0, "3", 1, 51), K(0, "4", 1, 52),
            K(0, "5", 1, 53), K(0, "6", 1, 54), K(0, "7", 1, 55), K(0, "8", 1, 56), K(0, "9", 1, 57),
            K(0, "0", 1, 48), K(0, "-", 1, 189), K(0, "=", 1, 187), K(0, "⌫", 1.85f, 8),

            K(1, "Tab", 1.45f, 9), K(1, "Q", 1, 81), K(1, "W", 1, 87), K(1, "E", 1, 69), K(1, "R", 1, 82),
            K(1, "T", 1, 84), K(1, "Y", 1, 89), K(1, "U", 1, 85), K(1, "I", 1, 73), K(1, "O", 1, 79),
            K(1, "P", 1, 80), K(1, "[", 1, 219), K(1, "]", 1, 221), K(1, "\\", 1.4f, 220),

            K(2, "Caps", 1.7f, 20), K(2, "A", 1, 65), K(2, "S", 1, 83), K(2, "D", 1, 68), K(2, "F", 1, 70),
            K(2, "G", 1, 71), K(2, "H", 1, 72), K(2, "J", 1, 74), K(2, "K", 1, 75), K(2, "L", 1, 76),
            K(2, ";", 1, 186), K(2, "'", 1, 222), K(2, "Enter", 1.85f, 13),

            K(3, "Shift", 2.2f, 16, 160, 161), K(3, "Z", 1, 90), K(3, "X", 1, 88), K(3, "C", 1, 67), K(3, "V", 1, 86),
            K(3, "B", 1, 66), K(3, "N", 1, 78), K(3, "M", 1, 77), K(3, ",", 1, 188), K(3, ".", 1, 190),
            K(3, "/", 1, 191), K(3, "Shift", 2.35f, 16, 160, 161),

            K(4, "Ctrl", 1.5f, 162), K(4, "Win", 1.25f, 91), K(4, "Alt", 1.25f, 164), K(4, "", 6.2f, 32),
            K(4, "Alt", 1.25f, 165), K(4, "Win", 1.25f, 92), K(4, "Ctrl", 2, 163),
        ];
    }

    private static KeySpec K(int row, string label, float units, params int[] virtualKeys) =>
        new(row, label, units, virtualKeys);
}
