using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using VoiceInput.Core;
using VoiceInput.Windows;
using Xunit;

namespace VoiceInput.Tests;

/// <summary>
/// The service client, the cloud and Live sessions, usage and weekly stats, each against a fake of
/// the service on 127.0.0.1 that the test itself serves.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("peltevel-service-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// The browser is xdg-open's $BROWSER, here curl following the service's redirect back to the
    /// loopback callback, as a browser would after the user approves.
    /// </summary>
    [Fact]
    public async Task ConnectorRedeemsTheApprovedCodeWithItsVerifier()
    {
        string? challenge = null;
        using var service = new FakeService(async context =>
        {
            if (context.Request.Url!.AbsolutePath == "/desktop/connect")
            {
                var query = context.Request.QueryString;
                challenge = query["code_challenge"];
                context.Response.Redirect($"{query["redirect_uri"]}?code=approved&state={Uri.EscapeDataString(query["state"]!)}");
                return;
            }

            var exchange = JsonDocument.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync()).RootElement;
            var hash = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(
                Encoding.ASCII.GetBytes(exchange.GetProperty("codeVerifier").GetString()!))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            await (exchange.GetProperty("code").GetString() == "approved" && hash == challenge
                ? FakeService.ReplyAsync(context, 200, new { accessToken = "connected-token" })
                : FakeService.ReplyAsync(context, 400, new { error = "The code could not be redeemed." }));
        });
        var browser = Environment.GetEnvironmentVariable("BROWSER");
        Environment.SetEnvironmentVariable("BROWSER", "curl -s -L -o /dev/null");
        try
        {
            var token = await new DesktopAccountConnector().ConnectAsync(service.BaseUrl);

            Assert.Equal("connected-token", token);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BROWSER", browser);
        }
    }

    [Theory]
    [InlineData(nameof(VoiceAction.Transcribe), "false")]
    [InlineData(nameof(VoiceAction.Translate), "true")]
    public async Task CloudSessionUploadsEachChunkAndCollapsesTheOverlap(string action, string translate)
    {
        var texts = new Queue<string>(["We walked to the", "to the old bridge."]);
        var forms = new ConcurrentQueue<string>();
        using var service = new FakeService(async context =>
        {
            forms.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            await FakeService.ReplyAsync(context, 200, new { text = texts.Dequeue(), timing = new { serverMs = 5.0 } });
        });
        var latencyRows = LatencyRows();
        var session = new TranscriptionSession(new VoiceInputApiClient(), Enum.Parse<VoiceAction>(action), service.BaseUrl, "token",
            new TranscribeOptions { Language = "en", Prompt = "Peltevel" });

        session.QueueChunk(Chunk(0, 0));
        session.QueueChunk(Chunk(1, 1));
        var result = await session.CompleteAsync();

        Assert.Equal("We walked to the old bridge.", result.Text);
        Assert.Equal(2, result.ChunkCount);
        Assert.Equal(2, session.CompletedCount);
        Assert.Empty(Directory.GetFiles(_directory));
        Assert.All(forms, form => Assert.Matches($"name=translate\\r\\n(.*\\r\\n)*?\\r\\n{translate}\\r\\n", form));
        Assert.Contains("Peltevel", forms.First());
        Assert.Equal(latencyRows + 2, LatencyRows() - (latencyRows == 0 ? 1 : 0));
    }

    [Fact]
    public async Task CloudSessionKeepsThePartialTextWhenTheQuotaRunsOut()
    {
        var calls = 0;
        using var service = new FakeService(context => Interlocked.Increment(ref calls) == 1
            ? FakeService.ReplyAsync(context, 200, new { text = "first part" })
            : FakeService.ReplyAsync(context, 402, new { error = "You have reached your transcription limit." }));
        var session = new TranscriptionSession(new VoiceInputApiClient(), VoiceAction.Transcribe, service.BaseUrl, "token", new TranscribeOptions());

        session.QueueChunk(Chunk(0, 0));
        session.QueueChunk(Chunk(1, 0));
        session.QueueChunk(Chunk(2, 0));
        var error = await Assert.ThrowsAsync<LongTranscriptionException>(session.CompleteAsync);

        Assert.Equal("first part", error.PartialText);
        Assert.Equal("You have reached your transcription limit.", error.InnerException!.Message);
        Assert.Equal(2, calls);
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Theory]
    [InlineData(401, "{\"error\":\"Unauthorized\"}", VoiceInputApiClient.InvalidTokenMessage)]
    [InlineData(403, "{\"error\":{\"message\":\"This account is suspended.\"}}", "This account is suspended.")]
    [InlineData(429, "", "The transcription limit is reached.")]
    [InlineData(500, "<html>", "The Peltevel service answered 500.")]
    public async Task RefusalsThrowTheServiceMessage(int status, string body, string expected)
    {
        using var service = new FakeService(context => FakeService.ReplyAsync(context, status, body));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new VoiceInputApiClient().VerifyAccessAsync(service.BaseUrl, "token"));

        Assert.Equal(expected, error.Message);
    }

    [Fact]
    public void QuotaMessageOffersLocalOnlyWhenItIsAllowed()
    {
        Assert.Contains("Local", VoiceInputApiClient.QuotaExceededMessage(true));
        Assert.DoesNotContain("Local", VoiceInputApiClient.QuotaExceededMessage(false));
        Assert.All([true, false], allowed => Assert.Contains("Free cloud words", VoiceInputApiClient.QuotaExceededMessage(allowed)));
    }

    [Fact]
    public async Task LiveSessionStreamsCommitsFinalsAndReportsUsageOnce()
    {
        var received = new ConcurrentQueue<JsonElement>();
        var usage = new ConcurrentQueue<JsonElement>();
        FakeService? service = null;
        service = new FakeService(async context =>
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path == "/api/live/token")
            {
                await FakeService.ReplyAsync(context, 200, new { wsUrl = service!.BaseUrl.Replace("http", "ws") + "/live" });
            }
            else if (path == "/api/usage/live")
            {
                usage.Enqueue(JsonDocument.Parse(context.Request.InputStream).RootElement.Clone());
                await FakeService.ReplyAsync(context, 200, new { accepted = true });
            }
            else
            {
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                while (await ReceiveAsync(socket) is { } message)
                {
                    received.Enqueue(message);
                    var reply = message.TryGetProperty("setup", out _) ? new { setupComplete = new { } }
                        : message.GetProperty("realtimeInput").TryGetProperty("audioStreamEnd", out _)
                            ? (object)new { serverContent = new { inputTranscription = new { text = "hello world" } } }
                            : new { serverContent = new { interimInputTranscription = new { text = "hello" } } };
                    await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), WebSocketMessageType.Text, true, default);
                }
            }
        });
        using var owned = service;
        var interims = new ConcurrentQueue<string>();
        var finals = new ConcurrentQueue<string>();
        await using var live = new LiveTranscriptionSession(new VoiceInputApiClient(), service.BaseUrl, "token",
            smart: false, ["Peltevel", " "], ["en-us"]);
        live.InterimUpdated += interims.Enqueue;
        live.FinalCommitted += finals.Enqueue;

        live.AppendPcm(new byte[4000], 4000);
        await live.StartAsync();
        var result = await live.CompleteAsync();
        await live.CancelAsync();
        // The usage report is sent without being awaited: wait for it, then a little longer for a
        // second one that must not come.
        for (var i = 0; i < 100 && usage.IsEmpty; i++)
        {
            await Task.Delay(50);
        }
        await Task.Delay(300);

        Assert.Equal("hello world", result.Text);
        Assert.Equal(["hello world"], finals);
        Assert.Contains("hello", interims);
        var setup = received.First().GetProperty("setup").GetProperty("inputAudioTranscription");
        Assert.Equal("VERBATIM", setup.GetProperty("mode").GetString());
        Assert.Equal(["Peltevel"], setup.GetProperty("vocabulary").EnumerateArray().Select(term => term.GetString()));
        Assert.Equal(["en-US"], setup.GetProperty("languageCodes").EnumerateArray().Select(code => code.GetString()));
        // 4000 bytes: one 3200-byte chunk, then the 800-byte tail flushed before audioStreamEnd.
        var audio = received.Skip(1).SkipLast(1).Select(m => Convert.FromBase64String(
            m.GetProperty("realtimeInput").GetProperty("audio").GetProperty("data").GetString()!).Length);
        Assert.Equal([3200, 800], audio);
        var reported = Assert.Single(usage);
        Assert.Equal(2, reported.GetProperty("words").GetInt32());
        Assert.Equal(0.125, reported.GetProperty("audioSeconds").GetDouble(), 3);
    }

    /// <summary>As the tray's usage sync does each minute: an event the service took is forgotten,
    /// a refused one stays queued, across a reload of the queue file.</summary>
    [Fact]
    public async Task UsageSyncForgetsTakenEventsAndKeepsRefusedOnes()
    {
        using var service = new FakeService(async context =>
        {
            var sent = JsonDocument.Parse(context.Request.InputStream).RootElement;
            await FakeService.ReplyAsync(context, sent.GetProperty("words").GetInt32() == 30 ? 200 : 400, new { });
        });
        var queue = new LocalUsageQueue(_directory);
        queue.Enqueue(12.5, 30, DateTimeOffset.UtcNow);
        queue.Enqueue(4, 9, DateTimeOffset.UtcNow);

        var api = new VoiceInputApiClient();
        foreach (var usageEvent in new LocalUsageQueue(_directory).GetPending())
        {
            if (await api.SyncLocalUsageEventAsync(usageEvent, service.BaseUrl, "token"))
            {
                queue.MarkSynced(usageEvent.ClientEventId);
            }
        }

        Assert.Equal(9, Assert.Single(new LocalUsageQueue(_directory).GetPending()).Words);
    }

    [Fact]
    public async Task WeeklyStatsAddPendingLocalUsageToTheServiceCount()
    {
        using var service = new FakeService(context =>
        {
            Assert.StartsWith("/api/stats/weekly?since=", context.Request.RawUrl);
            return FakeService.ReplyAsync(context, 200, new { words = 100, minutesSaved = 2 });
        });
        var queue = new LocalUsageQueue(_directory);
        queue.Enqueue(30, 80, DateTimeOffset.Now);
        var stats = new WeeklyStatsService(new VoiceInputApiClient(), queue, new UsageHistoryStore(_directory));

        // 80 words take 2 minutes to type and 30 s to say: 1.5 minutes saved, rounded to 2.
        Assert.Equal(new WeeklyStats(180, 4, false), await stats.GetThisWeekAsync(service.BaseUrl, "token"));
    }

    [Fact]
    public async Task WeeklyStatsFallBackOnThisWeeksLocalHistory()
    {
        using var service = new FakeService(context => FakeService.ReplyAsync(context, 503, ""));
        var history = new UsageHistoryStore(_directory);
        var weekStart = WeeklyStatsService.WeekStart(DateTimeOffset.Now);
        history.Record("cloud", 60, 200, weekStart.AddMinutes(1));
        history.Record("live", 30, 40, DateTimeOffset.Now);
        history.Record("local", 10, 999, weekStart.AddDays(-1));
        var stats = new WeeklyStatsService(new VoiceInputApiClient(), new LocalUsageQueue(_directory), history);

        // 240 words take 6 minutes to type and 1.5 to say.
        Assert.Equal(new WeeklyStats(240, 5, true), await stats.GetThisWeekAsync(service.BaseUrl, "token"));
    }

    [Theory]
    [InlineData("a b c", 0, "c d", "a b c c d")]
    [InlineData("A, b c.", 1, "B C d", "A, b c. d")]
    [InlineData("one two", 1, "three four", "one two three four")]
    [InlineData("", 1, "alone", "alone")]
    public void AssemblerCollapsesOnlyTheOverlapRepeat(string first, double overlap, string second, string expected)
    {
        var chunks = new[] { new ChunkTranscript(1, second, overlap), new ChunkTranscript(0, first, 0) };

        Assert.Equal(expected, TranscriptAssembler.Assemble(chunks));
    }

    private RecordedAudioChunk Chunk(int index, double overlapSeconds)
    {
        var path = Path.Combine(_directory, $"chunk-{index}.wav");
        File.WriteAllBytes(path, new byte[64]);
        return new RecordedAudioChunk(index, path, 64, 2, overlapSeconds);
    }

    private static int LatencyRows() => File.Exists(LatencyLog.FilePath) ? File.ReadAllLines(LatencyLog.FilePath).Length : 0;

    private static async Task<JsonElement?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray()).RootElement.Clone();
    }

    /// <summary>An HttpListener on a free 127.0.0.1 port that hands every request to the test.</summary>
    private sealed class FakeService : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FakeService(Func<HttpListenerContext, Task> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(async () =>
                    {
                        try { await handle(context); } catch { } finally { try { context.Response.Close(); } catch { } }
                    });
                }
            });
        }

        public string BaseUrl { get; }

        public static async Task ReplyAsync(HttpListenerContext context, int status, object body)
        {
            var bytes = body as string is { } text ? Encoding.UTF8.GetBytes(text) : JsonSerializer.SerializeToUtf8Bytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
