// Part of the stand-in for the Peltevel web service (see Program.cs): the Live token and the Live
// WebSocket, in the messages that LiveTranscriptionSession sends and reads.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PeltevelService;

/// <summary>
/// Live dictation: POST /api/live/token gives a one-use WebSocket URL, and the socket speaks the
/// messages LiveTranscriptionSession.cs sends and reads: {setup} answered by {setupComplete},
/// {realtimeInput:{audio:{data}}} with base64 PCM, {realtimeInput:{audioStreamEnd:true}} at the end
/// of a turn, and back {serverContent:{interimInputTranscription|inputTranscription:{text}}}.
/// </summary>
internal static class LiveRoutes
{
    public static void MapLiveRoutes(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/live/token", (HttpRequest request, ServiceState state) =>
        {
            if (!state.IsAuthorized(request))
            {
                return ServiceRoutes.Unauthorized();
            }

            var scheme = request.IsHttps ? "wss" : "ws";
            return Results.Ok(new { wsUrl = $"{scheme}://{request.Host}/api/live?token={state.MintLiveToken()}" });
        });

        app.Map("/api/live", async (HttpContext context, ServiceState state) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return ServiceRoutes.Error(400, "Connect with a WebSocket.");
            }

            if (!state.UseLiveToken(context.Request.Query["token"]))
            {
                return ServiceRoutes.Error(401, "The Live token is invalid or has expired.");
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await new LiveSession(socket).RunAsync(context.RequestAborted);
            return Results.Empty;
        });
    }
}

/// <summary>
/// One Live socket. Finals come from a streaming pocketsphinx (one line per utterance it closes);
/// interims from a one-shot recognition of the phrase so far after each second of new audio, one
/// at a time, dropped if a final closed that phrase meanwhile.
/// </summary>
internal sealed class LiveSession(WebSocket socket)
{
    /// <summary>16 kHz × 2 bytes: one second of PCM, the interim interval.</summary>
    private const int BytesPerSecond = 32_000;

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly MemoryStream _phrase = new();
    private readonly object _sync = new();
    private Process? _recognizer;
    private int _phraseGeneration;
    private long _sinceInterim;
    private int _interimRunning;

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (socket.State == WebSocketState.Open && await ReceiveTextAsync(ct) is { } json)
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.TryGetProperty("setup", out _) && _recognizer is null)
                {
                    _recognizer = Speech.StartStream();
                    _ = ForwardFinalsAsync(_recognizer, ct);
                    await SendAsync(new { setupComplete = new { } }, ct);
                }
                else if (_recognizer is not null && root.TryGetProperty("realtimeInput", out var input))
                {
                    if (input.TryGetProperty("audio", out var audio) && audio.TryGetProperty("data", out var data))
                    {
                        var pcm = Convert.FromBase64String(data.GetString() ?? "");
                        await WriteAsync(pcm, ct);
                        AddToPhrase(pcm, ct);
                    }
                    else if (input.TryGetProperty("audioStreamEnd", out _))
                    {
                        // A second of silence lets the recogniser's end-of-speech detection close
                        // the last utterance of the turn, so its final is sent.
                        await WriteAsync(new byte[BytesPerSecond], ct);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException or FormatException)
        {
            // The program closed or dropped the socket, or sent a frame that is not a message.
        }
        catch (System.ComponentModel.Win32Exception)
        {
            await SendAsync(new { error = new { message = Speech.MissingMessage } }, CancellationToken.None);
        }
        finally
        {
            try { _recognizer?.Kill(); } catch { }
            _recognizer?.Dispose();
        }
    }

    private async Task WriteAsync(byte[] pcm, CancellationToken ct)
    {
        var input = _recognizer!.StandardInput.BaseStream;
        await input.WriteAsync(pcm, ct);
        await input.FlushAsync(ct);
    }

    private void AddToPhrase(byte[] pcm, CancellationToken ct)
    {
        byte[] snapshot;
        int generation;
        lock (_sync)
        {
            _phrase.Write(pcm);
            _sinceInterim += pcm.Length;
            if (_sinceInterim < BytesPerSecond || Interlocked.CompareExchange(ref _interimRunning, 1, 0) != 0)
            {
                return;
            }

            _sinceInterim = 0;
            snapshot = _phrase.ToArray();
            generation = _phraseGeneration;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                var text = await Speech.RecognizeAsync(snapshot, ct);
                if (text.Length > 0 && Volatile.Read(ref _phraseGeneration) == generation)
                {
                    await SendAsync(new { serverContent = new { interimInputTranscription = new { text } } }, ct);
                }
            }
            catch
            {
                // An interim is only a preview; the final still comes.
            }
            finally
            {
                Volatile.Write(ref _interimRunning, 0);
            }
        }, ct);
    }

    private async Task ForwardFinalsAsync(Process recognizer, CancellationToken ct)
    {
        try
        {
            while (await recognizer.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                var text = line.Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                lock (_sync)
                {
                    _phrase.SetLength(0);
                    _sinceInterim = 0;
                    _phraseGeneration++;
                }

                await SendAsync(new { serverContent = new { inputTranscription = new { text } } }, ct);
            }
        }
        catch
        {
            // The socket closed first.
        }
    }

    private async Task<string?> ReceiveTextAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct);
                return null;
            }

            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(message.ToArray());
    }

    private async Task SendAsync(object payload, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await _sendLock.WaitAsync(ct);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
