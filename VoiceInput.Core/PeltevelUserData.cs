namespace VoiceInput.Core;

/// <summary>
/// Where Peltevel keeps what it downloads and saves: %LOCALAPPDATA%\Peltevel for the speech model,
/// the GPU pack, the agent and logs, and %APPDATA%\Peltevel for settings.json. Uninstall asks
/// whether to remove both.
/// </summary>
public static class PeltevelUserData
{
    /// <summary>
    /// The installer keeps the program itself in the same folder under these names; they are left
    /// for the uninstaller, which is still running when the user data is removed.
    /// </summary>
    private static readonly string[] InstallerEntries = ["current", "packages", "Update.exe"];

    public static string LocalDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peltevel");

    private static string SettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peltevel");

    public static bool HasRemovableData() =>
        Directory.Exists(SettingsDirectory) || RemovableLocalEntries().Any();

    public static void DeleteAll()
    {
        foreach (var entry in RemovableLocalEntries())
        {
            TryDelete(entry);
        }

        TryDelete(SettingsDirectory);
    }

    private static IEnumerable<string> RemovableLocalEntries() =>
        Directory.Exists(LocalDirectory)
            ? Directory.EnumerateFileSystemEntries(LocalDirectory)
                .Where(path => !InstallerEntries.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
                .ToList()
            : [];

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file still in use stays behind; the rest is removed.
        }
    }
}
