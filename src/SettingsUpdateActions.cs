using System.Threading.Tasks;

namespace VoiceInput.Windows;

/// <summary>Update commands exposed by the settings window.</summary>
internal sealed record SettingsUpdateActions(
    UpdateService Service,
    Func<Task> CheckAsync,
    Func<Task> InstallAsync);
