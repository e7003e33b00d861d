using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceInput.Windows;

/// <summary>
/// Identifies whether the foreground window belongs to World of Warcraft,
/// by the owning process's name and the window class.
/// </summary>
internal static class ForegroundGameWindow
{
    /// <summary>
    /// Matches the game's own executable name: <c>Wow.exe</c> (retail),
    /// <c>WowClassic.exe</c> / <c>WowClassicT.exe</c> (Classic and its test
    /// realms), <c>WowT.exe</c> (retail test realm, Public Test Realm, beta)...
    /// Anchored so a different program that merely STARTS WITH this string
    /// (say, a hypothetical "WowZone.exe") never matches.
    /// </summary>
    private static readonly Regex WowProcessName = new(
        @"^wow(classic)?(t|b|e|beta|ptr|test)?(-64)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private const string WowWindowClassPrefix = "GxWindowClass";

    /// <summary>
    /// True when the foreground window reads as World of Warcraft to us, with
    /// a human-readable "process / class" description for the log either way.
    /// </summary>
    public static bool IsWorldOfWarcraftForeground(out string description)
    {
        string? processName = null;
        string? className = null;
        try
        {
            nint foreground = GetForegroundWindow();
            if (foreground == nint.Zero)
            {
                description = "no foreground window";
                return false;
            }

            var classBuilder = new StringBuilder(256);
            // A zero return means the class name could not be read, leaving className null.
            if (GetClassName(foreground, classBuilder, classBuilder.Capacity) > 0)
                className = classBuilder.ToString();

            GetWindowThreadProcessId(foreground, out uint processId);
            if (processId != 0)
            {
                try
                {
                    // Disposing the Process releases its handle; only the name is needed.
                    using var process = Process.GetProcessById((int)processId);
                    processName = process.ProcessName;
                }
                catch
                {
                    // Exited or elevated beyond our rights: fall back to the
                    // class-name heuristic alone below.
                }
            }
        }
        catch
        {
            // Environment-dependent; failing toward "not WoW" only leaves the
            // normal, more conservative sensitivity in place.
        }

        // Either part reads "?" when it could not be determined.
        description = (processName ?? "?") + " / " + (className ?? "?");
        return IsWorldOfWarcraft(processName, className);
    }

    public static bool IsWorldOfWarcraft(string? processName, string? className)
    {
        // A matching process name settles it.
        var name = (processName ?? "").Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        if (name.Length > 0 && WowProcessName.IsMatch(name))
            return true;

        // GxWindowClass is WoW's actual class; a window owned by a process we
        // could not name still gets the benefit of the doubt here.
        return !string.IsNullOrEmpty(className)
            && className.StartsWith(WowWindowClassPrefix, StringComparison.OrdinalIgnoreCase)
            && (name.Length == 0 || name.StartsWith("wow", StringComparison.OrdinalIgnoreCase));
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);
}
