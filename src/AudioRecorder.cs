/*
 * Captures microphone audio as 16 kHz, 16-bit mono through NAudio's event-driven input and, unless
 * started in PCM-stream-only mode, writes it into a series of temporary WAV chunk files. Each
 * captured buffer is appended to the current chunk. The chunk is rotated when it reaches the hard
 * duration, carrying the last few seconds over as overlap, or earlier at the soft duration once
 * enough quiet has built up. The caller thread and the capture callback share all state under
 * _sync, and events are raised only after that lock is released. Start must precede Stop, and Stop
 * returns the last chunk plus the session duration.
 */
using NAudio.Wave;
using WaveIn = NAudio.Wave.WaveInEvent;

namespace VoiceInput.Windows;

internal sealed class AudioRecorder : IDisposable
{
    /// <summary>
    /// 16000 samples per second times 2 bytes times 1 channel, matching the format used in Start
    /// and RotateChunkLocked.
    /// </summary>
    private const int BytesPerSecond = 32000;

    private readonly object _sync = new();
    /// <summary>
    /// Ring buffer holding the most recent audio for hard-split overlap; the int cast truncates to
    /// whole seconds, so a 2-second overlap gives 64000 bytes.
    /// </summary>
    private readonly byte[] _recentAudio = new byte[BytesPerSecond * (int)RecordingLimits.HardSplitOverlap.TotalSeconds];
    private string _currentPath = "";
    private string _sessionId = "";

    private WaveIn? _waveIn;
    private WaveFileWriter? _writer;
    private Exception? _recordingError;
    private int _chunkIndex;
    private long _chunkAudioBytes;
    private long _totalAudioBytes;
    /// <summary>
    /// Bytes in consecutive buffers below the quiet threshold; any louder buffer resets it to zero.
    /// </summary>
    private long _quietAudioBytes;
    /// <summary>
    /// Overlap seconds written at the start of the current chunk, reported with that chunk when it
    /// is finalized.
    /// </summary>
    private double _currentChunkOverlapSeconds;
    private int _recentAudioCount;
    private int _recentAudioWriteIndex;
    private bool _hasReachedSessionLimit;
    /// <summary>
    /// Keeps CaptureFailed to one raise per session even if later buffers fail too.
    /// </summary>
    private bool _hasRaisedCaptureFailure;
    private bool _pcmStreamOnly;

    public event Action<float>? Level;
    public event Action<byte[], int>? PcmFrame;
    public event Action<RecordedAudioChunk>? ChunkCompleted;
    public event Action? SessionLimitReached;
    public event Action<Exception>? CaptureFailed;

    public bool IsRecording
    {
        get
        {
            lock (_sync)
            {
                return _waveIn is not null;
            }
        }
    }

    /// <summary>
    /// Any failure other than MicrophoneException is wrapped in one after the partly built device
    /// and file are removed.
    /// </summary>
    public void Start(string? microphoneName = null, bool pcmStreamOnly = false)
    {
        WaveIn? waveIn = null;
        WaveFileWriter? writer = null;
        var path = "";

        try
        {
            var device = MicrophoneCatalog.Resolve(microphoneName);

            waveIn = new WaveIn
            {
                DeviceNumber = device.DeviceNumber,
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 50
            };

            var sessionId = Guid.NewGuid().ToString("N");
            // In PCM-only mode no file is opened and path stays empty, so cleanup has nothing to
            // delete.
            if (!pcmStreamOnly)
            {
                path = CreateChunkPath(sessionId, 0);
                writer = new WaveFileWriter(path, waveIn.WaveFormat);
            }

            waveIn.DataAvailable += OnDataAvailable;
            waveIn.RecordingStopped += OnRecordingStopped;

            // The busy check runs only after the device and first file are prepared. If it throws,
            // CleanUpFailedStart removes them and leaves the running recording's fields alone.
            lock (_sync)
            {
                if (_waveIn is not null)
                    throw new InvalidOperationException("Already recording.");

                _sessionId = sessionId;
                _chunkIndex = 0;
                _chunkAudioBytes = 0;
                _totalAudioBytes = 0;
                _quietAudioBytes = 0;
                _currentChunkOverlapSeconds = 0;
                _recentAudioCount = 0;
                _recentAudioWriteIndex = 0;
                _hasReachedSessionLimit = false;
                _hasRaisedCaptureFailure = false;
                _pcmStreamOnly = pcmStreamOnly;
                _recordingError = null;
                _currentPath = path;
                _writer = writer;
                _waveIn = waveIn;
            }

            // Recording starts only after the fields are published, so the first callback finds
            // the writer; if this throws, CleanUpFailedStart sees its own device stored and clears
            // the fields.
            waveIn.StartRecording();
        }
        catch (MicrophoneException)
        {
            CleanUpFailedStart(waveIn, writer, path);
            throw;
        }
        catch (Exception ex)
        {
            CleanUpFailedStart(waveIn, writer, path);
            throw new MicrophoneException(
                "Typewave could not open this microphone. Check Windows microphone permissions, or choose another microphone in Settings.",
                ex);
        }
    }

