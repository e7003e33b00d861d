/*
 * Reports the running build's version, read once from the assembly attributes and cached in
 * Current.
 */
using System.Reflection;

namespace VoiceInput.Windows;

internal static class AppVersion
{
    public const string UpdateFeedUrl = "https://updates.example/windows";

    public static string Display => $"v{Current}";

    private static string ReadCurrentVersion()
    {
        var informational = typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Prefers the informational version without its "+" suffix, so "1.4.2+abc" gives "1.4.2".
        // Otherwise it uses the first three parts of the assembly version, or "0.0.0".
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Strip optional +<commit> metadata.
            return informational.Split('+')[0];
        }

        var assemblyVersion = typeof(AppVersion).Assembly.GetName().Version;
        return assemblyVersion?.ToString(3) ?? "0.0.0";
    }

    public static string Current { get; } = ReadCurrentVersion();
}
