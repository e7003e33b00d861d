namespace VoiceInput.Windows;

/// <summary>
/// A button chord for a gamepad dictation trigger: a primary button plus up to
/// <see cref="MaxButtons"/> - 1 modifiers held down with it.
///
/// A chord is a STATE, not an event: while every button in it is physically
/// down, the chord is held.
/// </summary>
internal sealed class GamepadChord
{
    /// <summary>Hard cap of a chord: one primary button plus two modifiers.</summary>
    public const int MaxButtons = 3;

    /// <summary>
    /// The shared unbound chord; Count is 0 and AllDown is always false.
    /// </summary>
    public static readonly GamepadChord None = new(-1);

    private readonly int[] _modifiers;

    public GamepadChord(int button, IEnumerable<int>? modifiers = null)
    {
        // Every negative index is normalized to -1, the single unbound value.
        Button = button < 0 ? -1 : button;
        if (Button < 0 || modifiers is null)
        {
            _modifiers = [];
        }
        else
        {
            var list = new List<int>(MaxButtons - 1);
            foreach (var m in modifiers)
            {
                // Negative, duplicate and primary-equal modifiers are dropped, keeping first-seen
                // order.
                if (m < 0 || m == Button || list.Contains(m)) continue;
                list.Add(m);
                // At most MaxButtons - 1 modifiers are kept; later ones are ignored, e.g. [1,2,3]
                // with primary 4 keeps [1,2].
                if (list.Count >= MaxButtons - 1) break;
            }
            _modifiers = [.. list];
        }
    }

    /// <summary>The trigger button, or -1 when the chord is empty.</summary>
    public int Button { get; }

    /// <summary>The modifiers, oldest first.  Immutable snapshot.</summary>
    public IReadOnlyList<int> Modifiers => _modifiers;

    public bool IsBound => Button >= 0;

    public bool IsCombo => IsBound && _modifiers.Length > 0;

    public int Count => IsBound ? _modifiers.Length + 1 : 0;

    /// <summary>Every button in the chord, modifiers first, primary last.</summary>
    public IEnumerable<int> Buttons
    {
        get
        {
            if (!IsBound) yield break;
            foreach (var m in _modifiers) yield return m;
            yield return Button;
        }
    }

    /// <summary>
    /// A copy, so callers can change it without affecting this chord.
    /// </summary>
    public int[] ModifiersArray() => (int[])_modifiers.Clone();

    public bool Contains(int index) => IsBound && (index == Button || Array.IndexOf(_modifiers, index) >= 0);

    /// <summary>True while every button in the chord is down.</summary>
    public bool AllDown(bool[] buttons)
    {
        if (!IsBound) return false;
        foreach (var b in Buttons)
            if (b >= buttons.Length || !buttons[b]) return false;
        return true;
    }

    public bool SameButtons(GamepadChord other)
    {
        if (!IsBound || !other.IsBound || Count != other.Count) return false;
        // Order does not matter: [1,2]+3 equals [3,1]+2. Count equality plus containment suffices
        // because buttons within a chord are distinct.
        return Buttons.All(b => other.Contains(b));
    }

    /// <summary>Buttons joined in press order; <paramref name="labelFor"/> names one.</summary>
    public string Format(Func<int, string> labelFor)
        => IsBound ? string.Join(" + ", Buttons.Select(labelFor)) : "";

    /// <summary>Bare <c>Button {n}</c> labels.</summary>
    public string FormatGeneric() => Format(i => "Button " + i);

    /// <summary>Splits the oldest-first press order into primary + modifiers.</summary>
    public static GamepadChord FromPressOrder(IReadOnlyList<int> order)
    {
        if (order is null || order.Count == 0) return None;
        // The last-pressed button becomes the primary, e.g. order [4,7,2] gives primary 2 with
        // modifiers [4,7].
        var button = order[^1];
        var modifiers = new List<int>(order.Count - 1);
        for (var i = 0; i < order.Count - 1; i++) modifiers.Add(order[i]);
        return new GamepadChord(button, modifiers);
    }

    public static GamepadChord FromSettings(int index, int[] modifiers)
        => index < 0 ? None : new GamepadChord(index, modifiers);

    /// <summary>Generic button labels, or <c>(none)</c> when unbound.</summary>
    public override string ToString()
        => !IsBound ? "(none)" : FormatGeneric();
}
