using System.IO.Compression;

namespace VoiceInput.Core;

/// <summary>
/// The GPU runtime pack for Local: a zip holding Whisper.net's CUDA 12 native libraries together
/// with the CUDA 12 runtime and cuBLAS libraries they load, laid out as
/// <c>runtimes/cuda12/win-x64/*.dll</c>, the layout Whisper.net's loader searches. It is extracted
/// under the local data folder, so users without the CUDA toolkit can run on the GPU.
/// </summary>
public static class CudaRuntimeManager
{
    /// <summary>The compressed pack, most of it cuBLAS. With the 466 MB model it makes ModelDownloadForm
    /// say "about 1 GB".</summary>
    private const int PackMegabytes = 600;

    /// <summary>Where the pack is published; tests point it at a loopback server.</summary>
    internal static Uri PackSource { get; set; } = new("https://app.example/downloads/cuda12-win-x64.zip");

    /// <summary>The pack's root, where LocalRuntime points Whisper.net; tests move it to a
    /// temporary folder.</summary>
    public static string PackDirectory { get; internal set; } =
        Path.Combine(PeltevelUserData.LocalDirectory, "cuda12");

    private static string NativeDirectory =>
        Path.Combine(PackDirectory, "runtimes", "cuda12", "win-x64");

    /// <summary>The driver installs nvcuda.dll (CUDA) and nvapi64.dll into System32; either one
    /// means an NVIDIA driver is present.</summary>
    public static bool HasNvidiaDriver() =>
        OperatingSystem.IsWindows()
        && (File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll"))
            || File.Exists(Path.Combine(Environment.SystemDirectory, "nvapi64.dll")));

    /// <summary>The pack folder appears only after a complete extraction, so its whisper library
    /// and CUDA runtime being there is enough.</summary>
    public static bool IsAvailable() =>
        File.Exists(Path.Combine(NativeDirectory, "whisper.dll"))
        && File.Exists(Path.Combine(NativeDirectory, "cudart64_12.dll"));

    public static int RemainingMegabytes => IsAvailable() ? 0 : PackMegabytes;

    /// <summary>
    /// Downloads the pack to "cuda12.zip.part", extracts it into "cuda12.partial" and renames that
    /// to "cuda12" at the end, so a cancel or a failure at any step leaves neither the archive nor a
    /// half-filled pack folder behind.
    /// </summary>
    public static async Task DownloadAsync(Action<int>? progress, CancellationToken ct)
    {
        var archivePath = PackDirectory + ".zip";
        var stagingPath = PackDirectory + ".partial";
        try
        {
            await WhisperModelManager.DownloadFileAsync(PackSource, archivePath, progress, ct)
                .ConfigureAwait(false);
            TryDeleteDirectory(stagingPath);
            await Task.Run(() => ZipFile.ExtractToDirectory(archivePath, stagingPath), ct)
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            TryDeleteDirectory(PackDirectory);
            Directory.Move(stagingPath, PackDirectory);
        }
        finally
        {
            try { File.Delete(archivePath); } catch { }
            TryDeleteDirectory(stagingPath);
        }
    }

    /// <summary>
    /// Puts the extracted pack on this process's PATH, so the CUDA runtime that Whisper.net probes
    /// by name (cudart64_12) and the cuBLAS libraries ggml's CUDA backend imports are found when the
    /// native library loads. Without a pack it does nothing; a second call adds nothing.
    /// </summary>
    public static void EnsureFromDisk()
    {
        if (!IsAvailable()) return;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (path.Split(Path.PathSeparator).Contains(NativeDirectory, StringComparer.OrdinalIgnoreCase))
            return;
        Environment.SetEnvironmentVariable("PATH", NativeDirectory + Path.PathSeparator + path);
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch { }
    }
}
