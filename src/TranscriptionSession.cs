namespace VoiceInput.Windows;

using System.Collections.Concurrent;
using System.IO;
using System.Threading.Channels;
using VoiceInput.Core;

/// <summary>
/// The cloud twin of LocalTranscriptionSession: each recorded chunk is uploaded as soon as the
/// recorder hands it over, while later speech keeps recording, so only the last chunk is left to
/// wait for at stop. Translate asks the service for English; an Agent prompt is a plain
/// transcription.
/// </summary>
internal sealed class TranscriptionSession
{
    private readonly VoiceInputApiClient _api;
    private readonly string _apiBaseUrl;
    private readonly string _accessToken;
    private readonly TranscribeOptions _options;
    private readonly bool _translate;
    private readonly Channel<RecordedAudioChunk> _chunks;
    private readonly Task _worker;
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>Files not yet uploaded, which a cancel deletes. The byte value is unused.</summary>
    private readonly ConcurrentDictionary<string, byte> _pendingPaths = new();
    private readonly List<ChunkTranscript> _transcripts = [];
    private Exception? _failure;
    private int _queuedCount;
    private int _completedCount;
    private int _isCompleting;

    public TranscriptionSession(
        VoiceInputApiClient api,
        VoiceAction action,
        string apiBaseUrl,
        string accessToken,
        TranscribeOptions options)
    {
        _api = api;
        _apiBaseUrl = apiBaseUrl;
        _accessToken = accessToken;
        _options = options;
        _translate = action == VoiceAction.Translate;
        // One reader uploads in queue order; the recorder's callbacks are the writers.
        _chunks = Channel.CreateUnbounded<RecordedAudioChunk>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });
        _worker = ProcessChunksAsync();
    }

    public event Action<int, int>? ProgressChanged;

    public int QueuedCount => Volatile.Read(ref _queuedCount);
    public int CompletedCount => Volatile.Read(ref _completedCount);

    public void QueueChunk(RecordedAudioChunk chunk)
    {
        if (Volatile.Read(ref _isCompleting) != 0)
            throw new InvalidOperationException("The transcription session is already finishing.");

        // An empty chunk has nothing to upload: its file goes and the counts stay.
        if (chunk.AudioBytes <= 0)
        {
            TryDelete(chunk.Path);
            return;
        }

        // Counted before the write, so the worker never finishes a chunk that is not yet counted.
        _pendingPaths.TryAdd(chunk.Path, 0);
        Interlocked.Increment(ref _queuedCount);
        if (!_chunks.Writer.TryWrite(chunk))
        {
            Interlocked.Decrement(ref _queuedCount);
            _pendingPaths.TryRemove(chunk.Path, out _);
            throw new InvalidOperationException("Could not queue the recorded audio chunk.");
        }
        ProgressChanged?.Invoke(CompletedCount, QueuedCount);
    }

    public async Task<TranscriptionSessionResult> CompleteAsync()
    {
        if (Interlocked.Exchange(ref _isCompleting, 1) != 0)
            throw new InvalidOperationException("The transcription session is already finishing.");

        _chunks.Writer.TryComplete();
        await _worker.ConfigureAwait(true);

        // The chunks done before a failure still make the partial text the exception carries.
        var transcript = TranscriptAssembler.Assemble(_transcripts);
        if (_failure is not null)
        {
            throw new LongTranscriptionException(
                "Part of this recording could not be transcribed. The completed portion is available to copy.",
                transcript,
                _failure);
        }
        return new TranscriptionSessionResult(transcript, QueuedCount);
    }

    public async Task CancelAsync()
    {
        Interlocked.Exchange(ref _isCompleting, 1);
        _chunks.Writer.TryComplete();
        _cancellation.Cancel();
        try
        {
            await _worker.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }

        foreach (var path in _pendingPaths.Keys)
        {
            TryDelete(path);
            _pendingPaths.TryRemove(path, out _);
        }
    }

    private async Task ProcessChunksAsync()
    {
        await foreach (var chunk in _chunks.Reader.ReadAllAsync(_cancellation.Token))
        {
            // After a failure the rest is drained untranscribed, so no text follows a gap.
            if (_failure is not null)
            {
                Forget(chunk.Path);
                continue;
            }
            try
            {
                var result = await _api.TranscribeAsync(
                    _apiBaseUrl,
                    _accessToken,
                    chunk.Path,
                    _options,
                    _translate,
                    _cancellation.Token);

                LatencyLog.Append(result.Timing, chunk.AudioBytes, chunk.DurationSeconds * 1000);
                _transcripts.Add(new(chunk.Index, result.Text, chunk.OverlapSeconds));
                Forget(chunk.Path);
                Interlocked.Increment(ref _completedCount);
                ProgressChanged?.Invoke(CompletedCount, QueuedCount);
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                // The audio of a failed chunk cannot be sent again later, so its file goes too.
                _failure = error;
                Forget(chunk.Path);
            }
        }
    }

    private void Forget(string path)
    {
        TryDelete(path);
        _pendingPaths.TryRemove(path, out _);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