    public RecordingStopResult Stop()
    {
        WaveIn? waveIn;
        // Clearing _waveIn first makes IsRecording false and makes a second Stop throw.
        lock (_sync)
        {
            waveIn = _waveIn;
            _waveIn = null;
        }

        if (waveIn is null)
            throw new InvalidOperationException("Not recording.");

        Exception? stopError = null;
        try
        {
            // A stop failure is kept instead of thrown so disposal and writer cleanup below still
            // run.
            waveIn.StopRecording();
        }
        catch (Exception ex)
        {
            stopError = ex;
        }
        finally
        {
            waveIn.Dispose();
        }

        RecordedAudioChunk? finalChunk = null;
        Exception? recordingError;
        lock (_sync)
        {
            // An error recorded by the capture callback takes precedence over one from
            // StopRecording.
            recordingError = _recordingError ?? stopError;
            _recordingError = null;
            // Computed before any writer cleanup; for example, 480000 bytes gives 15 seconds.
            var durationSeconds = _totalAudioBytes / (double)BytesPerSecond;
            if (recordingError is not null)
            {
                // A failed session discards its partial chunk file and returns no final chunk.
                DisposeCurrentWriterLocked(deleteFile: true);
            }
            else
            {
                // Can still be null when the current chunk received no bytes, in which case its
                // file has been deleted.
                finalChunk = _pcmStreamOnly ? null : FinalizeCurrentChunkLocked();
            }

            if (recordingError is not null)
            {
                throw new MicrophoneException(
                    "The microphone stopped working while recording. Reconnect it or choose another microphone in Settings.",
                    recordingError);
            }

            return new RecordingStopResult(finalChunk, durationSeconds);
        }
    }

