namespace VoiceInput.Core;

/// <summary>What the cloud transcription of every chunk of one session is asked with.</summary>
public sealed class TranscribeOptions
{
    /// <summary>An empty language lets the service detect it.</summary>
    public string Language { get; init; } = "";

    /// <summary>The user's spelling prompt, sent as the vocabulary the service should prefer.</summary>
    public string Prompt { get; init; } = "";
}

/// <summary>
/// Where the time of one chunk went. TotalMs is measured here around the whole request; the rest
/// is what the service reports, so NetworkAndPlatformMs is the part spent outside the service:
/// 900 ms in total of which the service spent 700 leaves 200 ms for upload, network and hosting.
/// </summary>
public sealed record TranscriptionTiming(double TotalMs, double ServerMs, double ProviderMs, double ParseMs, bool ColdStart)
{
    public double NetworkAndPlatformMs => Math.Max(0, TotalMs - ServerMs);
}

/// <summary>The text of one chunk as the service returned it, with its timing.</summary>
public sealed record TranscriptionResult(string Text, TranscriptionTiming Timing);

/// <summary>The assembled text of a whole session and how many chunks it was made of.</summary>
public sealed record TranscriptionSessionResult(string Text, int ChunkCount);

/// <summary>
/// One chunk's text. OverlapSeconds is the audio at its start that the previous chunk also held
/// (after a hard split), whose repeated words TranscriptAssembler collapses.
/// </summary>
public sealed record ChunkTranscript(int Index, string Text, double OverlapSeconds);

/// <summary>
/// A long recording failed part way: the chunks transcribed before the failure are kept in
/// PartialText so the user can still copy them.
/// </summary>
public sealed class LongTranscriptionException : Exception
{
    public LongTranscriptionException(string message, string partialText, Exception innerException)
        : base(message, innerException)
    {
        PartialText = partialText;
    }

    public string PartialText { get; }
}
