using System.Text.Json;
using System.Text.Json.Serialization;

namespace VoiceInput.Core;

/// <summary>
/// Everything the program keeps in settings.json. AppSettingsStore writes it with System.Text.Json,
/// enums as numbers, so an enum value written under one name reads back under its alias. The plain
/// AccessToken and LocalLicense live only in memory: the file holds their Encrypted* forms.
/// </summary>
public sealed class AppSettings
{
    [JsonIgnore]
    public string AccessToken { get; set; } = "";

    public string EncryptedAccessToken { get; set; } = "";

    [JsonIgnore]
    public string LocalLicense { get; set; } = "";

    public string EncryptedLocalLicense { get; set; } = "";

    public string ApiBaseUrl { get; set; } = "";

    public string AccountEmail { get; set; } = "";

    public string AccountPlan { get; set; } = "";

    public bool? AccountForeverFounder { get; set; }

    /// <summary>
    /// Read once at start: whether the agent exists at all (its hotkey, its Settings section).
    /// AgentEnabled is the user's on/off inside that section.
    /// </summary>
    public bool EnableAgent { get; set; } = true;

    public bool AgentEnabled { get; set; }

    public string AgentBackend { get; set; } = "opencode";

    public Dictionary<string, JsonElement>? AgentBackendOptions { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string AgentWorkingDirectory { get; set; } = "";

    public bool AgentAutoApprove { get; set; }

    public bool AgentSpeakReplies { get; set; }

    /// <summary>The old preset name ("AltV", "CtrlWin"); HotkeyMigration turns it into HotkeyKeys.</summary>
    public string HotkeyId { get; set; } = "";

    /// <summary>Virtual-key codes of each shortcut; empty means the default.</summary>
    public int[] HotkeyKeys { get; set; } = [];

    public int[] TranslateHotkeyKeys { get; set; } = [];

    public int[] GameChatHotkeyKeys { get; set; } = [];

    public int[] AgentHotkeyKeys { get; set; } = [];

    public DictateActivationMode DictateActivationMode { get; set; } = DictateActivationMode.Toggle;

    public StopMode StopMode { get; set; } = StopMode.Automatic;

    public int AutoStopSeconds { get; set; } = 5;

    public bool ConfirmBeforeSend { get; set; }

    public InsertMode InsertMode { get; set; } = InsertMode.Typing;

    public string MicrophoneName { get; set; } = "";

    /// <summary>The language sent with each transcription; empty lets the service detect it.</summary>
    public string Language { get; set; } = "";

    public string SpellingPrompt { get; set; } = "";

    public TranscriptionMode TranscriptionMode { get; set; } = TranscriptionMode.Cloud;

    public CloudDictationStyle CloudDictationStyle { get; set; } = CloudDictationStyle.Standard;

    public bool LiveSmartEnabled { get; set; }

    /// <summary>
    /// The language codes Live transcription listens for, e.g. ["en", "de"]; empty lets the service
    /// detect it. Null only in files from before the setting (GeminiLanguages.Migrate).
    /// </summary>
    public string[]? GeminiLanguageCodes { get; set; }

    public LocalComputeDevice LocalComputeDevice { get; set; } = LocalComputeDevice.Cpu;

    public bool SlashCommandsEnabled { get; set; } = true;

    public SlashCommandMapping[] SlashCommandMappings { get; set; } = [];

    public bool GamepadDictateEnabled { get; set; }

    public string GamepadDeviceId { get; set; } = "";

    public string GamepadDeviceName { get; set; } = "";

    /// <summary>Button index of each gamepad slot; -1 means unbound.</summary>
    public int GamepadButtonIndex { get; set; } = -1;

    public int[] GamepadButtonModifiers { get; set; } = [];

    public string GamepadButtonLabel { get; set; } = "";

    public int GamepadConfirmButtonIndex { get; set; } = -1;

    public int[] GamepadConfirmButtonModifiers { get; set; } = [];

    public string GamepadConfirmButtonLabel { get; set; } = "";

    public int GamepadGameChatButtonIndex { get; set; } = -1;

    public int[] GamepadGameChatButtonModifiers { get; set; } = [];

    public string GamepadGameChatButtonLabel { get; set; } = "";

    public int GamepadCancelButtonIndex { get; set; } = -1;

    public int[] GamepadCancelButtonModifiers { get; set; } = [];

    public string GamepadCancelButtonLabel { get; set; } = "";

    public bool GamepadGameChatConfirmBeforeSend { get; set; }

    /// <summary>-1 for both means no saved position, so the overlay takes its default place.</summary>
    public int OverlayX { get; set; } = -1;

    public int OverlayY { get; set; } = -1;

    public bool ShowFloatingWidget { get; set; } = true;

    public bool ShowFloatingMicrophoneButton { get; set; } = true;

    /// <summary>True for a new user, until the first dictation or the practice tour.</summary>
    public bool ShowFirstUseHint { get; set; } = true;

    public bool AutoStart { get; set; } = true;

    public bool AutoCheckForUpdates { get; set; } = true;

    public int SettingsVersion { get; set; }

    public int StopModeSettingsVersion { get; set; }

    public int AutoStartSettingsVersion { get; set; }

    public int PhraseMappingsVersion { get; set; }
}
