/*
 * Turns launching at sign-in on or off through a value in the current user's Run registry key.
 */
using Microsoft.Win32;

namespace VoiceInput.Windows;

internal static class AutoStart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Peltevel";
    private const string LegacyValueName = "VoiceInput";

    public static void Set(bool enabled)
    {
        // Opens the Run key for writing, and creates it if it does not exist.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (key is null)
        {
            return;
        }

        if (enabled)
        {
            // The path is quoted so that a path containing spaces is read as a single command.
            key.SetValue(ValueName, $"\"{System.Windows.Forms.Application.ExecutablePath}\"");
        }
        else if (key.GetValue(ValueName) is not null)
        {
            key.DeleteValue(ValueName);
        }

        // The old-named value is removed whether auto start is being enabled or disabled.
        if (key.GetValue(LegacyValueName) is not null)
        {
            key.DeleteValue(LegacyValueName);
        }
    }
}
