namespace VoiceInput.Core;

/// <summary>
/// Whether a captured shortcut may be used. Refused: an unusable one (nothing, a lone modifier, a
/// bare letter that would fire while typing) or one another shortcut already has.
/// </summary>
public sealed class HotkeyValidation
{
    private const int VkF1 = 0x70;
    private const int VkF24 = 0x87;

    private HotkeyValidation(string? message)
    {
        Message = message;
    }

    public static HotkeyValidation Ok { get; } = new(null);

    public bool IsValid => Message is null;

    /// <summary>Why it was refused, for the user; null when valid.</summary>
    public string? Message { get; }

    public static HotkeyValidation Refuse(string message) => new(message);

    /// <summary>
    /// Examples: Ctrl + Win, Alt + V, F9 and Ctrl + A + B pass; Ctrl alone, V alone and A + B are
    /// refused; Alt + V is refused when <paramref name="others"/> holds ("Translate", Alt + V).
    /// </summary>
    public static HotkeyValidation Check(
        IEnumerable<int> keys,
        IEnumerable<(string Name, HotkeyBinding? Binding)>? others = null)
    {
        var binding = HotkeyBinding.FromKeys(keys);
        if (binding is null)
            return Refuse("Press a key combination.");

        var modifiers = binding.Keys.Count(HotkeyBinding.IsModifier);
        var normal = binding.Keys.Count - modifiers;
        if (normal == 0 && modifiers < 2)
            return Refuse($"{binding.Label} alone can't be a shortcut. Hold it and press another key.");
        if (modifiers == 0 && !(normal == 1 && binding.Keys[0] is >= VkF1 and <= VkF24))
            return Refuse($"{binding.Label} would fire while you type. Add Ctrl, Alt, Shift or Win.");

        foreach (var (name, other) in others ?? [])
        {
            if (binding.SameKeys(other))
                return Refuse($"{binding.Label} is already used for {name}.");
        }

        return Ok;
    }
}

/// <summary>
/// Records one new shortcut from key events: every key pressed while any is held, finished when
/// the last one comes up. Esc as the first key cancels. For example Ctrl down, Shift down, Space
/// down, Space up, Shift up, Ctrl up records Ctrl + Shift + Space.
/// </summary>
public sealed class HotkeyCaptureSession
{
    /// <summary>More keys than this are ignored: nobody can hold a five-key shortcut reliably.</summary>
    public const int MaxKeys = 4;
    private const int VkEscape = 0x1B;

    private readonly Func<IEnumerable<int>, HotkeyValidation>? _validate;
    private readonly List<int> _recorded = [];
    private readonly HashSet<int> _held = [];

    public HotkeyCaptureSession(Func<IEnumerable<int>, HotkeyValidation>? validate = null)
    {
        _validate = validate;
    }

    /// <summary>Keys recorded so far in binding order (modifiers first).</summary>
    public IReadOnlyList<int> Keys => HotkeyBinding.FromKeys(_recorded)?.Keys ?? [];

    /// <summary>The shortcut so far, e.g. "Ctrl + Shift"; empty before the first key.</summary>
    public string Label => HotkeyBinding.FromKeys(_recorded)?.Label ?? "";

    public bool IsFinished { get; private set; }

    public bool IsCancelled { get; private set; }

    /// <summary>Set when the capture finishes with keys; null while capturing or when cancelled.</summary>
    public HotkeyValidation? Validation { get; private set; }

    public void OnKey(int virtualKey, bool pressed)
    {
        if (IsFinished)
            return;
        var key = HotkeyBinding.NormalizeKey(virtualKey);
        if (pressed)
        {
            if (key == VkEscape && _recorded.Count == 0)
            {
                Cancel();
                return;
            }

            _held.Add(key);
            if (!_recorded.Contains(key) && _recorded.Count < MaxKeys)
                _recorded.Add(key);
            return;
        }

        _held.Remove(key);
        if (_held.Count > 0 || _recorded.Count == 0)
            return;
        Validation = _validate?.Invoke(Keys) ?? HotkeyValidation.Check(Keys);
        IsFinished = true;
    }

    public void Cancel()
    {
        if (IsFinished)
            return;
        IsCancelled = true;
        IsFinished = true;
    }
}
