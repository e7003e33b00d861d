using System.Text;
using System.Timers;
using VoiceInput.Core;
using Windows.Gaming.Input;

namespace VoiceInput.Windows;

/// <summary>
/// Polls the configured gamepad buttons on a background thread (HID, XInput or Windows.Gaming.Input).
/// Events are posted to the captured synchronization context; all mutable state is guarded by a private lock.
/// </summary>
internal sealed class GamepadDictateWatcher : IDisposable
{
    private static readonly TimeSpan HintInterval = TimeSpan.FromMilliseconds(100);
    private const int RawReadFailStreakRetryEvery = 5;
    private const int ResolverResetAfterFailedReads = 3;

    private readonly object _gate = new();
    private readonly System.Timers.Timer _timer;
    private Thread? _pollThread;
    private int _rawReadFailStreak;
    /// <summary>
    /// Direct HID reader for the selected device. Opened when <see cref="_backend"/> is
    /// <see cref="GamepadDeviceBackend.Hid"/>.
    /// </summary>
    private readonly JoyConHidReader _hid = new();
    /// <summary>The other Joy-Con of a pair, merged into the primary reading when open.</summary>
    private readonly JoyConHidReader _hidPartner = new();
    private DateTime _lastPartnerAttemptUtc = DateTime.MinValue;
    private bool _partnerScanRunning;
    private readonly SynchronizationContext? _ui;
    private bool _featureOn;
    private bool _holdMode;
    private uint _xinputUser;
    private string _deviceId = "";
    private GamepadDeviceBackend _backend = GamepadDeviceBackend.Hid;
    private int _hidVendorId = 0x057E;
    private int _hidProductId = 0x2006;
    private string _hidPathHash = "";
    private string _rawNonRoamableId = "";
    private RawGameController? _cachedRawPad;
    private string _cachedRawId = "";
    private DateTime _rawCacheUtc = DateTime.MinValue;
    private GamepadChord _dictate = GamepadChord.None;
    private GamepadChord _confirm = GamepadChord.None;
    private GamepadChord _gameChat = GamepadChord.None;
    private GamepadChord _cancel = GamepadChord.None;
    private readonly GamepadChordResolver _resolver = new();
    private bool _binding;
    private GamepadBindSlot _bindSlot;
    private bool _paused;
    private bool _disposed;
    private DateTime _lastOpenAttemptUtc = DateTime.MinValue;
    private HashSet<int>? _baselineButtonsDown;
    // Button indices pressed during the current capture gesture, in press order (max 3).
    private readonly List<int> _captureOrder = new();
    private bool _captureOverflow;
    // Slots (other than the one being rebound) already holding a chord, as passed in by
    // the caller. Null means the capture is checked against this watcher's own bindings.
    private Dictionary<GamepadBindSlot, GamepadChord>? _captureTaken;
    private DateTime _lastHintUtc = DateTime.MinValue;

    public event Action? ToggleRequested;
    public event Action? ConfirmRequested;
    public event Action? GameChatRequested;
    public event Action? CancelRequested;
    public event Action? DictateReleased;
    public event Action? GameChatReleased;
    public event Action<GamepadBindSlot, GamepadChord, string>? ButtonCaptured;
    public event Action<string>? BindStatusChanged;

    public GamepadDictateWatcher()
    {
        // The context is captured here, so the watcher must be built on the thread that should
        // receive events.
        _ui = SynchronizationContext.Current;
        _timer = new System.Timers.Timer(8) { AutoReset = true, Enabled = false };
        _timer.Elapsed += (_, _) => Poll();
    }

