using System;
using System.Collections.Generic;
using System.Linq;

namespace VoiceInput.Windows;

/// <summary>
/// Turns per-frame button arrays into press and release edges for the four bind slots. Each button
/// belongs to at most one firing slot at a time, and deeper chords claim their buttons before
/// shallower ones.
/// </summary>
internal sealed class GamepadChordResolver
{
    /// <summary>
    /// Bit i of either mask refers to slot i, so slot values must stay below 32.
    /// </summary>
    public readonly struct StepResult
    {
        public StepResult(int pressedMask, int releasedMask)
        {
            PressedMask = pressedMask;
            ReleasedMask = releasedMask;
        }

        public int PressedMask { get; }
        public int ReleasedMask { get; }

        public bool Pressed(GamepadBindSlot slot) => (PressedMask & (1 << (int)slot)) != 0;
        public bool Released(GamepadBindSlot slot) => (ReleasedMask & (1 << (int)slot)) != 0;
    }

    /// <summary>
    /// Every per-slot array is sized by this, and Configure assumes the four slots in this order.
    /// </summary>
    public const int SlotCount = 4;

    private readonly GamepadChord[] _chords =
    [
        GamepadChord.None, GamepadChord.None, GamepadChord.None, GamepadChord.None,
    ];

    private readonly bool[] _holdCapable = new bool[SlotCount];
    private readonly bool[] _deferred = new bool[SlotCount];
    private readonly bool[] _active = new bool[SlotCount];
    private readonly bool[] _pending = new bool[SlotCount];
    private readonly bool[] _consumed = new bool[SlotCount];
    private readonly DateTime[] _pendingSince = new DateTime[SlotCount];
    /// <summary>
    /// MinValue makes the first press pass the debounce check, because now minus MinValue is always
    /// large.
    /// </summary>
    private readonly DateTime[] _lastFire =
    [
        DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue,
    ];

    /// <summary>
    /// An empty array reads every button as released, so buttons already held fire as rising on the
    /// next frame.
    /// </summary>
    private bool[] _prev = Array.Empty<bool>();
    /// <summary>
    /// Button index to owning slot, or -1 for none. It only grows, from Step, sized to the widest
    /// button array seen.
    /// </summary>
    private int[] _ownedBy = Array.Empty<int>();

    /// <summary>
    /// A slot cannot fire again within 120 ms of its last fire, even when its buttons re-rise.
    /// </summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// A hold-capable deferred button must stay down 250 ms with no other button activity before it
    /// fires as a hold.
    /// </summary>
    public static readonly TimeSpan DeferredHoldDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>Chord bound to <paramref name="slot"/>; <see cref="GamepadChord.None"/> when unbound.</summary>
    public GamepadChord Get(GamepadBindSlot slot) => _chords[(int)slot];

    public bool AnyBound =>
        _chords[(int)GamepadBindSlot.Dictate].IsBound ||
        _chords[(int)GamepadBindSlot.Confirm].IsBound ||
        _chords[(int)GamepadBindSlot.GameChat].IsBound ||
        _chords[(int)GamepadBindSlot.Cancel].IsBound;

    public bool IsDeferred(GamepadBindSlot slot) => _deferred[(int)slot];

    /// <summary>
    /// Applies the chords for every slot.
    /// Bindings are assumed pairwise conflict-free.
    /// </summary>
    public void Configure(
        GamepadChord dictate,
        GamepadChord confirm,
        GamepadChord gameChat,
        GamepadChord cancel,
        bool holdMode)
    {
        // Null arguments become None, so every slot always holds a chord object.
        var next = new[] { dictate ?? GamepadChord.None, confirm ?? GamepadChord.None, gameChat ?? GamepadChord.None, cancel ?? GamepadChord.None };
        for (var i = 0; i < SlotCount; i++)
        {
            // Only a changed binding drops its held and pending state and frees its buttons.
            // Reapplying the same chords leaves a press in progress untouched.
            if (!SameBinding(_chords[i], next[i]))
            {
                _active[i] = false;
                _pending[i] = false;
                ReleaseOwnership(i);
            }

            _chords[i] = next[i];
        }

        // Only dictate and game chat may act on hold. Confirm and cancel always fire as taps.
        _holdCapable[(int)GamepadBindSlot.Dictate] = holdMode;
        _holdCapable[(int)GamepadBindSlot.Confirm] = false;
        _holdCapable[(int)GamepadBindSlot.GameChat] = holdMode;
        _holdCapable[(int)GamepadBindSlot.Cancel] = false;

        // A plain chord that's a member of some other slot's combo is deferred,
        // so the combo is its opt-in without breaking the simple binding.
        for (var i = 0; i < SlotCount; i++)
        {
            _deferred[i] = false;
            var c = _chords[i];
            if (!c.IsBound || c.IsCombo)
            {
                continue;
            }

            for (var j = 0; j < SlotCount; j++)
            {
                // Example: with Cancel bound to a combo of Dictate's button plus X, Dictate is
                // deferred so pressing its button alone waits to see whether X follows.
                if (j != i && _chords[j].IsCombo && _chords[j].Modifiers.Contains(c.Button))
                {
                    _deferred[i] = true;
                    break;
                }
            }

            // Plain chords that are not deferred drop any pending state.
            if (!_deferred[i])
            {
                _pending[i] = false;
            }
        }
    }

