using Whisper.net.LibraryLoader;

namespace VoiceInput.Core;

/// <summary>
/// Chooses Whisper.net's native runtime. Whisper.net reads its RuntimeOptions once, when the first
/// model loads, and keeps that native library for the life of the process: so the choice is made
/// before any model loads, and switching between GPU and CPU afterwards needs a restart.
/// </summary>
public static class LocalRuntime
{
    /// <summary>
    /// GPU: the CUDA 12 libraries of the extracted pack first, then the bundled CPU library, so a
    /// machine whose CUDA device cannot be used still transcribes. CPU: only the bundled library.
    /// Once a native library is loaded this changes nothing.
    /// </summary>
    public static void Apply(LocalComputeDevice device)
    {
        if (device == LocalComputeDevice.Gpu)
        {
            CudaRuntimeManager.EnsureFromDisk();
            // Whisper.net searches runtimes/cuda12/win-x64 under the folder that holds LibraryPath,
            // here the pack's root.
            RuntimeOptions.LibraryPath = Path.Combine(CudaRuntimeManager.PackDirectory, "runtimes");
            RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cuda12, RuntimeLibrary.Cpu];
        }
        else
        {
            RuntimeOptions.LibraryPath = null;
            RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cpu];
        }
    }

    /// <summary>
    /// False when a native library other than the one this device asks for is already loaded (GPU
    /// wants CUDA 12, CPU the CPU library): only a restart switches then.
    /// </summary>
    public static bool TryApply(LocalComputeDevice device)
    {
        var wanted = device == LocalComputeDevice.Gpu ? RuntimeLibrary.Cuda12 : RuntimeLibrary.Cpu;
        if (RuntimeOptions.LoadedLibrary is { } loaded && loaded != wanted) return false;
        Apply(device);
        return true;
    }
}
