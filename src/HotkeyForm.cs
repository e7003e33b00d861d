/*
 * A hidden, zero-opacity window turns up to four configured shortcuts (dictate, translate, game
 * chat, agent) into events. Register picks a route for each binding: the Win32 RegisterHotKey
 * call, which delivers WM_HOTKEY to WndProc, or one shared low-level keyboard hook whose callback
 * feeds key events to HotkeyChordTracker instances or to dedicated Ctrl+Win handling. Hook-side
 * presses and releases are queued with BeginInvoke, and 50 ms timers poll physical key state to
 * end chords whose key-up the hook missed. Register first calls UnregisterCurrent, which resets
 * every flag, tracker and timer; Dispose calls it too. Release events exist only for dictate and
 * game chat, and fire only when HoldModeEnabled is set.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using VoiceInput.Core;

namespace VoiceInput.Windows;

internal sealed class HotkeyForm : Form
{
    /// <summary>
    /// WH_KEYBOARD_LL, the hook type passed to SetWindowsHookEx so the callback sees every keyboard
    /// event system-wide.
    /// </summary>
    private const int WhKeyboardLowLevel = 13;
    /// <summary>
    /// WM_HOTKEY, posted to this window when a shortcut registered with RegisterHotKey fires; its
    /// WParam carries one of the ids below.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// The hook receives one of these four messages per key event; the system variants are treated
    /// the same as the plain ones.
    /// </summary>
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSystemKeyDown = 0x0104;
    private const int WmSystemKeyUp = 0x0105;

    /// <summary>
    /// Ids passed to RegisterHotKey and matched in WndProc; each must be unique per window.
    /// </summary>
    private const int TranscriptionHotkeyId = 1;
    private const int TranslationHotkeyId = 2;
    private const int GameChatHotkeyId = 3;
    private const int AgentHotkeyId = 4;

    /// <summary>
    /// Generic VK_CONTROL; HandleCtrlWinHook also accepts the left and right Control codes 162 and
    /// 163.
    /// </summary>
    private const uint VirtualKeyControl = 0x11;
    private const uint VirtualKeyLeftWindows = 0x5B;
    private const uint VirtualKeyRightWindows = 0x5C;
    private static readonly TimeSpan MinHoldBeforeRelease = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Pressed events exist for all four shortcuts; Released events only for dictate and game chat,
    /// raised in hold mode.
    /// </summary>
    public event Action? TranscriptionHotkeyPressed;
    public event Action? TranscriptionHotkeyReleased;
    public event Action? TranslationHotkeyPressed;
    public event Action? GameChatHotkeyPressed;
    public event Action? GameChatHotkeyReleased;
    public event Action? AgentHotkeyPressed;

    /// <summary>
    /// Chosen once per Register call and read by the hook callback and the release timer; None
    /// between UnregisterCurrent and the next Register.
    /// </summary>
    private enum TranscriptionMode
    {
        None,
        CtrlWinHook,
        RegisteredHotKey,
        ChordHook
    }

    /// <summary>
    /// Set only when RegisterHotKey accepted the dictate binding, so UnregisterCurrent knows
    /// whether to call UnregisterHotKey.
    /// </summary>
    private bool _isTranscriptionPrimaryRegistered;
    /// <summary>
    /// True from the key-down that completes Ctrl+Win until ReleaseChord; a fresh first press of
    /// either key resets it.
    /// </summary>
    private bool _isCtrlWindowsActive;
    /// <summary>
    /// True when Control completed the chord, so the system already saw the Windows key go down
    /// and must see it go up too.
    /// </summary>
    private bool _isWindowsDownPassedThrough;
    /// <summary>
    /// Control state as seen by the hook; it is combined with GetAsyncKeyState, so a Control
    /// pressed before the hook saw it still counts.
    /// </summary>
    private bool _isControlHeld;
    /// <summary>
    /// Static bitmask of Windows keys the hook has seen down: bit 1 is left, bit 2 is right. It is
    /// static so the static IsWindowsKeyHeld can read it.
    /// </summary>
    private static int _heldWindowsKeys;
    /// <summary>
    /// Polls every 50 ms while a dictate chord is active, so the chord ends even when its key-up
    /// never reached the hook.
    /// </summary>
    private readonly System.Windows.Forms.Timer _chordReleaseTimer;
    /// <summary>
    /// Kept in a field so the delegate stays alive for as long as native code holds the hook
    /// pointer to it.
    /// </summary>
    private readonly LowLevelKeyboardProc _keyboardHookCallback;
    /// <summary>
    /// Hook handle; zero when no binding needed the hook or when SetWindowsHookEx failed.
    /// </summary>
    private nint _keyboardHook;
    private TranscriptionMode _mode = TranscriptionMode.None;

    /// <summary>Transcription chord tracker (hold mode, or a chord RegisterHotKey cannot take).</summary>
    private HotkeyChordTracker? _chord;

    private bool _holdChordActive;
    private bool _holdPressedFired;
    /// <summary>
    /// True only when dictate uses the hook and the hook was actually installed.
    /// </summary>
    private bool _isTranscriptionHooked;

    /// <summary>Settings may disable hold (toggle mode). LL hook uses normal chords when RegisterHotKey rejects.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HoldModeEnabled { get; set; }

    public bool IsTranscriptionRegistered => _isTranscriptionPrimaryRegistered || _isTranscriptionHooked;

    private HotkeyBinding _binding = HotkeyBinding.Default;
    private DateTime _holdChordStartedUtc = DateTime.MinValue;

    private HotkeyBinding _translateBinding = HotkeyBinding.DefaultTranslate;
    private HotkeyChordTracker? _translateChord;
    private readonly System.Windows.Forms.Timer _translateSyncTimer;
    private bool _isTranslationRegisteredHotKey;
    public bool IsTranslationRegistered { get; private set; }

    private HotkeyBinding? _gameChatBinding;
    private HotkeyChordTracker? _gameChatChord;
    private readonly System.Windows.Forms.Timer _gameChatSyncTimer;
    private bool _isGameChatRegisteredHotKey;
    public bool IsGameChatRegistered { get; private set; }
    private bool _gameChatHoldActive;
    private bool _gameChatHoldPressedFired;
    private DateTime _gameChatHoldStartedUtc = DateTime.MinValue;

    private HotkeyBinding? _agentBinding;
    private HotkeyChordTracker? _agentChord;
    private readonly System.Windows.Forms.Timer _agentSyncTimer;
    private bool _isAgentRegisteredHotKey;
    public bool IsAgentRegistered { get; private set; }

    /// <summary>
    /// WinForms timers tick on this form's thread, so the Sync methods run there rather than inside
    /// the hook callback.
    /// </summary>
    public HotkeyForm()
    {
        _keyboardHookCallback = KeyboardHookCallback;
        _chordReleaseTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _chordReleaseTimer.Tick += (_, _) => ReleaseChordIfBroken();

        _translateSyncTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _translateSyncTimer.Tick += (_, _) => SyncTranslateChord();

        _gameChatSyncTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _gameChatSyncTimer.Tick += (_, _) => SyncGameChatChord();

        _agentSyncTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _agentSyncTimer.Tick += (_, _) => SyncAgentChord();

        // The window is never seen: no taskbar entry, no border, fully transparent. It only exists
        // to own a handle for RegisterHotKey and BeginInvoke.
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Opacity = 0;
    }

    /// <summary>
    /// Rebinds all shortcuts. For example, with HoldModeEnabled set, even a dictate binding that
    /// RegisterHotKey could take goes to ChordHook, because WM_HOTKEY reports no key-up and hold
    /// mode needs one. Register can be called again to replace the current bindings.
    /// </summary>
    public void Register(HotkeyBinding transcription,
        HotkeyBinding translation,
        HotkeyBinding? gameChat = null,
        HotkeyBinding? agent = null)
    {
        // UnregisterCurrent clears _agentBinding and _gameChatBinding, so the new bindings are
        // stored only after it runs.
        UnregisterCurrent();
        _agentBinding = agent;

        _binding = transcription;
        _translateBinding = translation;
        _gameChatBinding = gameChat;

        // Reading Handle creates the window; RegisterHotKey and BeginInvoke need a real handle.
        if (!IsHandleCreated)
            _ = Handle;

        // Ctrl+Win always goes through the dedicated hook path, whatever HoldModeEnabled is.
        if (transcription.IsCtrlWin)
        {
            _mode = TranscriptionMode.CtrlWinHook;
        }
        else if (HoldModeEnabled || !transcription.CanUseRegisterHotKey)
        {
            _mode = TranscriptionMode.ChordHook;
            _chord = new HotkeyChordTracker(transcription);
        }
        else
        {
            _mode = TranscriptionMode.RegisteredHotKey;
        }

        // Translation has no hold behaviour, so it uses the hook only when RegisterHotKey cannot
        // express the binding.
        var translateNeedsChord = !translation.CanUseRegisterHotKey;
        if (translateNeedsChord)
            _translateChord = new HotkeyChordTracker(translation);

        var gameChatNeedsChord = false;
        if (gameChat is not null)
        {
            // Game chat follows the same rule as dictate: hold mode, or a binding RegisterHotKey
            // rejects, sends it through the hook.
            gameChatNeedsChord = HoldModeEnabled || !gameChat.CanUseRegisterHotKey;
            if (gameChatNeedsChord)
                _gameChatChord = new HotkeyChordTracker(gameChat);
        }

        var agentNeedsChord = agent is not null && !agent.CanUseRegisterHotKey;
        if (agentNeedsChord)
            _agentChord = new HotkeyChordTracker(agent!);

        var transcriptionNeedsHook = _mode is TranscriptionMode.CtrlWinHook or TranscriptionMode.ChordHook;
        // One hook serves every binding and is installed only if at least one of them needs it. A
        // thread id of 0 with this module's handle makes it a global low-level hook.
        if (transcriptionNeedsHook || translateNeedsChord || gameChatNeedsChord || agentNeedsChord)
        {
            _keyboardHook = SetWindowsHookEx(
                WhKeyboardLowLevel,
                _keyboardHookCallback,
                GetModuleHandle(null),
                0);
            // If SetWindowsHookEx fails, the handle stays zero and each hook-based binding reports
            // itself as not registered.
            _isTranscriptionHooked = transcriptionNeedsHook && _keyboardHook != IntPtr.Zero;
        }

        if (!transcriptionNeedsHook)
        {
            // MOD_NOREPEAT keeps a held key from raising a WM_HOTKEY for every auto-repeat.
            _isTranscriptionPrimaryRegistered = RegisterHotKey(
                Handle,
                TranscriptionHotkeyId,
                (uint)(transcription.ModifierMask | HotkeyPresets.ModNoRepeat),
                (uint)transcription.SingleNormalKey);
        }

        if (translateNeedsChord)
        {
            // A chord-based binding counts as registered exactly when the shared hook was
            // installed.
            IsTranslationRegistered = _keyboardHook != IntPtr.Zero;
        }
        else
        {
            _isTranslationRegisteredHotKey = RegisterHotKey(
                Handle,
                TranslationHotkeyId,
                (uint)(translation.ModifierMask | HotkeyPresets.ModNoRepeat),
                (uint)translation.SingleNormalKey);
            IsTranslationRegistered = _isTranslationRegisteredHotKey;
        }

        if (gameChat is null)
        {
            IsGameChatRegistered = false;
        }
        else if (gameChatNeedsChord)
        {
            IsGameChatRegistered = _keyboardHook != IntPtr.Zero;
        }
        else
        {
            _isGameChatRegisteredHotKey = RegisterHotKey(
                Handle,
                GameChatHotkeyId,
                (uint)(gameChat.ModifierMask | HotkeyPresets.ModNoRepeat),
                (uint)gameChat.SingleNormalKey);
            IsGameChatRegistered = _isGameChatRegisteredHotKey;
        }

        if (agent is null)
        {
            IsAgentRegistered = false;
        }
        else if (agentNeedsChord)
        {
            IsAgentRegistered = _keyboardHook != IntPtr.Zero;
        }
        else
        {
            _isAgentRegisteredHotKey = RegisterHotKey(
                Handle,
                AgentHotkeyId,
                (uint)(agent.ModifierMask | HotkeyPresets.ModNoRepeat),
                (uint)agent.SingleNormalKey);
            IsAgentRegistered = _isAgentRegisteredHotKey;
        }

        // Each binding's route and success are written to the error log, which is the only record
        // of a failed registration.
        if (agent is not null)
        {
            AppErrorLog.Write(
                "Hotkey",
                $"Registered agent hotkey {agent.Label} via {(agentNeedsChord ? "ChordHook" : "RegisterHotKey")}, ok={IsAgentRegistered}");
        }

        AppErrorLog.Write(
            "Hotkey",
            $"Registered dictate hotkey {transcription.Label} via {_mode}{(HoldModeEnabled ? " (hold)" : " (toggle)")}, ok={IsTranscriptionRegistered}");
        AppErrorLog.Write(
            "Hotkey",
            $"Registered translate hotkey {translation.Label} via {(translateNeedsChord ? "ChordHook" : "RegisterHotKey")}, ok={IsTranslationRegistered}");
        if (gameChat is null)
        {
            AppErrorLog.Write("Hotkey", "Game chat keyboard unbound");
        }
        else
        {
            AppErrorLog.Write(
                "Hotkey",
                $"Registered game chat hotkey {gameChat.Label} via {(gameChatNeedsChord ? "ChordHook" : "RegisterHotKey")}{(HoldModeEnabled ? " (hold)" : " (toggle)")}, ok={IsGameChatRegistered}");
        }
    }

    /// <summary>
    /// Handles only the RegisterHotKey route, so it raises Pressed events only. Each matched id
    /// returns early; every other message goes to the base window procedure.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey)
        {
            var hotkeyId = m.WParam.ToInt32();
            if (hotkeyId == TranscriptionHotkeyId)
            {
                AppErrorLog.Write("Hotkey", "Dictate pressed (" + _binding.Label + ", RegisterHotKey)");
                TranscriptionHotkeyPressed?.Invoke();
                return;
            }

            if (hotkeyId == TranslationHotkeyId)
            {
                AppErrorLog.Write("Hotkey", "Translate pressed (" + _translateBinding.Label + ", RegisterHotKey)");
                TranslationHotkeyPressed?.Invoke();
                return;
            }

            if (hotkeyId == GameChatHotkeyId)
            {
                AppErrorLog.Write("Hotkey", "Game chat pressed (" + (_gameChatBinding?.Label ?? "?") + ", RegisterHotKey)");
                GameChatHotkeyPressed?.Invoke();
                return;
            }

            if (hotkeyId == AgentHotkeyId)
            {
                AppErrorLog.Write("Hotkey", "Agent pressed (" + (_agentBinding?.Label ?? "?") + ", RegisterHotKey)");
                AgentHotkeyPressed?.Invoke();
                return;
            }
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Low-level hook callback. A negative code must be passed straight on. Otherwise every active
    /// handler sees the event, and their swallow results are ORed. Returning 1 stops the key from
    /// reaching other hooks and applications; any other case is forwarded with CallNextHookEx.
    /// </summary>
    private nint KeyboardHookCallback(int code, nint message, nint data)
    {
        if (code < 0)
            return CallNextHookEx(_keyboardHook, code, message, data);

        // data points to the KBDLLHOOKSTRUCT that LowLevelKeyboardInput mirrors.
        var keyboardInput = Marshal.PtrToStructure<LowLevelKeyboardInput>(data);
        var messageId = message.ToInt32();
        var isKeyDown = messageId is WmKeyDown or WmSystemKeyDown;
        var isKeyUp = messageId is WmKeyUp or WmSystemKeyUp;

        var swallow = false;

        // Handlers run in a fixed order and all of them run even after an earlier one chose to
        // swallow, so each tracker keeps its own key state current.
        if (_translateChord is not null && (isKeyDown || isKeyUp))
            swallow |= HandleTranslateChord(keyboardInput, isKeyDown);

        if (_gameChatChord is not null && (isKeyDown || isKeyUp))
            swallow |= HandleGameChatChord(keyboardInput, isKeyDown);

        if (_agentChord is not null && (isKeyDown || isKeyUp))
            swallow |= HandleAgentChord(keyboardInput, isKeyDown);

        if (_mode == TranscriptionMode.CtrlWinHook)
        {
            swallow |= HandleCtrlWinHook(keyboardInput, isKeyDown, isKeyUp);
        }
        else if (_mode == TranscriptionMode.ChordHook && (isKeyDown || isKeyUp))
        {
            swallow |= HandleChordHook(keyboardInput, isKeyDown);
        }

        if (!swallow)
            return CallNextHookEx(_keyboardHook, code, message, data);

        return new nint(1);
    }

    /// <summary>
    /// Feeds one key event to the translation tracker. On Pressed it starts the sync timer and
    /// raises the event; a release, or a tracker that went inactive, stops polling.
    /// </summary>
    private bool HandleTranslateChord(LowLevelKeyboardInput input, bool isKeyDown)
    {
        var tracker = _translateChord;
        if (tracker is null)
            return false;

        var outcome = tracker.OnKey(
            (int)input.VirtualKeyCode,
            isKeyDown,
            IsBoundKeyPhysicallyDown);

        if (outcome.Event == HotkeyChordEvent.Pressed)
        {
            _translateSyncTimer.Start();
            FireTranslationPressed();
        }
        else if (outcome.Event == HotkeyChordEvent.Released || !tracker.Active)
        {
            _translateSyncTimer.Stop();
        }

        return outcome.Swallow;
    }

    /// <summary>
    /// Timer tick: lets the tracker compare its state with the physical keys, then stops polling
    /// once the chord is no longer active.
    /// </summary>
    private void SyncTranslateChord()
    {
        var tracker = _translateChord;
        if (tracker is null)
        {
            _translateSyncTimer.Stop();
            return;
        }

        tracker.Sync(IsBoundKeyPhysicallyDown);
        if (!tracker.Active)
            _translateSyncTimer.Stop();
    }

    /// <summary>
    /// BeginInvoke throws InvalidOperationException once the handle is gone; the press is then
    /// dropped.
    /// </summary>
    private void FireTranslationPressed()
    {
        AppErrorLog.Write("Hotkey", "Translate pressed (" + _translateBinding.Label + ", ChordHook)");
        try
        {
            BeginInvoke(() => TranslationHotkeyPressed?.Invoke());
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Same flow as translation; the agent shortcut raises no release event.
    /// </summary>
    private bool HandleAgentChord(LowLevelKeyboardInput input, bool isKeyDown)
    {
        var tracker = _agentChord;
        if (tracker is null)
            return false;

        var outcome = tracker.OnKey(
            (int)input.VirtualKeyCode,
            isKeyDown,
            IsBoundKeyPhysicallyDown);

        if (outcome.Event == HotkeyChordEvent.Pressed)
        {
            _agentSyncTimer.Start();
            AppErrorLog.Write("Hotkey", "Agent pressed (" + (_agentBinding?.Label ?? "?") + ", ChordHook)");
            try
            {
                BeginInvoke(() => AgentHotkeyPressed?.Invoke());
            }
            catch (InvalidOperationException)
            {
            }
        }
        else if (outcome.Event == HotkeyChordEvent.Released || !tracker.Active)
        {
            _agentSyncTimer.Stop();
        }

        return outcome.Swallow;
    }

    private void SyncAgentChord()
    {
        var tracker = _agentChord;
        if (tracker is null)
        {
            _agentSyncTimer.Stop();
            return;
        }

        tracker.Sync(IsBoundKeyPhysicallyDown);
        if (!tracker.Active)
            _agentSyncTimer.Stop();
    }

    /// <summary>
    /// Like translation, but also tracks the hold state so a matching release can be raised when
    /// the chord ends.
    /// </summary>
    private bool HandleGameChatChord(LowLevelKeyboardInput input, bool isKeyDown)
    {
        var tracker = _gameChatChord;
        if (tracker is null)
            return false;

        var outcome = tracker.OnKey(
            (int)input.VirtualKeyCode,
            isKeyDown,
            IsBoundKeyPhysicallyDown);

        if (outcome.Event == HotkeyChordEvent.Pressed)
        {
            _gameChatHoldActive = true;
            _gameChatHoldPressedFired = true;
            _gameChatHoldStartedUtc = DateTime.UtcNow;
            _gameChatSyncTimer.Start();
            FireGameChatPressed();
        }
        else if (outcome.Event == HotkeyChordEvent.Released)
        {
            FireGameChatReleasedIfHeld();
            _gameChatHoldActive = false;
            _gameChatHoldPressedFired = false;
            _gameChatSyncTimer.Stop();
        }
        else if (!tracker.Active)
        {
            _gameChatSyncTimer.Stop();
        }

        return outcome.Swallow;
    }

    /// <summary>
    /// A chord ended through Sync, because its key-up was missed, still raises the game chat
    /// release.
    /// </summary>
    private void SyncGameChatChord()
    {
        var tracker = _gameChatChord;
        if (tracker is null)
        {
            _gameChatSyncTimer.Stop();
            return;
        }

        var outcome = tracker.Sync(IsBoundKeyPhysicallyDown);
        if (outcome.Event == HotkeyChordEvent.Released)
        {
            FireGameChatReleasedIfHeld();
            _gameChatHoldActive = false;
            _gameChatHoldPressedFired = false;
        }

        if (!tracker.Active)
            _gameChatSyncTimer.Stop();
    }

    private void FireGameChatPressed()
    {
        AppErrorLog.Write("Hotkey", "Game chat pressed (" + (_gameChatBinding?.Label ?? "?") + ", ChordHook)");
        try
        {
            BeginInvoke(() => GameChatHotkeyPressed?.Invoke());
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Raises the release only in hold mode and only after a press was seen, so a stray key-up
    /// produces nothing.
    /// </summary>
    private void FireGameChatReleasedIfHeld()
    {
        if (!HoldModeEnabled)
            return;

        if (!_gameChatHoldPressedFired && !_gameChatHoldActive)
            return;

        AppErrorLog.Write("Hotkey", "Game chat released (" + (_gameChatBinding?.Label ?? "?") + ", ChordHook)");
        try
        {
            BeginInvoke(() => GameChatHotkeyReleased?.Invoke());
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Tracks Control and Windows together. Example: Win down first passes through, because Control
    /// is not down yet. Ctrl down then starts the chord with _isWindowsDownPassedThrough true, and
    /// the later Win up also passes, so the system sees a matching pair. In the reverse order, Ctrl
    /// then Win, the Win down is swallowed and so is its Win up.
    /// </summary>
    private bool HandleCtrlWinHook(LowLevelKeyboardInput input, bool isKeyDown, bool isKeyUp)
    {
        var virtualKey = input.VirtualKeyCode;
        var isWindowsKey = virtualKey is VirtualKeyLeftWindows or VirtualKeyRightWindows;
        // 162 and 163 are the left and right Control codes.
        var isControlKey = virtualKey is VirtualKeyControl or 162 or 163;

        if (!isWindowsKey && !isControlKey)
            return false;

        // Earlier state is captured before this event updates it, so only the first press of a key
        // (not an auto-repeat) resets an old chord.
        var wasWindowsHeld = _heldWindowsKeys != 0;
        var wasControlHeld = _isControlHeld;

        if (isWindowsKey)
        {
            TrackWindowsKey(virtualKey, isKeyDown, isKeyUp);
            if (isKeyDown && !wasWindowsHeld)
                _isCtrlWindowsActive = false;
        }
        else
        {
            if (isKeyDown)
            {
                if (!wasControlHeld)
                    _isCtrlWindowsActive = false;
                _isControlHeld = true;
            }
            else if (isKeyUp)
            {
                _isControlHeld = false;
            }
        }

        // The hook's own state is ORed with the asynchronous key state, so a key counts if either
        // source says it is down.
        var controlIsDown = _isControlHeld || IsVirtualKeyDown(VirtualKeyControl);
        var windowsIsDown = _heldWindowsKeys != 0 || IsWindowsPhysicallyDown();

        if (!controlIsDown || !windowsIsDown)
        {
            var wasActive = _isCtrlWindowsActive;
            ReleaseChord();
            // The Windows key-up is swallowed only when it ends an active chord whose Windows
            // key-down was swallowed too, so the Start menu does not open after dictation; a plain
            // Windows tap, or a Windows key pressed before Control, still passes through.
            return isWindowsKey && wasActive && !_isWindowsDownPassedThrough;
        }

        // Only the first key-down with both keys held starts the chord; repeats while active fire
        // nothing.
        if (isKeyDown && !_isCtrlWindowsActive)
        {
            _isCtrlWindowsActive = true;
            // If Control completed the chord, the Windows key-down has already reached the system.
            _isWindowsDownPassedThrough = !isWindowsKey;
            _holdChordStartedUtc = DateTime.UtcNow;
            _holdPressedFired = true;
            _chordReleaseTimer.Start();
            FireTranscriptionPressed();
        }

        // While the chord holds, Windows key events are swallowed and Control events pass through.
        return isWindowsKey;
    }

    /// <summary>
    /// The tracker decides both the event and whether to swallow; DispatchChord turns Pressed and
    /// Released into dictate events.
    /// </summary>
    private bool HandleChordHook(LowLevelKeyboardInput input, bool isKeyDown)
    {
        var tracker = _chord;
        if (tracker is null)
            return false;

        var outcome = tracker.OnKey(
            (int)input.VirtualKeyCode,
            isKeyDown,
            IsBoundKeyPhysicallyDown);

        DispatchChord(outcome);
        return outcome.Swallow;
    }

    /// <summary>
    /// Any event other than Pressed or Released is ignored here.
    /// </summary>
    private void DispatchChord(HotkeyChordOutcome outcome)
    {
        switch (outcome.Event)
        {
            case HotkeyChordEvent.Pressed:
                _holdChordActive = true;
                _holdPressedFired = true;
                _holdChordStartedUtc = DateTime.UtcNow;
                _chordReleaseTimer.Start();
                FireTranscriptionPressed();
                break;
            case HotkeyChordEvent.Released:
                FireTranscriptionReleasedIfHeld();
                _holdChordActive = false;
                _holdPressedFired = false;
                _chordReleaseTimer.Stop();
                break;
        }
    }

    /// <summary>
    /// The left Windows code stands for either Windows key, so a binding that records left Win also
    /// matches right Win.
    /// </summary>
    private static bool IsBoundKeyPhysicallyDown(int normalizedVk) =>
        normalizedVk == HotkeyPresets.VkLeftWin
            ? IsWindowsPhysicallyDown()
            : IsVirtualKeyDown((uint)normalizedVk);

    private void FireTranscriptionPressed()
    {
        AppErrorLog.Write("Hotkey", "Dictate pressed (" + _binding.Label + ", " + _mode + ")");
        try
        {
            BeginInvoke(() => TranscriptionHotkeyPressed?.Invoke());
        }
        catch (InvalidOperationException)
        {
            // Form may be disposed during shutdown.
        }
    }

    /// <summary>
    /// Releases are raised only in hold mode, and only if a press is on record by one of the three
    /// flags; in toggle mode only Pressed events go out.
    /// </summary>
    private void FireTranscriptionReleasedIfHeld()
    {
        if (!HoldModeEnabled)
            return;

        if (!_holdPressedFired && !_isCtrlWindowsActive && !_holdChordActive)
            return;

        AppErrorLog.Write("Hotkey", "Dictate released (" + _binding.Label + ", " + _mode + ")");
        try
        {
            BeginInvoke(() => TranscriptionHotkeyReleased?.Invoke());
        }
        catch (InvalidOperationException)
        {
            // Form may be disposed during shutdown.
        }
    }

    /// <summary>
    /// Timer tick. In ChordHook mode the tracker re-checks the physical keys, which can yield a
    /// Released, and polling stops once the chord is inactive. In CtrlWin mode the chord ends as
    /// soon as either key is no longer down by both sources.
    /// </summary>
    private void ReleaseChordIfBroken()
    {
        if (_mode == TranscriptionMode.ChordHook)
        {
            if (_chord is not null)
                DispatchChord(_chord.Sync(IsBoundKeyPhysicallyDown));

            if (_chord is null || !_chord.Active)
                _chordReleaseTimer.Stop();
            return;
        }

        if (_mode != TranscriptionMode.CtrlWinHook)
            return;

        var controlIsDown = _isControlHeld || IsVirtualKeyDown(VirtualKeyControl);
        var windowsIsDown = _heldWindowsKeys != 0 || IsWindowsPhysicallyDown();

        if (controlIsDown && windowsIsDown)
            return;

        ReleaseChord();
    }

    private void ReleaseChord()
    {
        // The active flag is read before it is cleared, because it decides whether a release is
        // raised.
        var wasActive = _isCtrlWindowsActive;
        _chordReleaseTimer.Stop();
        _isCtrlWindowsActive = false;

        // _isControlHeld is cleared only when Control is also physically up, so a chord broken by
        // the Windows key alone still sees Control held.
        if (!IsVirtualKeyDown(VirtualKeyControl))
            _isControlHeld = false;

        // Setting _holdPressedFired makes sure FireTranscriptionReleasedIfHeld passes its guard
        // for an active Ctrl+Win chord.
        if (wasActive && HoldModeEnabled)
        {
            _holdChordStartedUtc = _holdChordStartedUtc == DateTime.MinValue ? DateTime.UtcNow : _holdChordStartedUtc;
            _holdPressedFired = true;
            FireTranscriptionReleasedIfHeld();
        }
    }

    private static bool IsWindowsPhysicallyDown() =>
        IsVirtualKeyDown(VirtualKeyLeftWindows) || IsVirtualKeyDown(VirtualKeyRightWindows);

    /// <summary>
    /// True only for a Windows key code whose bit the hook has recorded; for example, the right
    /// Windows key checks bit 2. Any other key returns false.
    /// </summary>
    public static bool IsWindowsKeyHeld(int virtualKey) =>
        (virtualKey is HotkeyPresets.VkLeftWin or HotkeyPresets.VkRightWin
         && (_heldWindowsKeys & (virtualKey == HotkeyPresets.VkRightWin ? 2 : 1)) != 0);

    /// <summary>
    /// Keeps _heldWindowsKeys in step with hook events; a code that is not a Windows key leaves it
    /// unchanged.
    /// </summary>
    private static void TrackWindowsKey(uint virtualKey, bool isKeyDown, bool isKeyUp)
    {
        var flag = virtualKey switch
        {
            HotkeyPresets.VkLeftWin => 1,
            HotkeyPresets.VkRightWin => 2,
            _ => 0
        };
        if (flag == 0)
            return;

        if (isKeyDown)
            _heldWindowsKeys |= flag;
        else if (isKeyUp)
            _heldWindowsKeys &= ~flag;
    }

    /// <summary>
    /// The high bit 0x8000 of GetAsyncKeyState means the key is down at the moment of the call.
    /// </summary>
    private static bool IsVirtualKeyDown(uint virtualKey) =>
        (GetAsyncKeyState((int)virtualKey) & 0x8000) != 0;

    /// <summary>
    /// Undoes Register. Hotkeys are unregistered only if the handle exists and the registration
    /// succeeded, the hook is removed, and every tracker, timer, binding and flag returns to its
    /// idle value. The static Windows-key mask is reset too.
    /// </summary>
    private void UnregisterCurrent()
    {
        if (IsHandleCreated)
        {
            if (_isTranscriptionPrimaryRegistered)
                UnregisterHotKey(Handle, TranscriptionHotkeyId);
            if (_isTranslationRegisteredHotKey)
                UnregisterHotKey(Handle, TranslationHotkeyId);
            if (_isGameChatRegisteredHotKey)
                UnregisterHotKey(Handle, GameChatHotkeyId);
            if (_isAgentRegisteredHotKey)
                UnregisterHotKey(Handle, AgentHotkeyId);
        }

        if (_keyboardHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_keyboardHook);
            _keyboardHook = IntPtr.Zero;
        }

        _chordReleaseTimer.Stop();
        _chord = null;

        _translateChord = null;
        _translateSyncTimer.Stop();
        _isTranslationRegisteredHotKey = false;

        _gameChatChord = null;
        _gameChatSyncTimer.Stop();
        _isGameChatRegisteredHotKey = false;
        _gameChatBinding = null;

        _agentChord = null;
        _agentSyncTimer.Stop();
        _agentBinding = null;
        _isAgentRegisteredHotKey = false;
        IsAgentRegistered = false;

        _isTranscriptionHooked = false;
        _mode = TranscriptionMode.None;
        _isTranscriptionPrimaryRegistered = false;
        _isCtrlWindowsActive = false;
        _isControlHeld = false;
        _heldWindowsKeys = 0;
        _holdChordActive = false;
        _holdPressedFired = false;
        _holdChordStartedUtc = DateTime.MinValue;
        _gameChatHoldActive = false;
        _gameChatHoldPressedFired = false;
        _gameChatHoldStartedUtc = DateTime.MinValue;
        IsTranslationRegistered = false;
        IsGameChatRegistered = false;
    }

    /// <summary>
    /// Unregistering before the base dispose releases the hotkeys and the global hook while the
    /// handle is still valid.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            UnregisterCurrent();

        base.Dispose(disposing);
    }

    /// <summary>
    /// Field order and sizes must match KBDLLHOOKSTRUCT for PtrToStructure to read it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LowLevelKeyboardInput
    {
        public uint VirtualKeyCode;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    private delegate nint LowLevelKeyboardProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// A null name returns the handle of the current process's executable, which is passed to
    /// SetWindowsHookEx.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? moduleName);
}
