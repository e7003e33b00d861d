/*
 * Appends one CSV timing row per call to a file in the app's folder under local application data,
 * writing the header line first when the file doesn't exist yet.
 */
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>
/// Append-only CSV log at %LOCALAPPDATA%\Typewave\latency.csv. One row per
/// successful dictation.
/// </summary>
internal static class LatencyLog
{
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Typewave", "latency.csv");

    public static void Append(TranscriptionTiming timing, long audioBytes, double recordingMs)
    {
        try
        {
            // Runs on every call and does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            if (!File.Exists(FilePath))
                File.AppendAllText(FilePath,
                    "timestamp_utc,total_ms,server_ms,groq_ms,parse_ms,network_platform_ms,cold_start,audio_bytes,recording_ms" +
                    Environment.NewLine);

            // Invariant culture keeps '.' as the decimal mark so locale commas can't split fields;
            // for example 1234.56 ms is written as 1234.6.
            var row = string.Join(",",
                DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                timing.TotalMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                timing.ServerMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                timing.ProviderMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                timing.ParseMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                timing.NetworkAndPlatformMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                timing.ColdStart ? "true" : "false",
                audioBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                recordingMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            File.AppendAllText(FilePath, row + Environment.NewLine);
        }
        catch { /* latency logging must never break transcription */ }
    }
}