    /// <summary>Anchors transition memory a beat before the first polled frame.</summary>
    public void Seed(bool[]? live)
    {
        // The array is cloned because the caller may reuse its buffer for later frames.
        _prev = live is null ? Array.Empty<bool>() : (bool[])live.Clone();
        _allDown = false;
        Array.Clear(_pending);
    }

    /// <summary>Anchor to "everything held", so buttons already down
    /// do not read as rising on the next frame.</summary>
    public void MarkAllDown()
    {
        _allDown = true;
        Array.Clear(_pending);
    }

    /// <summary>
    /// Frees every owner and forgets all history, so the next Step treats each held button as a
    /// fresh press.
    /// </summary>
    public void ResetEdges()
    {
        _prev = Array.Empty<bool>();
        _allDown = false;
        Array.Clear(_pending);
        Array.Fill(_ownedBy, -1);
    }

    /// <summary>
    /// Rebaselines memory at session end for the dictate and game chat slots:
    /// their primary button is treated as released in transition memory, any
    /// pending state is dropped, their buttons lose their owner, and all
    /// cooldowns are forgotten.
    /// </summary>
    public void ResyncAfterSession()
    {
        foreach (var slot in new[] { GamepadBindSlot.Dictate, GamepadBindSlot.GameChat })
        {
            var s = (int)slot;
            var c = _chords[s];
            if (c.IsBound)
            {
                // The array is grown to cover the button before clearing it. Where memory was
                // anchored as all held, the other buttons stay held.
                MaterializePrev(c.Button + 1);
                // Marking the button released lets it re-rise and start a new session while it is
                // still physically down.
                _prev[c.Button] = false;
            }

            _pending[s] = false;
            ReleaseOwnership(s);
        }

        // Forget cooldowns.
        Array.Fill(_lastFire, DateTime.MinValue);
    }