    public void ResyncEdges()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _resolver.ResyncAfterSession();
            UpdateTimer_NoLock();
        }
    }

    public void Apply(AppSettings settings)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _featureOn = settings.GamepadDictateEnabled;
            _holdMode = settings.DictateActivationMode == DictateActivationMode.Hold;
            _dictate = GamepadChord.FromSettings(settings.GamepadButtonIndex, settings.GamepadButtonModifiers);
            _confirm = GamepadChord.FromSettings(settings.GamepadConfirmButtonIndex, settings.GamepadConfirmButtonModifiers);
            _gameChat = GamepadChord.FromSettings(settings.GamepadGameChatButtonIndex, settings.GamepadGameChatButtonModifiers);
            _cancel = GamepadChord.FromSettings(settings.GamepadCancelButtonIndex, settings.GamepadCancelButtonModifiers);
            ParseDeviceId_NoLock(settings.GamepadDeviceId ?? "");
            ConfigureResolver_NoLock();
            // Keep the HID reader live while the binding capture runs so it never misses a
            // press just because its own slot's bind isn't complete yet.
            bool keepReading = _featureOn && (AnyBound_NoLock() || _binding);
            if (keepReading)
                EnsureDevice_NoLock(force: false);
            else
            {
                _hid.Close();
                _hidPartner.Close();
            }
            // Seeding only reads the pad when something is bound; otherwise it seeds an empty
            // reading.
            SeedFromLive_NoLock(read: _featureOn && AnyBound_NoLock());
            UpdateTimer_NoLock();
        }
    }

    /// <summary>Changes which controller is polled (e.g. Refresh) without recapturing bindings.</summary>
    public void SetSelectedDevice(string? deviceId)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ParseDeviceId_NoLock(deviceId ?? "");
            _hid.Close();
            _hidPartner.Close();
            _lastPartnerAttemptUtc = DateTime.MinValue;
            EnsureDevice_NoLock(force: true);
            // After a device switch every button is treated as down, so chords held on the new pad
            // do not fire until released.
            _resolver.MarkAllDown();
            UpdateTimer_NoLock();
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _paused = paused;
            if (paused)
            {
                // Pausing marks everything down, so a chord still held on resume needs a release
                // before it fires.
                _resolver.MarkAllDown();
            }
            else if (_featureOn)
            {
                EnsureDevice_NoLock(force: false);
                SeedFromLive_NoLock(read: AnyBound_NoLock());
            }
            UpdateTimer_NoLock();
        }
    }

    public void BeginBindCapture(GamepadBindSlot slot, IReadOnlyDictionary<GamepadBindSlot, GamepadChord>? otherBinds = null)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _binding = true;
            _bindSlot = slot;
            _lastHintUtc = DateTime.MinValue;
            _captureOrder.Clear();
            _captureOverflow = false;
            // The caller's map is copied so later changes to it cannot affect the capture in
            // progress.
            _captureTaken = otherBinds == null
                ? null
                : new Dictionary<GamepadBindSlot, GamepadChord>(otherBinds);
            // Force a fresh device pick so a stale serialized id (e.g. after Windows renamed the pad) still binds.
            EnsureDevice_NoLock(force: true);
            // An empty baseline means buttons already held when Bind was clicked can join the
            // gesture.
            _baselineButtonsDown = new HashSet<int>();
            UpdateTimer_NoLock();
        }
        var slotName = slot switch
        {
            GamepadBindSlot.Confirm => "confirm (Enter)",
            GamepadBindSlot.GameChat => "game chat",
            GamepadBindSlot.Cancel => "cancel (Esc)",
            _ => "dictate",
        };
        // The status is raised on the calling thread, after the lock is released.
        BindStatusChanged?.Invoke($"Press a button (or hold a combo like LB + A) for {slotName}, then release...");
    }

    public void CancelBindCapture()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _binding = false;
            _baselineButtonsDown = null;
            _captureOrder.Clear();
            _captureOverflow = false;
            _captureTaken = null;
            // The capture opened the device; close it when nothing else needs it.
            bool shouldKeepHid = _featureOn && AnyBound_NoLock();
            if (!shouldKeepHid)
            {
                _hid.Close();
                _hidPartner.Close();
            }
            SeedFromLive_NoLock(read: shouldKeepHid);
            UpdateTimer_NoLock();
        }
    }

    private void ParseDeviceId_NoLock(string deviceId)
    {
        _deviceId = deviceId ?? "";
        _backend = GamepadDeviceBackend.Hid;
        // Defaults: Nintendo Joy-Con (L). Overridden below when the selected
        // entry is a specific HID device.
        _hidVendorId = 0x057E;
        _hidProductId = 0x2006;
        _hidPathHash = "";
        _rawNonRoamableId = "";
        _xinputUser = 0;
        _cachedRawPad = null;
        _cachedRawId = "";
        if (string.IsNullOrWhiteSpace(_deviceId))
            return; // stay on HID backend with the default Joy-Con
        if (_deviceId.StartsWith("xinput:", StringComparison.OrdinalIgnoreCase))
        {
            _backend = GamepadDeviceBackend.XInput;
            _rawNonRoamableId = "";
            // A missing or unparsable user number falls back to user 0.
            if (!uint.TryParse(_deviceId.Substring("xinput:".Length).Trim(), out _xinputUser))
                _xinputUser = 0;
        }
        else if (_deviceId.StartsWith("raw:", StringComparison.OrdinalIgnoreCase))
        {
            _backend = GamepadDeviceBackend.RawGameController;
            _rawNonRoamableId = GamepadDeviceCatalog.SanitizeId(_deviceId.Substring(4));
            // Older builds sometimes persisted synthetic "raw:wgi/nrid/...045E..." ids.
            // If an XInput pad is connected, fall back to XInput for such ids.
            if (LooksLikeLegacyXboxRawId_NoLock(_rawNonRoamableId) && XInputReader.IsConnected(0))
            {
                _backend = GamepadDeviceBackend.XInput;
                // FirstOrDefault gives user 0 when the list is empty.
                _xinputUser = XInputReader.ListConnectedUsers().FirstOrDefault();
                _rawNonRoamableId = "";
                // The rewritten id is kept here, so later lookups treat the pad as XInput.
                _deviceId = "xinput:" + _xinputUser;
                _dictate = GamepadChord.None;
                _confirm = GamepadChord.None;
                _gameChat = GamepadChord.None;
                _cancel = GamepadChord.None;
                ConfigureResolver_NoLock();
            }
        }
        else if (_deviceId.StartsWith("hid:", StringComparison.OrdinalIgnoreCase))
        {
            _backend = GamepadDeviceBackend.Hid;
            // Format: "hid:VID:PID" or "hid:VID:PID:PATH8".
            var parts = _deviceId.Split(':');
            // A malformed "hid:" id keeps the default vendor and product ids instead of failing.
            if (parts.Length >= 3
                && int.TryParse(parts[1], System.Globalization.NumberStyles.HexNumber, null, out var vid)
                && int.TryParse(parts[2], System.Globalization.NumberStyles.HexNumber, null, out var pid))
            {
                _hidVendorId = vid;
                _hidProductId = pid;
                // The optional fourth part narrows the open to one device path when several share
                // VID and PID.
                if (parts.Length >= 4)
                    _hidPathHash = parts[3];
            }
        }
    }

    /// <summary>
    /// Opens the selected HID device (rate-limited unless <paramref name="force"/>) and,
    /// for a Joy-Con, looks for its partner.
    /// </summary>
    private void EnsureDevice_NoLock(bool force)
    {
        // Non-HID backends never use the partner reader, so it is closed.
        if (_backend != GamepadDeviceBackend.Hid)
        {
            _hidPartner.Close();
            return;
        }
        if (!_hid.IsOpen)
        {
            var now = DateTime.UtcNow;
            // Unforced opens are retried at most every 250 ms, because this runs on every read
            // while the device is missing.
            if (force || now - _lastOpenAttemptUtc >= TimeSpan.FromMilliseconds(250))
            {
                _lastOpenAttemptUtc = now;
                _hid.TryOpen(
                    _hidVendorId,
                    _hidProductId,
                    string.IsNullOrEmpty(_hidPathHash) ? null : _hidPathHash);
            }
        }
        // The partner check runs even when the primary was already open, so a newly attached other
        // half is picked up.
        EnsurePartner_NoLock(force);
    }

    private static bool IsJoyConPid(int pid)
    {
        return pid == 0x2006 || pid == 0x2007;
    }

    /// <summary>
    /// With a Joy-Con selected, opens another Joy-Con on a background task so both
    /// halves' buttons are read together. Rescans at most every 5 seconds unless forced.
    /// </summary>
    private void EnsurePartner_NoLock(bool force)
    {
        if (_hidVendorId != 0x057E || !IsJoyConPid(_hidProductId) || !_hid.IsOpen)
        {
            _hidPartner.Close();
            return;
        }
        string primaryPath = _hid.DevicePath;
        if (_hidPartner.IsOpen)
        {
            // A partner on a different path than the primary is kept as is; only a duplicate of
            // the primary is reopened.
            if (!string.Equals(_hidPartner.DevicePath, primaryPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The partner is the same device as the primary; reopen another one.
            _hidPartner.Close();
        }
        var now = DateTime.UtcNow;
        // At most one scan runs at a time, and unforced scans are spaced at least 5 seconds apart.
        if (_partnerScanRunning || (!force && now - _lastPartnerAttemptUtc < TimeSpan.FromSeconds(5)))
        {
            return;
        }
        _lastPartnerAttemptUtc = now;
        _partnerScanRunning = true;
        // The background task uses this local copy together with primaryPath captured now, not
        // whatever the fields hold when the task runs.
        var partner = _hidPartner;
        Task.Run(() =>
        {
            try
            {
                foreach (var device in HidSharp.DeviceList.Local.GetHidDevices(0x057E))
                {
                    int pid;
                    string path;
                    try
                    {
                        pid = device.ProductID;
                        path = device.DevicePath ?? "";
                    }
                    catch
                    {
                        continue;
                    }
                    if (IsJoyConPid(pid)
                        && path.Length != 0
                        && !string.Equals(path, primaryPath, StringComparison.OrdinalIgnoreCase)
                        && partner.TryOpenPath(path))
                    {
                        break;
                    }
                }
            }
            catch
            {
                // Enumeration failures leave the partner closed.
            }
            finally
            {
                // The task re-checks state under the lock because the selection may have changed
                // or the watcher been disposed while it ran.
                lock (_gate)
                {
                    _partnerScanRunning = false;
                    if (_disposed
                        || _backend != GamepadDeviceBackend.Hid
                        || !IsJoyConPid(_hidProductId)
                        || string.Equals(partner.DevicePath, _hid.DevicePath, StringComparison.OrdinalIgnoreCase))
                    {
                        partner.Close();
                    }
                }
            }
        });
    }

    /// <summary>Keeps a repeating loop alive while features/bind need input; UI thread only stops the loop.</summary>
    private void UpdateTimer_NoLock()
    {
        // Binding always wants input, regardless of pause or feature state; otherwise the feature
        // must be on, something bound, and not paused.
        bool want = !_disposed && (_binding || (_featureOn && AnyBound_NoLock() && !_paused));
        if (want)
        {
            // The System.Timers.Timer path is retired whenever the poll thread is wanted, so the
            // two never poll at the same time.
            if (_timer.Enabled)
                _timer.Stop();
            // Only one poll thread runs at a time; a new one starts only when the previous one has
            // exited or was never started.
            if (_pollThread is null || !_pollThread.IsAlive)
            {
                _pollThread = new Thread(PollLoop)
                {
                    IsBackground = true,
                    Name = "GamepadDictatePoll",
                    // AboveNormal (not Highest) so the bound button reports
                    // promptly without starving the work that runs alongside it.
                    Priority = ThreadPriority.AboveNormal,
                };
                _pollThread.Start();
            }
        }
        else if (_timer.Enabled)
        {
            _timer.Stop();
        }
    }

    /// <summary>
    /// Tight background loop: reads the bound controller and dispatches events until
    /// nothing needs input any more or the watcher is disposed.
    /// </summary>
    private void PollLoop()
    {
        while (true)
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    break;
                }
                bool want = _featureOn && AnyBound_NoLock();
                // Binding keeps the loop alive even when the feature is off, paused or nothing is
                // bound, so a capture can still read the pad.
                if (!_binding && (!want || _paused))
                {
                    // Clearing the field under the lock lets UpdateTimer_NoLock see the thread as
                    // gone and start a new one, since a finished Thread cannot be started again.
                    _pollThread = null; // respawn when needed — Thread.Start is one-shot
                    break;
                }
            }
            try
            {
                Poll();
            }
            catch
            {
                // Never let an unexpected reader fault kill this background thread.
            }

            // A 4 ms sleep after each read gives roughly 250 reads a second at most, plus the time
            // the read itself takes.
            Thread.Sleep(4);
        }
    }

    /// <summary>
    /// One controller read (driven by <see cref="PollLoop"/>). All mutable state is guarded
    /// by _gate; events are raised after the lock is released.
    /// </summary>
    private void Poll()
    {
        Action? pendingToggle = null;
        Action? pendingConfirm = null;
        Action? pendingGameChat = null;
        Action? pendingCancel = null;
        Action? pendingDictateRelease = null;
        Action? pendingGameChatRelease = null;
        Action<GamepadBindSlot, GamepadChord, string>? pendingCaptured = null;
        GamepadBindSlot capturedSlot = GamepadBindSlot.Dictate;
        GamepadChord capturedChord = GamepadChord.None;
        string capturedLabel = "";
        Action<string>? pendingHint = null;
        string pendingHintText = "";

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                if (_binding)
                {
                    TryBindCapture_NoLock(
                        out pendingCaptured,
                        out capturedSlot,
                        out capturedChord,
                        out capturedLabel,
                        out pendingHint,
                        out pendingHintText);
                }
                else
                {
                    TryArmed_NoLock(
                        out pendingToggle,
                        out pendingConfirm,
                        out pendingGameChat,
                        out pendingCancel,
                        out pendingDictateRelease,
                        out pendingGameChatRelease);
                }
            }
            catch (Exception ex)
            {
                // Read errors are reported only during binding; in armed mode they are swallowed
                // for this read.
                if (_binding)
                {
                    pendingHint = BindStatusChanged;
                    pendingHintText = "Gamepad read error: " + AsciiSafe(ex.Message);
                }
            }
        }

        // Outside _gate (publish may log; must not hold the poll lock).
        if (pendingHint != null && pendingHintText.Length > 0)
        {
            // Hints and capture results go through RaiseOnUiThread like the armed events, since
            // their handlers update the Settings window.
            RaiseOnUiThread(() => pendingHint(pendingHintText));
        }

        if (pendingCaptured != null)
            RaiseOnUiThread(() => pendingCaptured(capturedSlot, capturedChord, capturedLabel));
        // Keep polling thread free of WPF: hop to the UI dispatcher for every event.
        if (pendingToggle != null)
            RaiseOnUiThread(pendingToggle);
        if (pendingConfirm != null)
            RaiseOnUiThread(pendingConfirm);
        if (pendingGameChat != null)
            RaiseOnUiThread(pendingGameChat);
        if (pendingCancel != null)
            RaiseOnUiThread(pendingCancel);
        if (pendingDictateRelease != null)
            RaiseOnUiThread(pendingDictateRelease);
        if (pendingGameChatRelease != null)
            RaiseOnUiThread(pendingGameChatRelease);
    }

    private void TryBindCapture_NoLock(
        out Action<GamepadBindSlot, GamepadChord, string>? captured,
        out GamepadBindSlot capturedSlot,
        out GamepadChord capturedChord,
        out string capturedLabel,
        out Action<string>? hint,
        out string hintText)
    {
        captured = null;
        capturedSlot = GamepadBindSlot.Dictate;
        capturedChord = GamepadChord.None;
        capturedLabel = "";
        hint = null;
        hintText = "";
        if (!TryReadButtons_NoLock(out bool[] buttons, out string label))
        {
            MaybeHint_NoLock(ref hint,
                ref hintText,
                string.IsNullOrEmpty(_deviceId)
                    ? "No controller selected. Pick one in the Controller dropdown, then Bind."
                    : "Selected controller not found. Plug it in or press Refresh.");
            return;
        }

        // BeginBindCapture sets an empty baseline, so this branch only runs if the baseline was
        // cleared while capture stays on.
        if (_baselineButtonsDown is null)
        {
            _baselineButtonsDown = CaptureFromArray(buttons);
        }

        // A button held when capture began stops being baseline once released, so pressing it
        // again later counts as part of the gesture.
        _baselineButtonsDown.RemoveWhere(i => i >= buttons.Length || !buttons[i]);

        var downNow = new List<int>();
        for (int i = 0; i < buttons.Length; i++)
        {
            if (!buttons[i])
                continue;

            downNow.Add(i);
            // Baseline buttons and ones already recorded are ignored, so holding a button across
            // many reads adds it only once.
            if (!_baselineButtonsDown.Contains(i) && !_captureOrder.Contains(i))
            {
                // The fourth distinct new button sets the overflow flag; the first three stay
                // recorded, so the hint still shows the chord while it is held.
                if (_captureOrder.Count >= 3)
                    _captureOverflow = true; // a fourth button arrived: reject the gesture
                else
                    _captureOrder.Add(i);
            }
        }

        if (_captureOrder.Count == 0)
        {
            string downClean = downNow.Count == 0
                ? "none"
                : string.Join(",", downNow.ConvertAll(i => $"{LabelFor(i)}({i})"));
            MaybeHint_NoLock(ref hint, ref hintText,
                $"{AsciiSafe(label)} | down: {downClean} (LB=8 RB=9 LT=16 RT=17)");
            return;
        }

        var chord = GamepadChord.FromPressOrder(_captureOrder);
        string chordLabel = chord.Format(LabelFor);

        // The gesture ends only when every recorded button is up; buttons not in the capture order
        // do not keep it open.
        bool stillHeld = _captureOrder.Exists(i => i < buttons.Length && buttons[i]);
        if (stillHeld)
        {
            MaybeHint_NoLock(ref hint, ref hintText,
                _captureOverflow
                    ? "Combos can use up to " + 3 + " buttons. Release and try again."
                    : chordLabel + " - release to bind"
                      + (chord.IsCombo ? "" : " (hold it and press another button for a combo)"));
            return;
        }

        // The whole gesture is released: report whatever it was, or reject it.
        bool overflowed = _captureOverflow;
        _captureOrder.Clear();
        _captureOverflow = false;

        if (overflowed)
        {
            // ForceHint bypasses the 100 ms throttle so the rejection is never swallowed right
            // after a held-chord hint.
            ForceHint_NoLock(ref hint, ref hintText,
                "Combos can use up to " + 3 + " buttons. Press a button or combo again.");
            return;
        }

        // A button or combo only counts once - assigning one already used somewhere
        // else would leave a single press firing two actions at once. Report the
        // owner instead of binding.
        var owner = VoiceInput.Core.GamepadBindConflict.FindOwner(
            chord.Button, chord.Modifiers,
            TakenBinds_NoLock().Where(t => t.Slot != _bindSlot && t.Chord.IsBound)
                .Select(t => (SlotName(t.Slot), t.Chord.Button, (IEnumerable<int>)t.Chord.Modifiers)));
        if (owner is not null)
        {
            ForceHint_NoLock(ref hint, ref hintText,
                $"{chordLabel} is already used for {owner}. Pick a different button or combo.");
            return;
        }
        CompleteBind_NoLock(chord, chordLabel, out captured, out capturedSlot, out capturedChord, out capturedLabel);
    }

    /// <summary>
    /// The bindings a capture must not duplicate: the ones passed to
    /// <see cref="BeginBindCapture"/> if any, otherwise this watcher's own live bindings.
    /// </summary>
    private IEnumerable<(GamepadBindSlot Slot, GamepadChord Chord)> TakenBinds_NoLock()
    {
        if (_captureTaken != null)
        {
            foreach (var pair in _captureTaken)
                yield return (pair.Key, pair.Value ?? GamepadChord.None);
            yield break;
        }
        yield return (GamepadBindSlot.Dictate, _dictate);
        yield return (GamepadBindSlot.Confirm, _confirm);
        yield return (GamepadBindSlot.GameChat, _gameChat);
        yield return (GamepadBindSlot.Cancel, _cancel);
    }

    private static string SlotName(GamepadBindSlot slot) => slot switch
    {
        GamepadBindSlot.Confirm => "Confirm",
        GamepadBindSlot.GameChat => "Game chat",
        GamepadBindSlot.Cancel => "Cancel",
        _ => "Dictate",
    };

    private void TryArmed_NoLock(
        out Action? toggle,
        out Action? confirm,
        out Action? gameChat,
        out Action? cancel,
        out Action? dictateRelease,
        out Action? gameChatRelease)
    {
        toggle = null;
        confirm = null;
        gameChat = null;
        cancel = null;
        dictateRelease = null;
        gameChatRelease = null;

        if (_paused || !_featureOn)
        {
            return;
        }

        // A pad that will not enumerate shows up here as a read failure:
        // drop the cached controller so it is looked up again, and reset
        // the edge state after several failures in a row.
        if (!TryReadButtons_NoLock(out bool[] buttons, out string _))
        {
            _rawReadFailStreak++;
            // The cached controller is dropped on the first failure and on every fifth after it
            // (5, 10, 15...), not on every failed read.
            if (_rawReadFailStreak == 1 || _rawReadFailStreak % RawReadFailStreakRetryEvery == 0)
            {
                _cachedRawPad = null;
                _cachedRawId = "";
                _rawCacheUtc = DateTime.MinValue;
            }
            // From the third failure in a row onward, edges are reset on every failed read, so a
            // release missed while the pad was gone cannot leave a chord stuck down.
            if (_rawReadFailStreak >= ResolverResetAfterFailedReads)
            {
                _resolver.ResetEdges();
            }
            return;
        }
        // One good read ends the streak, so the counting starts over at the next outage.
        _rawReadFailStreak = 0;

        var step = _resolver.Step(buttons, DateTime.UtcNow);
        if (step.Pressed(GamepadBindSlot.Dictate)) toggle = ToggleRequested;
        if (step.Pressed(GamepadBindSlot.Confirm)) confirm = ConfirmRequested;
        if (step.Pressed(GamepadBindSlot.GameChat)) gameChat = GameChatRequested;
        if (step.Pressed(GamepadBindSlot.Cancel)) cancel = CancelRequested;
        // Release events are raised only in hold mode, and only for dictate and game chat; confirm
        // and cancel have no release event.
        if (_holdMode && step.Released(GamepadBindSlot.Dictate)) dictateRelease = DictateReleased;
        if (_holdMode && step.Released(GamepadBindSlot.GameChat)) gameChatRelease = GameChatReleased;
    }

    /// <summary>
    /// Whether any slot has a binding, so the pad needs to be read.
    /// </summary>
    private bool AnyBound_NoLock()
    {
        return _dictate.IsBound || _confirm.IsBound || _gameChat.IsBound || _cancel.IsBound;
    }

    private void ConfigureResolver_NoLock()
    {
        _resolver.Configure(_dictate, _confirm, _gameChat, _cancel, _holdMode);
    }

    /// <summary>
    /// Captures the pad's current state as the resolver's starting point: a chord
    /// held down at the moment this is called does not come back as a fresh press.
    /// </summary>
    private void SeedFromLive_NoLock(bool read)
    {
        if (read && TryReadButtons_NoLock(out bool[] buttons, out string _))
        {
            _resolver.Seed(buttons);
            return;
        }
        _resolver.Seed(Array.Empty<bool>());
    }

    private bool TryReadButtons_NoLock(out bool[] buttons, out string deviceLabel)
    {
        buttons = Array.Empty<bool>();
        deviceLabel = "";

        if (_backend == GamepadDeviceBackend.XInput)
        {
            // XInput readings use 18 slots. On failure the loop can switch _xinputUser to another
            // connected user, so the selection follows the pad.
            buttons = new bool[18];
            if (!XInputReader.TryGetButtons(_xinputUser, buttons))
            {
                // Selected user not connected; try any available slot.
                foreach (var user in XInputReader.ListConnectedUsers())
                {
                    if (XInputReader.TryGetButtons(user, buttons))
                    {
                        _xinputUser = user;
                        deviceLabel = "Xbox Controller";
                        return true;
                    }
                }
                return false;
            }
            deviceLabel = "Xbox Controller";
            return true;
        }

        if (_backend == GamepadDeviceBackend.Hid)
        {
            EnsureDevice_NoLock(force: false);
            if (!_hid.IsOpen)
            {
                return false;
            }
            // The Joy-Con buttons are read into a 22-slot array, and the partner reading is merged
            // into the same indices.
            buttons = new bool[22];
            if (!_hid.TryPoll(buttons))
            {
                return false;
            }
            deviceLabel = _hid.DisplayName;
            if (_hidPartner.IsOpen)
            {
                var partnerButtons = new bool[22];
                // A failed partner read is ignored; the primary reading alone still counts as a
                // success.
                if (_hidPartner.TryPoll(partnerButtons))
                {
                    JoyConReport.MergeInto(buttons, partnerButtons);
                }
            }
            return true;
        }

        // Retain the RawGameController handle rather than re-resolving it on
        // every background poll tick.
        var pad = _cachedRawPad;
        // The cached handle is looked up again after one second, or sooner when the selected id
        // changes.
        bool stale = DateTime.UtcNow - _rawCacheUtc > TimeSpan.FromSeconds(1);
        if (pad is null || stale
            || !string.Equals(_cachedRawId, _rawNonRoamableId, StringComparison.Ordinal))
        {
            pad = null;
            try
            {
                var controllers = RawGameController.RawGameControllers;
                string wantNr = GamepadDeviceCatalog.SanitizeId(_rawNonRoamableId);
                foreach (var c in controllers)
                {
                    string nr;
                    try { nr = GamepadDeviceCatalog.SanitizeId(c.NonRoamableId ?? ""); }
                    catch { nr = ""; }
                    string dn;
                    try { dn = c.DisplayName ?? ""; }
                    catch { dn = ""; }
                    if (wantNr.Length > 0
                        && (string.Equals(nr, wantNr, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(GamepadDeviceCatalog.SanitizeId(dn), wantNr, StringComparison.OrdinalIgnoreCase)))
                    {
                        pad = c;
                        break;
                    }
                }
                // With no id match, a single connected controller is used; with several, none is
                // chosen.
                pad ??= controllers.Count == 1 ? controllers[0] : null;
                if (pad is not null)
                {
                    _cachedRawPad = pad;
                    _cachedRawId = _rawNonRoamableId;
                    _rawCacheUtc = DateTime.UtcNow;
                }
            }
            catch
            {
                return false;
            }
        }

        if (pad is null)
        {
            return false;
        }

        try
        {
            int btnLen = pad.ButtonCount;
            int swLen = pad.SwitchCount;
            // Arrays have at least one element each, since the reading call needs non-empty
            // buffers even when a count is zero.
            buttons = new bool[Math.Max(btnLen, 1)];
            var switches = new GameControllerSwitchPosition[Math.Max(swLen, 1)];
            var axes = new double[Math.Max(pad.AxisCount, 1)];
            pad.GetCurrentReading(buttons, switches, axes);

            // Each switch is appended after the buttons and counts as pressed when it is off
            // center, e.g. 10 buttons and 1 hat make an 11-slot array.
            if (swLen > 0)
            {
                var full = new bool[btnLen + swLen];
                Array.Copy(buttons, full, btnLen);
                for (int s = 0; s < swLen; s++)
                    full[btnLen + s] = switches[s] != GameControllerSwitchPosition.Center;
                buttons = full;
            }

            deviceLabel = pad.DisplayName ?? "Controller";
            return true;
        }
        catch
        {
            // A failed reading drops the cache, so the next read enumerates controllers again.
            _cachedRawPad = null;
            _cachedRawId = "";
            _rawCacheUtc = DateTime.MinValue;
            return false;
        }
    }

    private static HashSet<int> CaptureFromArray(bool[] buttons)
    {
        var set = new HashSet<int>();
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i])
            {
                set.Add(i);
            }
        }
        return set;
    }

    /// <summary>Caller holds _gate. Call <paramref name="hint"/> outside the lock.</summary>
    private void MaybeHint_NoLock(ref Action<string>? hint, ref string hintText, string text)
    {
        var now = DateTime.UtcNow;
        // Throttled hints are dropped, not queued, when they come within 100 ms of the previous
        // one.
        if (now - _lastHintUtc < HintInterval)
        {
            return;
        }
        _lastHintUtc = now;
        hint = BindStatusChanged;
        hintText = text;
    }

    private void ForceHint_NoLock(ref Action<string>? hint, ref string hintText, string text)
    {
        _lastHintUtc = DateTime.UtcNow;
        hint = BindStatusChanged;
        hintText = text;
    }

    private void CompleteBind_NoLock(
        GamepadChord chord,
        string label,
        out Action<GamepadBindSlot, GamepadChord, string>? captured,
        out GamepadBindSlot capturedSlot,
        out GamepadChord capturedChord,
        out string capturedLabel)
    {
        // Clearing _binding before UpdateTimer_NoLock lets the loop stop when nothing else needs
        // input.
        _binding = false;
        _baselineButtonsDown = null;
        _captureTaken = null;
        if (_bindSlot == GamepadBindSlot.Dictate)
        {
            _dictate = chord;
        }
        else if (_bindSlot == GamepadBindSlot.Confirm)
        {
            _confirm = chord;
        }
        else if (_bindSlot == GamepadBindSlot.GameChat)
        {
            _gameChat = chord;
        }
        else
        {
            _cancel = chord;
        }
        ConfigureResolver_NoLock();
        // Seeding with a live read means the chord just bound, if still held, does not fire at
        // once as a press.
        SeedFromLive_NoLock(read: true);
        UpdateTimer_NoLock();
        // The handlers are captured under the lock and invoked by Poll after it is released.
        captured = ButtonCaptured;
        capturedSlot = _bindSlot;
        capturedChord = chord;
        capturedLabel = label;
    }

    private string LabelFor(int index)
    {
        if (_backend == GamepadDeviceBackend.Hid)
            return JoyConHidReader.LabelForIndex(index);
        if (_backend == GamepadDeviceBackend.XInput)
            return XInputReader.LabelForIndex(index);
        return $"Button {index}";
    }

    private static bool LooksLikeLegacyXboxRawId_NoLock(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }
        // Any one of these markers is enough, so an id only needs to contain one of them to count
        // as legacy.
        return id.Contains("wgi/nrid", StringComparison.OrdinalIgnoreCase)
               || id.Contains("045E", StringComparison.OrdinalIgnoreCase)
               || id.Contains("XINPUT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns raw device text into something safe to hand to the hint/status
    /// renderer: printable ASCII only, everything else becomes '?'.
    /// </summary>
    private static string AsciiSafe(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var sb = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            // Only 0x20 to 0x7E pass through; tabs, newlines and non-ASCII characters become '?'.
            sb.Append(ch >= ' ' && ch < '\u007f' ? ch : '?');
        }
        return sb.ToString();
    }

    public void Dispose()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _binding = false;
            _baselineButtonsDown = null;
            _captureOrder.Clear();
            _timer.Stop();
            _timer.Dispose();
            thread = _pollThread;
            _pollThread = null;
            _hid.Dispose();
            _hidPartner.Dispose();
        }

        // The join runs after the lock is released, since the poll loop needs the lock to see
        // _disposed and exit. It is skipped when Dispose runs on the poll thread itself, which
        // could never join itself.
        if (thread is not null && thread.IsAlive
            && thread.ManagedThreadId != Environment.CurrentManagedThreadId)
        {
            // Let in-flight reads finish before teardown (loop also checks _disposed).
            try { thread.Join(TimeSpan.FromMilliseconds(300)); }
            catch { /* best-effort */ }
        }
    }

    private void RaiseOnUiThread(Action handler)
    {
        // With no context captured at construction, handlers run on the poll thread.
        if (_ui is not null)
            _ui.Post(_ => handler(), null);
        else
            handler();
    }
}
