namespace VoiceInput.Windows;

/// <summary>
/// Transcribe and Translate reappear as practice tour steps, so the tour walks through those two
/// actions before Celebrate.
/// </summary>
internal enum VoiceAction
{
    Transcribe,
    Translate,
    Agent,
}

public enum TrayState
{
    Idle,
    Recording,
    Busy,
}

internal enum UpdateCheckSource
{
    Startup,
    Tray,
    Settings,
}

internal enum PracticeTourStep
{
    Transcribe,
    Translate,
    Celebrate,
}

/// <summary>
/// NotInstalled and StoreManaged are separate from Error, so the UI can report that self-update
/// does not apply instead of showing a failure.
/// </summary>
internal enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    Error,
    NotInstalled,
    StoreManaged,
}

/// <summary>
/// Each slot holds one button index from XInputReader or another backend, labelled for display with
/// LabelForIndex.
/// </summary>
internal enum GamepadBindSlot
{
    Dictate,
    Confirm,
    GameChat,
    Cancel,
}

/// <summary>
/// Which transport produced a gamepad sample. Selected based on what the
/// device let us open:
/// <list type="bullet">
/// <item>RawGameController — Xbox One, Xbox Series, Xbox 360 over Microsoft's
/// XUSB driver, plus first-party PowerA variants. Shows up in
/// Windows.Gaming.Input but not raw HID. Uses the SDL-style hardcoded
/// button mapping table in <see cref="VoiceInput.Core.GamepadInput"/>.</item>
/// <item>Hid — Sony controllers (DS4, DualSense), 8BitDo, generic gamepads
/// that Windows.Gaming.Input doesn't claim. Parses raw 64-byte HID reports
/// per VID/PID via <see cref="VoiceInput.Core.HidGamepadInput"/>.</item>
/// <item>XInput — PowerA wireless model 1535858 and any other controller
/// that's claimed by Microsoft's XboxOne HID class driver, which locks
/// the raw device against user-mode opens. XInput is Microsoft's
/// standard wire protocol for Xbox-class input and works regardless of
/// the driver layer — it just reads the controller via polling. We use
/// it as a fallback only when the other two backends fail for that
/// (VID, PID).</item>
/// </list>
/// </summary>
internal enum GamepadDeviceBackend
{
    RawGameController,
    Hid,
    /// <summary>
    /// XInput is listed last because it is the fallback backend, used only when the other two
    /// cannot open the device.
    /// </summary>
    XInput,
}
