using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>
/// First-run consent and progress for a single combined download of the
/// speech model and, if the user asked for GPU, the CUDA runtime.
/// </summary>
internal static class ModelDownloadForm
{
    private const int SpeechModelMegabytes = 466;

    public static bool IsLocalReady(bool includeGpu)
    {
        return WhisperModelManager.IsModelAvailable()
               && (!includeGpu || CudaRuntimeManager.IsAvailable());
    }

    public static string CombinedSizeLabel(bool includeGpu)
    {
        var total = 0;
        // The model counts only when missing, while the GPU part counts whenever GPU is asked for,
        // whatever RemainingMegabytes reports.
        if (!WhisperModelManager.IsModelAvailable()) total += SpeechModelMegabytes;
        if (includeGpu) total += CudaRuntimeManager.RemainingMegabytes;
        // A total of zero or less still shows the model size, and 900 or more rounds up to a
        // gigabyte label.
        return total >= 900 ? "about 1 GB" : total <= 0 ? "about 466 MB" : $"about {total} MB";
    }

    public static bool TryDownloadLocal(bool includeGpu, IWin32Window? owner = null)
    {
        // Nothing to fetch means no dialog and an immediate success.
        if (IsLocalReady(includeGpu)) return true;
        return DownloadProgressForm.TryRun(
            "Downloading for Local",
            $"Peltevel is downloading local transcription model ({CombinedSizeLabel(includeGpu)}). This is a one time download.",
            () => IsLocalReady(includeGpu),
            (progress, ct) => DownloadLocalAsync(includeGpu, progress, ct),
            owner);
    }

    /// <summary>
    /// Downloads whatever is missing, reporting combined progress.
    /// The model is most of the wait, so it gets most of the bar.
    /// </summary>
    public static async Task DownloadLocalAsync(
        bool includeGpu,
        Action<int>? progress,
        CancellationToken ct)
    {
        var needModel = !WhisperModelManager.IsModelAvailable();
        var needGpu = includeGpu && !CudaRuntimeManager.IsAvailable();

        var modelWeight = needModel ? SpeechModelMegabytes : 0;
        // The GPU share never drops below 75 so its phase keeps a visible slice of the bar.
        // Example: model 466 plus GPU 75 gives a total of 541.
        var gpuWeight = needGpu ? Math.Max(CudaRuntimeManager.RemainingMegabytes, 75) : 0;
        var totalWeight = modelWeight + gpuWeight;
        // Both parts already present: report done and stop without downloading.
        if (totalWeight <= 0)
        {
            progress?.Invoke(100);
            return;
        }

        double completedWeight = 0;
        if (needModel)
        {
            await WhisperModelManager.DownloadModelAsync(
                percent => Report(progress, completedWeight, modelWeight, percent, totalWeight),
                ct);
            // Advances only after the model finishes, so the GPU callbacks start counting from the
            // end of the model's share.
            completedWeight += modelWeight;
        }

        if (needGpu)
        {
            await CudaRuntimeManager.DownloadAsync(
                percent => Report(progress, completedWeight, gpuWeight, percent, totalWeight),
                ct);
        }

        progress?.Invoke(100);
    }

    private static void Report(
        Action<int>? progress,
        double completedWeight,
        double partWeight,
        int percent,
        double totalWeight)
    {
        // Example: 466 done, GPU weight 75 at 40 percent, total 541 gives (466 + 30) / 541 = about
        // 91.7, reported as 92.
        var overall = (completedWeight + partWeight * Math.Clamp(percent, 0, 100) / 100d)
                      / totalWeight * 100d;
        // Leave 100 for the caller's "done" report so the bar never flashes full and empty.
        progress?.Invoke((int)Math.Clamp(Math.Round(overall), 0, 99));
    }
}
