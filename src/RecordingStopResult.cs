/*
 * Immutable records describing recorded audio chunk files and the result returned when recording
 * stops.
 */
using System.IO;
using VoiceInput.Core;

namespace VoiceInput.Windows;

internal sealed record RecordedAudioChunk(
    int Index,
    string Path,
    long AudioBytes,
    double DurationSeconds,
    double OverlapSeconds);

internal sealed record RecordingStopResult(RecordedAudioChunk FinalChunk, double DurationSeconds);
