namespace VoiceInput.Windows;

/// <summary>
/// Shared recording-length limits, and the VAD-aware chunking constants.
/// Transcription chunking, the whole-session cap, and the cap hint all
/// reference these values rather than redefining them.
/// </summary>
/// <remarks>
/// The capture WAV is 16 kHz mono 16-bit, i.e. 32,000 bytes per second.
/// </remarks>
internal static class RecordingLimits
{
    /// <summary>PCM byte rate of the 16 kHz mono 16-bit capture WAV.</summary>
    public const int BytesPerSecond = 32_000;

    /// <summary>Single-request upload ceiling, kept conservative to leave
    /// room for HTTP overhead.</summary>
    public const int MaxUploadBytes = 4_000_000;

    /// <summary>VAD: normalized RMS below this counts as silence.</summary>
    public const float ChunkSilenceRmsThreshold = 0.012f;

    /// <summary>Chunks begin ending at the first confirmed lull after this
    /// much captured audio.</summary>
    public static readonly TimeSpan SoftChunkDuration = TimeSpan.FromSeconds(90);

    /// <summary>Hard cut with overlap when no lull exists inside 110s
    /// (unbroken speech, or line noise defeating the VAD).</summary>
    public static readonly TimeSpan HardChunkDuration = TimeSpan.FromSeconds(110);

    /// <summary>Overlap re-covered after a hard cut so words at the boundary
    /// are transcribed in full; duplicates at the seam are collapsed later.</summary>
    public static readonly TimeSpan HardSplitOverlap = TimeSpan.FromSeconds(1);

    /// <summary>Silence required contiguously before the soft boundary.</summary>
    public static readonly TimeSpan RequiredChunkSilence = TimeSpan.FromMilliseconds(350);

    /// <summary>Whole-session length cap; warning announced at the last minute.</summary>
    public static readonly TimeSpan MaxSessionDuration = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The warning fires 14 minutes into the 15-minute session.
    /// </summary>
    public static readonly TimeSpan SessionWarningTime = MaxSessionDuration - TimeSpan.FromMinutes(1);
}
