/*
 * Streams microphone PCM over a WebSocket to a live transcription session and gathers the
 * finalized text. StartAsync gets a session URL through the API client, connects, sends a setup
 * message carrying mode, language codes and vocabulary, starts the receive loop, then sends the
 * audio buffered in the meantime. AppendPcm queues audio under _sync, and once setup is sent,
 * drains it as 3200-byte base64 JSON messages, one send at a time under _sendLock. The receive
 * loop raises interim events and appends final text to _finalText. CompleteAsync ends the turn,
 * waits for trailing results, returns the text and reports usage once; CancelAsync reports and
 * closes; DisposeAsync waits for the receive loop and frees resources.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>
/// Client half of the server-brokered Gemini Live pipeline. Mic PCM is streamed
/// to the Live session URL the server provides; finalized speech is committed as it
/// arrives, and the assembled text is produced when the session completes.
/// </summary>
internal sealed class LiveTranscriptionSession : IAsyncDisposable
{
    public static readonly TimeSpan MaxSessionDuration = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan SessionWarningTime = TimeSpan.FromMinutes(9);
    /// <summary>
    /// Bounds the URL request, connect, setup send and first drain in StartAsync; if this timer
    /// alone expires, StartAsync throws TimeoutException.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// At the 16000 × 2 = 32000 bytes per second used throughout, one chunk is 100 ms of audio.
    /// </summary>
    private const int TargetChunkBytes = 3200;
    private const string AudioMime = "audio/pcm;rate=16000";

    private readonly VoiceInputApiClient _api;
    private readonly string _apiBaseUrl;
    private readonly string _accessToken;
    private readonly bool _smart;
    private readonly string[] _vocabulary;
    private readonly string[] _languageCodes;
    private readonly ClientWebSocket _socket = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Audio captured but not yet sent, including everything recorded before setup completes;
    /// guarded by _sync.
    /// </summary>
    private readonly MemoryStream _pcmBuffer = new();
    private readonly StringBuilder _finalText = new();
    /// <summary>
    /// Guards _pcmBuffer, _finalText, _audioSeconds, _readyToSend and _prerollBytes.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Allows one WebSocket send at a time, since ClientWebSocket supports only one outstanding
    /// send.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Lets only one drain run at a time, so chunks go out in capture order.
    /// </summary>
    private readonly SemaphoreSlim _drainLock = new(1, 1);
    /// <summary>
    /// Completed after setup is sent, faulted by FailConnect, and canceled by CancelAsync or
    /// DisposeAsync; SignalAudioStreamEndAsync awaits it. Continuations run asynchronously, so
    /// waiters don't resume on the completing thread.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _receiveTask;
    private int _finalWordCount;
    private double _audioSeconds;                 // audio sent this session
    /// <summary>
    /// Bytes buffered before setup finished; CompleteAsync lengthens its tail wait based on this
    /// count.
    /// </summary>
    private int _prerollBytes;
    /// <summary>
    /// Flipped from 0 to 1 with Interlocked.Exchange, so usage is reported at most once across
    /// CompleteAsync and CancelAsync.
    /// </summary>
    private int _usageReported;
    private bool _readyToSend;
    private bool _connectFailed;
    private bool _streamEnded;
    private bool _disposed;

    public event Action<string>? InterimUpdated;
    public event Action<string>? FinalCommitted;
    public event Action<string>? Failed;

    public bool ConnectFailed => Volatile.Read(ref _connectFailed);

    public string AssembledText
    {
        get
        {
            lock (_sync)
                return _finalText.ToString().Trim();
        }
    }

    public int FinalWordCount => Volatile.Read(ref _finalWordCount);

    public LiveTranscriptionSession(
        VoiceInputApiClient api,
        string apiBaseUrl,
        string accessToken,
        bool smart,
        IEnumerable<string>? vocabulary = null,
        IEnumerable<string>? languageCodes = null)
    {
        _api = api;
        _apiBaseUrl = apiBaseUrl;
        _accessToken = accessToken;
        _smart = smart;
        // Blank entries are dropped, the rest trimmed, and at most 100 kept; a null list becomes
        // an empty array.
        _vocabulary = vocabulary?.Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim()).Take(100).ToArray() ?? [];
        _languageCodes = GeminiLanguages.Normalize(languageCodes);
    }

    /// <summary>
    /// Connects to the Live session, sends the setup message, and returns once
    /// audio queued so far has been flushed. Throws on a non-recoverable
    /// connect/setup failure so the caller can fall back to batch transcription.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        using var timeout = new CancellationTokenSource(ConnectTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _cts.Token, timeout.Token);

        try
        {
            var liveToken = await _api.MintLiveTokenAsync(
                _apiBaseUrl, _accessToken, _smart, _vocabulary, _languageCodes, linked.Token)
                .ConfigureAwait(false);
            // A URL that isn't absolute fails like any other connect error, through FailConnect.
            if (!Uri.TryCreate(liveToken.WsUrl, UriKind.Absolute, out var uri))
                throw new InvalidOperationException("The Live session URL is invalid.");

            await _socket.ConnectAsync(uri, linked.Token).ConfigureAwait(false);

            // The two setup shapes differ only in the mode string; an empty vocabulary is
            // serialized as null rather than as an empty array.
            object speechConfig = _smart
                ? new
                {
                    model = "models/gemini-3.5-transcribe-live",
                    generationConfig = new { responseModalities = new[] { "TEXT" } },
                    inputAudioTranscription = new
                    {
                        languageCodes = _languageCodes,
                        mode = "SMART",
                        vocabulary = _vocabulary.Length > 0 ? _vocabulary : null
                    }
                }
                : new
                {
                    model = "models/gemini-3.5-transcribe-live",
                    generationConfig = new { responseModalities = new[] { "TEXT" } },
                    inputAudioTranscription = new
                    {
                        languageCodes = _languageCodes,
                        mode = "VERBATIM",
                        vocabulary = _vocabulary.Length > 0 ? _vocabulary : null
                    }
                };

            var setup = new { setup = speechConfig };

            await SendJsonAsync(setup, linked.Token).ConfigureAwait(false);
            // The receive loop gets the session token, not the linked one, so the connect timeout
            // doesn't stop it.
            _receiveTask = ReceiveLoopAsync(_cts.Token);

            // Only stream audio after the setup message has been sent.
            lock (_sync)
            {
                // The count is taken under the same lock that enables sending, so it covers
                // exactly the audio captured before sends were allowed.
                _prerollBytes = (int)_pcmBuffer.Length;
                _readyToSend = true;
            }
            _ready.TrySetResult();
            // Only whole 3200-byte chunks go out here; a remainder waits for more audio or for the
            // final flush.
            await DrainPendingAudioAsync(flushPartial: false, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested
                                                 && !_cts.IsCancellationRequested
                                                 && !cancellationToken.IsCancellationRequested)
        {
            FailConnect("Live transcription took too long to connect.");
            throw new TimeoutException("Live transcription took too long to connect.");
        }
        catch (OperationCanceledException)
        {
            _ready.TrySetCanceled(cancellationToken);
            throw;
        }
        catch (Exception ex)
        {
            // Any other error marks the connect as failed, faults _ready and raises Failed before
            // rethrowing.
            FailConnect(ex.Message);
            throw;
        }
    }

    /// <summary>Queues captured PCM and forwards it once the session is ready. Non-blocking.</summary>
    public void AppendPcm(byte[] buffer, int count)
    {
        // These checks run without the lock; _streamEnded is checked again under it so no audio is
        // queued after the final flush has emptied the buffer.
        if (count <= 0 || _streamEnded || _disposed)
            return;

        bool ready;
        lock (_sync)
        {
            if (_streamEnded)
                return;
            _pcmBuffer.Write(buffer, 0, count);
            ready = _readyToSend;
        }

        if (ready)
            _ = DrainPendingAudioAsync(flushPartial: false, _cts.Token);
    }

    /// <summary>
    /// Flushes queued audio to Gemini and signals the end of this dictation turn.
    /// The socket stays open so a later turn can continue in the same session.
    /// </summary>
    public async Task SignalAudioStreamEndAsync()
    {
        if (_streamEnded)
            return;

        try
        {
            // Waits for setup so the end marker can't precede setup or the queued pre-roll; after
            // a connect failure or a cancellation, it only marks the stream ended.
            await _ready.Task.WaitAsync(_cts.Token).ConfigureAwait(false);
        }
        catch when (_connectFailed || _cts.IsCancellationRequested)
        {
            _streamEnded = true;
            return;
        }

        // Set before the flush so AppendPcm stops queuing audio that would arrive after the end
        // marker.
        _streamEnded = true;
        if (_socket.State != WebSocketState.Open)
            return;

        // Flush mode also sends the trailing partial chunk, so every byte goes out before the end
        // marker.
        await DrainPendingAudioAsync(flushPartial: true, _cts.Token).ConfigureAwait(false);
        await SendJsonAsync(new { realtimeInput = new { audioStreamEnd = true } }, _cts.Token)
            .ConfigureAwait(false);
    }

    /// <summary>Ends the turn, lets in-flight transcription land, then reports session usage.</summary>
    public async Task<TranscriptionSessionResult> CompleteAsync()
    {
        try
        {
            await SignalAudioStreamEndAsync().ConfigureAwait(false);

            // Give Gemini a tail window that scales with the audio buffered
            // before the session was ready (pre-roll).
            var prerollMs = _prerollBytes * 1000.0 / (16000.0 * 2.0);
            var tailMs = (int)Math.Min(2000, prerollMs / 2.0);
            await Task.Delay(750 + tailMs, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Swallow — we still assemble whatever finalized before the deadline.
        }

        // Read after the wait so that finals arriving during it are included.
        var text = AssembledText;
        var words = VoiceInputApiClient.CountWords(text);
        Volatile.Write(ref _finalWordCount, words);
        ReportUsageOnce(text, words);

        return new TranscriptionSessionResult(text, Math.Max(1, words > 0 ? 1 : 0));
    }

    /// <summary>Tears the live session down without committing. Still reports usage for audio sent.</summary>
    public async Task CancelAsync()
    {
        // Usage is reported before cancelling, so audio already sent is still counted.
        var text = AssembledText;
        var words = VoiceInputApiClient.CountWords(text);
        Volatile.Write(ref _finalWordCount, words);
        ReportUsageOnce(text, words);

        _streamEnded = true;
        // Stops the receive loop, any running drain and any pending wait on _ready.
        _cts.Cancel();
        _ready.TrySetCanceled();

        try
        {
            if (_socket.State == WebSocketState.Open)
            {
                // CancellationToken.None keeps the close from being aborted by the token that was
                // just cancelled.
                await _socket
                    .CloseAsync(WebSocketCloseStatus.NormalClosure, "cancel", CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // Already closed or closing.
        }
    }

    private void FailConnect(string message)
    {
        message = "Could not start Live transcription: " + message;
        // ConnectFailed and SignalAudioStreamEndAsync both read this flag.
        Volatile.Write(ref _connectFailed, true);
        _ready.TrySetException(new InvalidOperationException(message));
        Failed?.Invoke(message);
    }

    private void ReportUsageOnce(string text, int words)
    {
        if (Interlocked.Exchange(ref _usageReported, 1) != 0)
            return;

        // Nothing is reported when there are no words and no audio was sent.
        if (words <= 0 && _audioSeconds <= 0)
            return;

        // Not awaited; the outcome of the usage call isn't observed here.
        _ = _api.RecordLiveUsageAsync(
            _apiBaseUrl,
            _accessToken,
            text,
            words,
            _audioSeconds);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        _streamEnded = true;
        _cts.Cancel();
        _ready.TrySetCanceled();

        // Awaited before the socket is disposed, so the loop has finished reading from it.
        if (_receiveTask != null)
        {
            try
            {
                await _receiveTask.ConfigureAwait(false);
            }
            catch
            {
                // Receive loop already exited on cancel/close.
            }
        }

        _socket.Dispose();
        _cts.Dispose();
        _pcmBuffer.Dispose();
        _sendLock.Dispose();
        _drainLock.Dispose();
    }

    private async Task DrainPendingAudioAsync(bool flushPartial, CancellationToken ct)
    {
        // The lock is released only if WaitAsync succeeded; a cancelled wait never acquired it.
        var lockTaken = false;
        try
        {
            await _drainLock.WaitAsync(ct).ConfigureAwait(false);
            lockTaken = true;

            while (!ct.IsCancellationRequested)
            {
                byte[]? chunk = null;
                List<byte[]>? fullChunks;
                lock (_sync)
                {
                    fullChunks = ExtractFullChunksLocked();
                    // The partial remainder is taken only in flush mode and is sent after the
                    // whole chunks: 7000 buffered bytes go out as 3200, 3200, then 600.
                    if (flushPartial && _pcmBuffer.Length > 0)
                    {
                        chunk = _pcmBuffer.ToArray();
                        _pcmBuffer.SetLength(0);
                    }
                }

                if (fullChunks.Count == 0 && chunk is null)
                    break;

                foreach (var pending in fullChunks)
                    await SendAudioChunkAsync(pending, pending.Length, ct).ConfigureAwait(false);

                if (chunk is { Length: > 0 })
                    await SendAudioChunkAsync(chunk, chunk.Length, ct).ConfigureAwait(false);

                // Flush mode makes a single pass; otherwise the loop repeats until the buffer
                // holds less than one chunk.
                if (flushPartial)
                    break;

                // More audio may have accumulated while we were sending; loop to drain it.
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex.Message);
        }
        finally
        {
            if (lockTaken)
                _drainLock.Release();
        }
    }

    /// <summary>
    /// The caller must hold _sync. Each pass copies the first 3200 bytes and rewrites the remainder
    /// at the start of the buffer, so 7000 bytes yield two chunks and leave 600.
    /// </summary>
    private List<byte[]> ExtractFullChunksLocked()
    {
        var chunks = new List<byte[]>();
        while (_pcmBuffer.Length >= TargetChunkBytes)
        {
            var pending = new byte[TargetChunkBytes];
            _pcmBuffer.Position = 0;
            var read = _pcmBuffer.Read(pending, 0, TargetChunkBytes);
            var remaining = (int)(_pcmBuffer.Length - read);
            var rest = new byte[remaining];
            if (remaining > 0)
                _pcmBuffer.Read(rest, 0, remaining);

            _pcmBuffer.SetLength(0);
            if (rest.Length > 0)
                _pcmBuffer.Write(rest, 0, rest.Length);

            if (read > 0)
            {
                if (read < pending.Length)
                    Array.Resize(ref pending, read);
                chunks.Add(pending);
            }
        }

        return chunks;
    }

    private async Task SendAudioChunkAsync(byte[] chunk, int length, CancellationToken ct)
    {
        if (length <= 0)
            return;

        try
        {
            // Seconds are added before the send, so a chunk whose send fails is still counted; a
            // 3200-byte chunk adds 0.1 s.
            lock (_sync)
                _audioSeconds += length / (16000.0 * 2.0);

            var data = Convert.ToBase64String(chunk, 0, length);
            var message = new
            {
                realtimeInput = new
                {
                    audio = new { data, mimeType = AudioMime }
                }
            };

            await SendJsonAsync(message, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Failed?.Invoke(ex.Message);
        }
    }

    private async Task SendJsonAsync(object payload, CancellationToken ct)
    {
        // Anonymous objects serialize with their C# property names, so the camelCase names become
        // the field names sent on the wire.
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);

        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Each payload is sent as one complete text frame.
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Messages larger than 64 KB arrive across several receives and are joined in the message
        // stream.
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();

        try
        {
            while (!ct.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // A close frame ends the loop without raising Failed.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // GetBuffer avoids a copy, but only the first Length bytes are valid, so decoding
                // stops there.
                HandleServerMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex.Message);
        }
    }

    private void HandleServerMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // The setup acknowledgement carries no text.
            if (root.TryGetProperty("setupComplete", out _))
                return;

            if (!root.TryGetProperty("serverContent", out var content))
            {
                // An error frame without serverContent is passed to Failed as its raw JSON.
                if (root.TryGetProperty("error", out var err))
                    Failed?.Invoke(err.ToString());
                return;
            }

            if (content.TryGetProperty("interimInputTranscription", out var interimEl) &&
                interimEl.TryGetProperty("text", out var interimText))
            {
                // Interim text is forwarded untrimmed, and empty strings are dropped.
                var interim = interimText.GetString() ?? "";
                if (interim.Length > 0)
                    InterimUpdated?.Invoke(interim);
            }

            if (content.TryGetProperty("inputTranscription", out var transEl) &&
                transEl.TryGetProperty("text", out var transText))
            {
                // An empty final skips only the final branch, since the interim has already been
                // handled.
                var final = (transText.GetString() ?? "").Trim();
                if (final.Length == 0)
                    return;

                lock (_sync)
                {
                    // Finals are joined with a single space unless the text already ends in
                    // whitespace.
                    if (_finalText.Length > 0 && !char.IsWhiteSpace(_finalText[^1]))
                        _finalText.Append(' ');
                    _finalText.Append(final);
                }

                // Raised after the lock is released, so handlers run without holding _sync.
                FinalCommitted?.Invoke(final);
            }
        }
        catch (JsonException)
        {
            // Ignore malformed frames.
        }
    }
}
