/*
 * Runs a background worker that pulls recorded audio chunks from an unbounded channel and
 * transcribes them one after another through LocalTranscriptionService, while callers keep adding
 * chunks. Each chunk's file stays in _pendingPaths until it is transcribed, drained or deleted, so
 * CancelAsync can remove the leftovers. A session ends once, through CompleteAsync, which waits
 * for the queue and assembles the chunk texts, or through CancelAsync. After either one,
 * QueueChunk throws.
 */
namespace VoiceInput.Windows;

using System.Collections.Concurrent;
using System.IO;
using System.Threading.Channels;
using VoiceInput.Core;

/// <summary>Transcribes recorded chunks one at a time while later speech keeps
/// recording.</summary>
internal sealed class LocalTranscriptionSession
{
    private readonly LocalTranscriptionService _service;
    private readonly string _language;
    private readonly bool _translate;
    private readonly Channel<RecordedAudioChunk> _chunks;
    private readonly Task _worker;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly ConcurrentDictionary<string, byte> _pendingPaths = new();
    private readonly List<ChunkTranscript> _transcripts = [];
    private Exception? _failure;
    private int _queuedCount;
    private int _completedCount;
    private int _isCompleting;

    public LocalTranscriptionSession(
        LocalTranscriptionService service,
        string language,
        bool translate = false)
    {
        _service = service;
        _language = language ?? "";
        _translate = translate;
        _chunks = Channel.CreateUnbounded<RecordedAudioChunk>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });
        // The worker starts here and waits on the channel until chunks arrive or the writer is
        // completed.
        _worker = ProcessChunksAsync();
    }

    public event Action<int, int>? ProgressChanged;

    public int QueuedCount => Volatile.Read(ref _queuedCount);
    public int CompletedCount => Volatile.Read(ref _completedCount);

    public void QueueChunk(RecordedAudioChunk chunk)
    {
        if (Volatile.Read(ref _isCompleting) != 0)
            throw new InvalidOperationException("The transcription session is already finishing.");

        // Empty chunks are discarded and their files deleted, without counting toward progress.
        if (chunk.AudioBytes <= 0)
        {
            TryDelete(chunk.Path);
            return;
        }

        // The path is tracked and the count raised before the write, so the worker can never
        // finish a chunk before it is counted and report more completed than queued.
        _pendingPaths.TryAdd(chunk.Path, 0);
        Interlocked.Increment(ref _queuedCount);
        // An unbounded channel rejects a write only once its writer is completed, which can happen
        // when completion or cancellation slips in after the check above.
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

        // Completing the writer lets the worker's loop end after the remaining chunks, so awaiting
        // it means every queued chunk was either transcribed or discarded.
        _chunks.Writer.TryComplete();
        await _worker.ConfigureAwait(true);

        var transcript = TranscriptAssembler.Assemble(_transcripts);
        // The assembled text covers only chunks finished before the first failure, and it is
        // carried inside the exception.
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

        // Files of chunks still queued or in progress when cancellation hit are deleted here.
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
            // After the first failure, the rest of the queue is drained without transcribing, so
            // later text never follows a gap; the drained files are deleted all the same.
            if (_failure is not null)
            {
                TryDelete(chunk.Path);
                _pendingPaths.TryRemove(chunk.Path, out _);
                continue;
            }
            try
            {
                var result = await _service.TranscribeAsync(
                    chunk.Path,
                    _language,
                    _translate,
                    _cancellation.Token);

                _transcripts.Add(new(chunk.Index, result.Text, chunk.OverlapSeconds));
                TryDelete(chunk.Path);
                _pendingPaths.TryRemove(chunk.Path, out _);
                Interlocked.Increment(ref _completedCount);
                ProgressChanged?.Invoke(CompletedCount, QueuedCount);
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                // The failed chunk's audio is not tried again, so its file goes too.
                _failure = error;
                TryDelete(chunk.Path);
                _pendingPaths.TryRemove(chunk.Path, out _);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
