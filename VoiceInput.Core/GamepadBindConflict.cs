namespace VoiceInput.Core;

/// <summary>
/// A gamepad button or combo may drive only one slot: one press firing two actions would, for
/// example, start dictation and cancel it at once.
/// </summary>
public static class GamepadBindConflict
{
    /// <summary>
    /// The name of the slot that already holds the same buttons, in any order, or null. A single
    /// button only clashes with the same single button: A is free when another slot has LB + A.
    /// </summary>
    public static string? FindOwner(
        int button,
        IEnumerable<int> modifiers,
        IEnumerable<(string Name, int Button, IEnumerable<int> Modifiers)> taken)
    {
        if (button < 0)
            return null;
        var wanted = ButtonSet(button, modifiers);
        foreach (var (name, otherButton, otherModifiers) in taken)
        {
            if (otherButton >= 0 && ButtonSet(otherButton, otherModifiers).SetEquals(wanted))
                return name;
        }

        return null;
    }

    private static HashSet<int> ButtonSet(int button, IEnumerable<int> modifiers)
    {
        var set = new HashSet<int>(modifiers.Where(m => m >= 0)) { button };
        return set;
    }
}
