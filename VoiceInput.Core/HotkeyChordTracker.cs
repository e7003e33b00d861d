namespace VoiceInput.Core;

public enum HotkeyChordEvent
{
    None,
    /// <summary>The last key of the chord went down while the rest were held.</summary>
    Pressed,
    /// <summary>A key of a pressed chord came up (or is found up by Sync).</summary>
    Released,
}

/// <summary>What one key event meant, and whether the hook should keep it from other programs.</summary>
public readonly record struct HotkeyChordOutcome(HotkeyChordEvent Event, bool Swallow);

/// <summary>
/// Follows one shortcut through the low-level keyboard hook's key events, for bindings that
/// RegisterHotKey cannot take and for hold-to-talk, which needs the release. The chord fires once
/// per hold: auto-repeated key-downs report nothing. Another modifier held down keeps it from
/// firing, so Ctrl + Shift + V does not start a Ctrl + V binding.
/// </summary>
public sealed class HotkeyChordTracker
{
    private readonly HotkeyBinding _binding;
    /// <summary>Keys seen going down and not yet up: the chord's keys and any modifier.</summary>
    private readonly HashSet<int> _down = [];
    /// <summary>
    /// Keys whose key-down the hook kept from the system, which therefore reads them as up. Every
    /// other key in _down is checked against the system's key state, so a key-up the hook missed
    /// (Win + L locks the screen before Win comes up) does not leave the key held for good.
    /// </summary>
    private readonly HashSet<int> _swallowed = [];

    public HotkeyChordTracker(HotkeyBinding binding)
    {
        _binding = binding;
    }

    /// <summary>True from Pressed until Released.</summary>
    public bool Active { get; private set; }

    /// <param name="virtualKey">The code the hook reports, left/right variants included.</param>
    /// <param name="isKeyDown">False for a key-up.</param>
    /// <param name="isPhysicallyDown">
    /// Asks the system about a (generic) key, for keys pressed before the hook saw them.
    /// </param>
    public HotkeyChordOutcome OnKey(int virtualKey, bool isKeyDown, Func<int, bool> isPhysicallyDown)
    {
        var key = HotkeyBinding.NormalizeKey(virtualKey);
        var bound = _binding.Keys.Contains(key);
        if (!bound && !HotkeyBinding.IsModifier(key))
            return new(HotkeyChordEvent.None, false);

        if (!isKeyDown)
        {
            _down.Remove(key);
            _swallowed.Remove(key);
            if (!Active || !bound)
                return new(HotkeyChordEvent.None, false);
            Active = false;
            return new(HotkeyChordEvent.Released, Swallows(key));
        }

        _down.RemoveWhere(k => !_swallowed.Contains(k) && !isPhysicallyDown(k));
        _down.Add(key);
        if (Active)
            return Down(HotkeyChordEvent.None, bound && Swallows(key));
        if (!bound || !_binding.Keys.All(k => _down.Contains(k) || isPhysicallyDown(k))
            || _down.Any(k => HotkeyBinding.IsModifier(k) && !_binding.Keys.Contains(k)))
            return new(HotkeyChordEvent.None, false);

        Active = true;
        return Down(HotkeyChordEvent.Pressed, Swallows(key));

        HotkeyChordOutcome Down(HotkeyChordEvent chordEvent, bool swallow)
        {
            if (swallow)
                _swallowed.Add(key);
            return new(chordEvent, swallow);
        }
    }

    /// <summary>
    /// The timer's check for a key-up the hook never saw. A swallowed key never reaches the
    /// system's key state, so for those the hook's own record counts as down too, until the chord
    /// is found broken: then their key-ups may have been missed as well, and they are forgotten.
    /// </summary>
    public HotkeyChordOutcome Sync(Func<int, bool> isPhysicallyDown)
    {
        _down.RemoveWhere(k => !_swallowed.Contains(k) && !isPhysicallyDown(k));
        if (!Active || _binding.Keys.All(k => isPhysicallyDown(k) || _down.Contains(k)))
            return new(HotkeyChordEvent.None, false);
        Active = false;
        _down.ExceptWith(_swallowed);
        _swallowed.Clear();
        return new(HotkeyChordEvent.Released, false);
    }

    /// <summary>
    /// The chord's own keys are kept from the focused program, so Ctrl + Space types no space and
    /// Win opens no Start menu; Ctrl, Alt and Shift always pass so no program sees one stuck.
    /// </summary>
    private static bool Swallows(int key)
        => key is not (HotkeyBinding.VkControl or HotkeyBinding.VkAlt or HotkeyBinding.VkShift);
}
