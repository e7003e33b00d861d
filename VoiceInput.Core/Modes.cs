namespace VoiceInput.Core;

/// <summary>
/// Typing is the only mode the settings keep (AppSettingsStore forces it on load and save). Type is
/// the same value under the name the insert calls use, so either spelling reads back as the other.
/// </summary>
public enum InsertMode
{
    Typing = 0,
    Type = Typing,
}

/// <summary>
/// Automatic stops a recording after AutoStopSeconds of silence; Manual waits for the hotkey. Auto
/// is the same value as Automatic.
/// </summary>
public enum StopMode
{
    Automatic = 0,
    Auto = Automatic,
    Manual = 1,
}

/// <summary>
/// Toggle starts on one press and stops on the next; HoldToTalk records while the hotkey or button
/// is held. Hold is the same value as HoldToTalk, the name the gamepad watcher uses.
/// </summary>
public enum DictateActivationMode
{
    Toggle = 0,
    HoldToTalk = 1,
    Hold = HoldToTalk,
}

/// <summary>
/// Standard uploads recorded chunks for transcription; ObsidianLive streams audio over a WebSocket
/// and inserts phrase by phrase while the user speaks.
/// </summary>
public enum CloudDictationStyle
{
    Standard = 0,
    ObsidianLive = 1,
}

/// <summary>Cloud sends audio to the Peltevel service; Local runs Whisper on this PC.</summary>
public enum TranscriptionMode
{
    Cloud = 0,
    Local = 1,
}

/// <summary>
/// The engine Local dictation runs on. Gpu is the same value as Cuda12, the CUDA 12 runtime that
/// Whisper runs on there.
/// </summary>
public enum LocalComputeDevice
{
    Cpu = 0,
    Cuda12 = 1,
    Gpu = Cuda12,
}