    public StepResult Step(bool[] buttons, DateTime now)
    {
        // A null frame counts as all released, which ends every held chord.
        buttons ??= Array.Empty<bool>();
        var n = buttons.Length;
        EnsureOwnedBy(n);

        // Only rising buttons can start recognition. Holding a chord while new slots are
        // configured does not fire it.
        var justDown = new List<int>(2);
        for (var i = 0; i < n; i++)
        {
            if (buttons[i] && !Prev(i))
            {
                justDown.Add(i);
            }
        }

        // Un-own buttons released this frame.
        for (var i = 0; i < _ownedBy.Length; i++)
        {
            // Ownership ends as soon as a button is up or missing from the frame, before any chord
            // tries to claim it.
            if (i >= n || !buttons[i])
            {
                _ownedBy[i] = -1;
            }
        }

        var pressed = 0;
        var released = 0;

        // Held chords whose full set is no longer down: release edges.
        for (var i = 0; i < SlotCount; i++)
        {
            if (!_active[i])
            {
                continue;
            }

            var c = _chords[i];
            // A held chord ends when any one of its buttons lifts, not only its primary button.
            if (!c.AllDown(buttons))
            {
                _active[i] = false;
                released |= 1 << i;
            }
        }

        // New recognition. Any chord containing a rising button may arm.
        var claimed = new HashSet<int>();
        if (justDown.Count > 0)
        {
            var candidates = new List<int>(SlotCount);
            for (var s = 0; s < SlotCount; s++)
            {
                var c = _chords[s];
                if (_deferred[s] || !c.IsBound || !c.AllDown(buttons))
                {
                    continue;
                }

                var hasRisingMember = false;
                var memberOwnedElsewhere = false;
                foreach (var m in c.Buttons)
                {
                    if (justDown.Contains(m))
                    {
                        hasRisingMember = true;
                    }

                    // A button owned by another slot that is still firing blocks this chord, so
                    // holding a combo cannot also start a sub-chord that shares it.
                    if (_ownedBy[m] >= 0 && _ownedBy[m] != s)
                    {
                        memberOwnedElsewhere = true;
                    }
                }

                if (hasRisingMember && !memberOwnedElsewhere)
                {
                    candidates.Add(s);
                }
            }

            // Deeper chords win their buttons first (specific over generic).
            candidates.Sort((a, b) =>
            {
                // Ties on depth go to the lower slot index, which keeps the order deterministic.
                var byDepth = _chords[b].Count.CompareTo(_chords[a].Count);
                return byDepth != 0 ? byDepth : a.CompareTo(b);
            });

            foreach (var s in candidates)
            {
                var c = _chords[s];
                // A losing chord is skipped without claiming anything, so its buttons stay free
                // for other same-depth candidates that do not overlap.
                if (c.Buttons.Any(claimed.Contains))
                {
                    continue;
                }

                // Buttons are claimed before the debounce check. A chord blocked by cooldown still
                // shuts out shallower chords that share its buttons this frame.
                foreach (var b in c.Buttons)
                {
                    claimed.Add(b);
                }

                if (now - _lastFire[s] < Debounce)
                {
                    continue;
                }

                _lastFire[s] = now;
                _active[s] = true;
                pressed |= 1 << s;
                foreach (var b in c.Buttons)
                {
                    _ownedBy[b] = s;
                }
            }
        }

        // Deferred simple chords: arm on rising edge, then decide on release
        // (with delay, for hold-capable slots) vs absorbed-by-combo.
        for (var s = 0; s < SlotCount; s++)
        {
            if (!_deferred[s])
            {
                continue;
            }

            var button = _chords[s].Button;
            var down = button < n && buttons[button];

            if (!_pending[s])
            {
                // Arming needs a rising edge on an unowned button. A button still held from an
                // earlier chord cannot arm.
                if (down && justDown.Contains(button) && _ownedBy[button] < 0)
                {
                    _pending[s] = true;
                    _pendingSince[s] = now;
                    // Another button joined this very frame → it's a combo-in-
                    // progress, not a simple tap. Latches for the whole hold.
                    _consumed[s] = justDown.Count > 1 || claimed.Contains(button);
                }

                continue;
            }

            // Pending: absorption latches on any other button's activity
            // (rising edge or joining an owner) and persists while held.
            foreach (var b in justDown)
            {
                if (b != button)
                {
                    _consumed[s] = true;
                    break;
                }
            }

            // A combo that fired and took this button also cancels the pending tap.
            if (_ownedBy[button] >= 0 && _ownedBy[button] != s)
            {
                _consumed[s] = true;
            }

            if (!down)
            {
                _pending[s] = false;
                // On release a tap-only slot fires unless absorbed. Hold-capable slots released
                // before the delay fire nothing.
                if (!_consumed[s] && !_holdCapable[s] && now - _lastFire[s] >= Debounce)
                {
                    _lastFire[s] = now;
                    pressed |= 1 << s;
                }

                continue;
            }

            if (!_consumed[s] && _holdCapable[s] && now - _pendingSince[s] >= DeferredHoldDelay && now - _lastFire[s] >= Debounce)
            {
                _pending[s] = false;
                _lastFire[s] = now;
                _active[s] = true;
                // A hold fired this way is then owned and active, so the release loop reports its
                // end like any other chord.
                _ownedBy[button] = s;
                pressed |= 1 << s;
            }
        }

        _prev = (bool[])buttons.Clone();
        // The all-held anchor lasts for one frame only.
        _allDown = false;
        return new StepResult(pressed, released);
    }

    private bool _allDown;

    /// <summary>
    /// While anchored as all held, every index reads as down, including indexes beyond the stored
    /// array.
    /// </summary>
    private bool Prev(int i) => _allDown || (i < _prev.Length && _prev[i]);

    /// <summary>
    /// Makes transition memory concrete and at least <paramref name="minLength"/>
    /// long. When anchored to "everything held", every bit (at least 64) is
    /// written as held; otherwise new bits read as released.
    /// </summary>
    private void MaterializePrev(int minLength)
    {
        if (_allDown)
        {
            // At least 64 entries are written as held so that wider frames still read as held
            // after the anchor flag is cleared.
            _prev = new bool[Math.Max(Math.Max(_prev.Length, minLength), 64)];
            Array.Fill(_prev, true);
            _allDown = false;
            return;
        }

        if (_prev.Length < minLength)
        {
            Array.Resize(ref _prev, minLength);
        }
    }

    private void EnsureOwnedBy(int n)
    {
        if (_ownedBy.Length >= n)
        {
            return;
        }

        var old = _ownedBy;
        _ownedBy = new int[n];
        Array.Fill(_ownedBy, -1);
        // Existing owners are kept and the new indexes start unowned.
        Array.Copy(old, _ownedBy, old.Length);
    }

    private void ReleaseOwnership(int slot)
    {
        for (var i = 0; i < _ownedBy.Length; i++)
        {
            if (_ownedBy[i] == slot)
            {
                _ownedBy[i] = -1;
            }
        }
    }

    /// <summary>
    /// The hold mode is not part of this comparison, so a hold-mode change alone keeps in-flight
    /// state.
    /// </summary>
    private static bool SameBinding(GamepadChord a, GamepadChord b) =>
        a.Button == b.Button && a.Modifiers.SequenceEqual(b.Modifiers);
}