    /// <summary>
    /// The final chunk file is deleted because no caller receives it; chunks already handed out
    /// through ChunkCompleted are left alone, and every error is swallowed.
    /// </summary>
    public void Dispose()
    {
        if (IsRecording)
        {
            try
            {
                var result = Stop();
                if (result.FinalChunk is not null)
                    TryDelete(result.FinalChunk.Path);
            }
            catch
            {
            }
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // The level is computed before taking the lock, keeping the locked section short.
        var level = CalculateRms(e.Buffer, e.BytesRecorded);
        RecordedAudioChunk? completedChunk = null;
        var shouldStopAtSessionLimit = false;
        Exception? captureFailure = null;

        lock (_sync)
        {
            // Buffers are dropped once the writer is gone, the limit is hit or an error is stored;
            // no events are raised for them.
            if ((!_pcmStreamOnly && _writer is null) || _hasReachedSessionLimit || _recordingError is not null)
                return;

            try
            {
                if (_pcmStreamOnly)
                {
                    _chunkAudioBytes += e.BytesRecorded;
                    _totalAudioBytes += e.BytesRecorded;
                    // This mode measures against LiveTranscriptionSession's limit rather than
                    // RecordingLimits.
                    if (_totalAudioBytes / (double)BytesPerSecond >= LiveTranscriptionSession.MaxSessionDuration.TotalSeconds)
                    {
                        _hasReachedSessionLimit = true;
                        shouldStopAtSessionLimit = true;
                    }
                }
                else
                {
                    _writer!.Write(e.Buffer, 0, e.BytesRecorded);
                    _chunkAudioBytes += e.BytesRecorded;
                    _totalAudioBytes += e.BytesRecorded;
                    AppendRecentAudioLocked(e.Buffer, e.BytesRecorded);
                    _quietAudioBytes = level < 0.012f ? _quietAudioBytes + e.BytesRecorded : 0;

                    var sessionSeconds = _totalAudioBytes / (double)BytesPerSecond;
                    var chunkSeconds = _chunkAudioBytes / (double)BytesPerSecond;
                    var quietSeconds = _quietAudioBytes / (double)BytesPerSecond;
                    // The session limit is checked first, then the hard split, and the soft split
                    // needs both the soft length and enough trailing quiet.
                    if (sessionSeconds >= RecordingLimits.MaxSessionDuration.TotalSeconds)
                    {
                        _hasReachedSessionLimit = true;
                        completedChunk = FinalizeCurrentChunkLocked();
                        shouldStopAtSessionLimit = true;
                    }
                    else if (chunkSeconds >= RecordingLimits.HardChunkDuration.TotalSeconds)
                    {
                        // The recent audio is copied into the new chunk so speech cut at a hard
                        // boundary appears in both chunks.
                        completedChunk = RotateChunkLocked(includeHardSplitOverlap: true);
                    }
                    else if (chunkSeconds >= RecordingLimits.SoftChunkDuration.TotalSeconds &&
                        quietSeconds >= RecordingLimits.RequiredChunkSilence.TotalSeconds)
                    {
                        completedChunk = RotateChunkLocked(includeHardSplitOverlap: false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Storing the error stops further writes, and Stop later rethrows it as a
                // MicrophoneException.
                _recordingError = ex;
                DisposeCurrentWriterLocked(deleteFile: true);
                if (!_hasRaisedCaptureFailure)
                {
                    _hasRaisedCaptureFailure = true;
                    captureFailure = ex;
                }
            }
        }

        // Handlers run outside the lock, so they never block the capture callback's state updates.
        Level?.Invoke(level);
        if (e.BytesRecorded > 0)
            PcmFrame?.Invoke(e.Buffer, e.BytesRecorded);

        if (completedChunk is not null)
            ChunkCompleted?.Invoke(completedChunk);
        if (shouldStopAtSessionLimit)
            SessionLimitReached?.Invoke();
        if (captureFailure is not null)
            CaptureFailed?.Invoke(captureFailure);
    }

    /// <summary>
    /// Only failed stops are recorded, and an earlier error is kept.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is null)
            return;

        lock (_sync)
        {
            _recordingError ??= e.Exception;
        }
    }

    private RecordedAudioChunk? RotateChunkLocked(bool includeHardSplitOverlap)
    {
        // The overlap is snapshotted before the current chunk is closed or any state changes.
        var overlap = includeHardSplitOverlap ? GetRecentAudioLocked() : [];
        var nextChunkIndex = _chunkIndex + 1;
        var nextPath = CreateChunkPath(_sessionId, nextChunkIndex);
        // The next file is opened before the current one is finalized, so a failure here leaves
        // the current chunk in place for the error path.
        var nextWriter = new WaveFileWriter(nextPath, new WaveFormat(16000, 16, 1));

        var completedChunk = FinalizeCurrentChunkLocked();
        if (completedChunk is null)
        {
            throw new InvalidOperationException("The completed recording chunk was empty.");
        }

        _chunkIndex = nextChunkIndex;
        _currentPath = nextPath;
        _writer = nextWriter;
        _chunkAudioBytes = 0;
        _quietAudioBytes = 0;
        // Overlap bytes count toward the new chunk's byte total, so its reported duration includes
        // them.
        _currentChunkOverlapSeconds = includeHardSplitOverlap ? RecordingLimits.HardSplitOverlap.TotalSeconds : 0;
        if (overlap.Length > 0)
        {
            _writer.Write(overlap, 0, overlap.Length);
            _chunkAudioBytes = overlap.Length;
        }
        return completedChunk;
    }

    /// <summary>
    /// Detaches the writer and counters first, so later calls see no open chunk even if disposal
    /// throws; _chunkIndex is still the finished chunk's index because RotateChunkLocked advances
    /// it afterwards.
    /// </summary>
    private RecordedAudioChunk? FinalizeCurrentChunkLocked()
    {
        var writer = _writer;
        var path = _currentPath;
        var audioBytes = _chunkAudioBytes;
        var overlapSeconds = _currentChunkOverlapSeconds;
        _writer = null;
        _currentPath = "";
        _chunkAudioBytes = 0;
        _currentChunkOverlapSeconds = 0;

        if (writer is null)
            return null;

        writer.Dispose();

        if (audioBytes <= 0)
        {
            TryDelete(path);
            return null;
        }

        // For example, 960000 bytes gives a 30-second chunk.
        return new RecordedAudioChunk(
            _chunkIndex,
            path,
            audioBytes,
            DurationSeconds: audioBytes / (double)BytesPerSecond,
            overlapSeconds);
    }

    private void DisposeCurrentWriterLocked(bool deleteFile)
    {
        var writer = _writer;
        var path = _currentPath;
        _writer = null;
        _currentPath = "";
        _chunkAudioBytes = 0;
        _currentChunkOverlapSeconds = 0;

        try { writer?.Dispose(); } catch { }
        if (deleteFile)
            TryDelete(path);
    }

    private void AppendRecentAudioLocked(byte[] buffer, int count)
    {
        if (_recentAudio.Length == 0)
            return;

        // When the buffer is larger than the ring, only its last ring-length bytes matter: with a
        // 64000-byte ring and 100000 bytes, copying starts at offset 36000.
        var start = Math.Max(0, count - _recentAudio.Length);
        for (var i = start; i < count; i++)
        {
            _recentAudio[_recentAudioWriteIndex] = buffer[i];
            _recentAudioWriteIndex = (_recentAudioWriteIndex + 1) % _recentAudio.Length;
            _recentAudioCount = Math.Min(_recentAudioCount + 1, _recentAudio.Length);
        }
    }

    private byte[] GetRecentAudioLocked()
    {
        var result = new byte[_recentAudioCount];
        // The oldest byte sits count bytes behind the write index, wrapped around the ring; for a
        // full 10-byte ring with write index 3, bytes are read from 3 to 9 and then 0 to 2.
        var start = (_recentAudioWriteIndex - _recentAudioCount + _recentAudio.Length) % _recentAudio.Length;
        for (var i = 0; i < _recentAudioCount; i++)
            result[i] = _recentAudio[(start + i) % _recentAudio.Length];
        return result;
    }

    /// <summary>
    /// Disposes the device and writer from a failed start and deletes its file, swallowing errors
    /// so the original exception is what surfaces.
    /// </summary>
    private void CleanUpFailedStart(WaveIn? waveIn, WaveFileWriter? writer, string path)
    {
        lock (_sync)
        {
            // Only a start that got as far as storing its device resets the fields; after the busy
            // check they still belong to the recording in progress.
            if (ReferenceEquals(_waveIn, waveIn))
            {
                _waveIn = null;
                _writer = null;
                _currentPath = "";
            }
        }

        try { writer?.Dispose(); } catch { }
        try { waveIn?.Dispose(); } catch { }
        TryDelete(path);
    }

    /// <summary>
    /// Root mean square of 16-bit samples scaled by short.MaxValue, giving about 0.5 when every
    /// sample is 16384 in size; a trailing odd byte is ignored and an empty buffer gives 0.
    /// </summary>
    private static float CalculateRms(byte[] buffer, int bytesRecorded)
    {
        var samples = bytesRecorded / sizeof(short);
        if (samples == 0) return 0;

        double sum = 0;
        for (int i = 0; i + 1 < bytesRecorded; i += sizeof(short))
        {
            var sample = BitConverter.ToInt16(buffer, i);
            sum += sample * (double)sample;
        }

        var rms = Math.Sqrt(sum / samples);
        return (float)(rms / short.MaxValue);
    }

    private static string CreateChunkPath(string sessionId, int chunkIndex)
    {
        // The index is zero-padded to three digits, so chunk 7 ends in -007.wav.
        return Path.Combine(
            Path.GetTempPath(),
            $"typewave-{sessionId}-{chunkIndex:000}.wav");
    }

    private static void TryDelete(string? path)
    {
        // An empty path means no file was created; deletion errors are ignored.
        if (string.IsNullOrWhiteSpace(path)) return;
        try { File.Delete(path); } catch { }
    }
}
