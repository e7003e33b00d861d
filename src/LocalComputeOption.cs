/*
 * Decides which local transcription engines this machine can offer by reading adapter names from
 * the registry and by asking CudaRuntimeManager whether an NVIDIA driver is present. ListOptions,
 * Recommended and Resolve each call CanUseGpu again, so every call repeats the detection instead
 * of reusing an earlier result. CPU is always offered, and GPU only when detection succeeds.
 */
namespace VoiceInput.Windows;

using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using VoiceInput.Core;

/// <summary>A CPU or GPU local engine on this machine. A GPU exists only when
/// NVIDIA driver files or an NVIDIA adapter name is actually detected.</summary>
internal sealed record LocalComputeOption(LocalComputeDevice Device, string Label);

internal static class LocalComputeDetector
{
    /// <summary>
    /// Builds the list with GPU first when it is usable and CPU always last, so the list is never
    /// empty. A GPU label falls back to "detected GPU" when a driver was found but no adapter name
    /// could be read.
    /// </summary>
    public static IReadOnlyList<LocalComputeOption> ListOptions()
    {
        var options = new List<LocalComputeOption>();
        if (CanUseGpu())
            options.Add(new(LocalComputeDevice.Gpu, "GPU - " + PreferredGpuName()));
        options.Add(new(LocalComputeDevice.Cpu, "CPU - this processor"));
        return options;
    }

    /// <summary>Default to the faster usable engine.</summary>
    public static LocalComputeDevice Recommended =>
        CanUseGpu() ? LocalComputeDevice.Gpu : LocalComputeDevice.Cpu;

    /// <summary>
    /// Because CPU is always listed, only a GPU preference can be replaced: on a machine with no
    /// detectable GPU, Gpu resolves to Recommended, which is then Cpu.
    /// </summary>
    public static LocalComputeDevice Resolve(LocalComputeDevice preferred) =>
        ListOptions().Any(option => option.Device == preferred)
            ? preferred
            : Recommended;

    public static bool CanUseGpu() =>
        CudaRuntimeManager.HasNvidiaDriver() || HasNvidiaGpuName();

    private static bool HasNvidiaGpuName() => ListGpuNames()
        .Any(name => name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Quadro", StringComparison.OrdinalIgnoreCase)
            || name.Contains("RTX", StringComparison.OrdinalIgnoreCase)
            || name.Contains("GTX", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefers a name containing a discrete-vendor word, so if an unmatched adapter is listed
    /// before a Radeon, the Radeon name wins. Otherwise it takes the first name, then the generic
    /// label.
    /// </summary>
    private static string PreferredGpuName()
    {
        var names = ListGpuNames();
        return names.FirstOrDefault(IsDiscreteName) ?? names.FirstOrDefault() ?? "detected GPU";
    }

    private static IReadOnlyList<string> ListGpuNames()
    {
        var names = new List<string>();
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (classKey is null) return names;

            foreach (var subKeyName in classKey.GetSubKeyNames())
            {
                // Only all-digit subkeys are read; any other subkey under the class key is
                // skipped.
                if (!subKeyName.All(char.IsDigit)) continue;
                using var subKey = classKey.OpenSubKey(subKeyName);
                var name = (subKey?.GetValue("DriverDesc") as string)?.Trim();
                // Names are trimmed, blank names and names containing Basic, Remote or Microsoft
                // are dropped, and duplicates are removed case-insensitively.
                if (string.IsNullOrWhiteSpace(name) || IsIgnoredGpu(name)) continue;
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
            }
        }
        catch { }
        // A registry error ends the scan and returns whatever names were gathered so far, possibly
        // none.
        return names;
    }

    private static bool IsDiscreteName(string name) =>
        name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
        || name.Contains("GeForce", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
        || name.Contains("AMD", StringComparison.OrdinalIgnoreCase);

    private static bool IsIgnoredGpu(string name) =>
        name.Contains("Basic", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Remote", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
}
