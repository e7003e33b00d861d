using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using VoiceInput.Core;
using VoiceInput.Core.Agent;
using VoiceInput.Windows;
using Xunit;

namespace VoiceInput.Tests;

public sealed class AgentTests
{
    /// <summary>
    /// The tests keep to a data folder of their own: PeltevelUserData.LocalDirectory, where the
    /// host looks for the OpenCode binary, is read from XDG_DATA_HOME once, so it is set before
    /// any test runs and an OpenCode installed on the machine is never found.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnDataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "peltevel-tests-" + Guid.NewGuid().ToString("N"))).FullName);

    [Fact]
    public async Task HostGoesSignedOutOffAndFailsSetupWhenNothingCanBeDownloaded()
    {
        using var host = new AgentHost();
        var settings = new AppSettings { AgentEnabled = true, AccessToken = "" };
        host.Apply(settings);
        await WaitFor(() => host.Status == AgentStatus.SignedOut);

        settings.AgentEnabled = false;
        host.Apply(settings);
        await WaitFor(() => host.Status == AgentStatus.Off);
        Assert.Null(host.Backend);

        // Nothing listens on the release address, so the download fails as a connection problem.
        OpenCodeBackend.ReleaseBaseUrl = "http://127.0.0.1:" + ClosedPort() + "/";
        settings.AgentEnabled = true;
        settings.AccessToken = "token";
        host.Apply(settings);
        await WaitFor(() => host.Status == AgentStatus.Failed);
        Assert.Equal("Couldn't finish setup. Check your connection.", host.StatusText);
        Assert.True(host.CanRetry);
        Assert.Null(host.Backend);
    }

    [Fact]
    public async Task EnsureReadyUnpacksTheReleaseAndReportsProgress()
    {
        string dir = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
        string content = Path.Combine(dir, "content");
        Directory.CreateDirectory(Path.Combine(content, "bin"));
        string exe = OperatingSystem.IsWindows() ? "opencode.exe" : "opencode";
        File.WriteAllText(Path.Combine(content, "bin", exe), "binary");
        var archive = new MemoryStream();
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            ZipFile.CreateFromDirectory(content, archive);
        }
        else
        {
            using var gzip = new GZipStream(archive, CompressionLevel.Fastest, leaveOpen: true);
            TarFile.CreateFromDirectory(content, gzip, false);
        }

        using var server = new FakeServer(ctx =>
        {
            ctx.Response.ContentLength64 = archive.Length;
            ctx.Response.OutputStream.Write(archive.ToArray());
        });
        OpenCodeBackend.ReleaseBaseUrl = server.Url;
        var backend = new OpenCodeBackend(dir);
        var reports = new List<AgentSetupProgress>();
        await backend.EnsureReadyAsync(new InlineProgress(reports.Add), CancellationToken.None);

        Assert.Equal("binary", File.ReadAllText(backend.BinaryPath));
        Assert.Contains(reports, r => r.Readiness == AgentReadiness.Downloading && r.Message == "Downloading the agent... 100%");
        // The archive and the staging folder are gone: only the binary is left.
        Assert.Equal([backend.BinaryPath], Directory.GetFileSystemEntries(Path.GetDirectoryName(backend.BinaryPath)!));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task BackendMapsOpenCodeEventsAndAnswersThroughItsApi()
    {
        var posts = new List<string>();
        HttpListenerResponse? stream = null;
        var streamOpen = new TaskCompletionSource();
        using var server = new FakeServer(ctx =>
        {
            string path = ctx.Request.Url!.AbsolutePath;
            if (path == "/event")
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.SendChunked = true;
                ctx.Response.OutputStream.Write(": open\n\n"u8);
                stream = ctx.Response;
                streamOpen.TrySetResult();
                return false;
            }
            lock (posts) posts.Add(path + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd());
            // Each call opens a new connection, as after the server has closed an idle one.
            ctx.Response.KeepAlive = false;
            if (path == "/session") ctx.Response.OutputStream.Write("{\"id\":\"ses_1\"}"u8);
            return true;
        });

        var backend = new OpenCodeBackend(Path.GetTempPath());
        var events = new List<AgentEvent>();
        backend.EventReceived += e => { lock (events) events.Add(e); };
        await backend.ConnectAsync(new Uri(server.Url), CancellationToken.None);
        await streamOpen.Task;
        void Push(string json)
        {
            stream!.OutputStream.Write(Encoding.UTF8.GetBytes("data: " + json + "\n\n"));
            stream.OutputStream.Flush();
        }

        await backend.SendAsync("hello");
        Push("""{"type":"message.updated","properties":{"sessionID":"ses_1","info":{"id":"msg_u","role":"user"}}}""");
        Push("""{"type":"message.part.updated","properties":{"sessionID":"ses_1","part":{"id":"prt_u","messageID":"msg_u","type":"text","text":"hello"}}}""");
        Push("""{"type":"message.updated","properties":{"sessionID":"ses_1","info":{"id":"msg_a","role":"assistant"}}}""");
        Push("""{"type":"message.part.updated","properties":{"sessionID":"ses_1","part":{"id":"prt_t","messageID":"msg_a","type":"text","text":""}}}""");
        Push("""{"type":"message.part.delta","properties":{"sessionID":"ses_1","partID":"prt_t","field":"text","delta":"Hel"}}""");
        Push("""{"type":"message.part.delta","properties":{"sessionID":"ses_1","partID":"prt_r","field":"text","delta":"a thought"}}""");
        Push("""{"type":"message.part.updated","properties":{"sessionID":"ses_1","part":{"id":"prt_t","messageID":"msg_a","type":"text","text":"Hello"}}}""");
        Push("""{"type":"message.part.updated","properties":{"sessionID":"ses_1","part":{"id":"prt_b","messageID":"msg_a","type":"tool","tool":"bash","state":{"status":"running","input":{"command":"ls","description":"Lists files"}}}}}""");
        Push("""{"type":"message.part.updated","properties":{"sessionID":"ses_1","part":{"id":"prt_b","messageID":"msg_a","type":"tool","tool":"read","state":{"status":"error","input":{"filePath":"a.txt"},"error":"no such file"}}}}""");
        Push("""{"type":"permission.asked","properties":{"id":"per_1","sessionID":"ses_1","permission":"bash","patterns":["ls"],"metadata":{},"always":["ls *"]}}""");
        Push("""{"type":"question.asked","properties":{"id":"que_1","sessionID":"ses_1","questions":[{"question":"Which?","header":"H","options":[{"label":"A","description":"a"}],"multiple":true}]}}""");
        Push("""{"type":"message.part.updated","properties":{"sessionID":"ses_other","part":{"id":"prt_x","messageID":"msg_a","type":"tool","tool":"bash","state":{"status":"running","input":{}}}}}""");
        Push("""{"type":"session.idle","properties":{"sessionID":"ses_1"}}""");
        Push("""{"type":"session.idle","properties":{"sessionID":"ses_1"}}""");
        Push("""{"type":"session.error","properties":{"sessionID":"ses_1","error":{"name":"APIError","data":{"message":"Model unavailable"}}}}""");
        await WaitFor(() => { lock (events) return events.OfType<AgentError>().Any(); });

        var feed = events.Where(e => e is not AgentDiagnostic).ToList();
        Assert.Equal(new AgentEvent[]
        {
            new AgentTextDelta("ses_1", "Hel"),
            new AgentTextDelta("ses_1", "lo"),
            new AgentToolStep("ses_1", "prt_b", "Lists files", "running", null),
            new AgentToolStep("ses_1", "prt_b", "read: a.txt", "failed", "no such file"),
            new AgentPermissionRequest("ses_1", "per_1", "Run a command?", "ls"),
        }, feed.Take(5));
        var asked = Assert.IsType<AgentQuestions>(feed[5]);
        Assert.Equal(("que_1", "Which?", "A", true, true),
            (asked.RequestId, asked.Questions[0].Question, asked.Questions[0].Options[0].Name, asked.Questions[0].AllowMultiple, asked.Questions[0].AllowCustom));
        Assert.Equal(new AgentCompleted("ses_1", "Hello"), feed[6]);
        Assert.Equal(new AgentError("ses_1", "Model unavailable"), feed[7]);
        Assert.Equal(8, feed.Count);

        // An abort owes no reply: the idle that follows it finishes nothing.
        await backend.SendAsync("again");
        await backend.AbortAsync();
        Push("""{"type":"session.idle","properties":{"sessionID":"ses_1"}}""");
        Push("""{"type":"session.error","properties":{"sessionID":"ses_1","error":{"name":"UnknownError"}}}""");
        await WaitFor(() => { lock (events) return events.OfType<AgentError>().Count() == 2; });
        Assert.Single(events.OfType<AgentCompleted>());
        await backend.RespondToPermissionAsync("per_1", AgentPermissionDecision.AllowAlways);
        // The agent window clears its answer list right after handing it on, unawaited.
        var answers = new List<IReadOnlyList<string>> { new[] { "A" } };
        var answered = backend.RespondToQuestionAsync("que_1", answers, false);
        answers.Clear();
        await answered;
        await backend.RespondToQuestionAsync("que_2", null, true);
        await backend.ResetSessionAsync();
        Assert.Equal(new[]
        {
            "/session {}",
            "/session/ses_1/prompt_async {\"parts\":[{\"type\":\"text\",\"text\":\"hello\"}]}",
            "/session/ses_1/prompt_async {\"parts\":[{\"type\":\"text\",\"text\":\"again\"}]}",
            "/session/ses_1/abort ",
            "/permission/per_1/reply {\"reply\":\"always\"}",
            "/question/que_1/reply {\"answers\":[[\"A\"]]}",
            "/question/que_2/reject ",
            "/session/ses_1/abort ",
            "/session {}",
        }, posts.Where(p => !p.StartsWith("/global/health")));
        await backend.DisposeAsync();
    }

    [Theory]
    [InlineData(false, "\"bash\":\"ask\"")]
    [InlineData(true, "\"permission\":\"allow\"")]
    public void ConfigPointsTheModelAtTheServiceAndAsksUnlessAutoApprove(bool autoApprove, string permission)
    {
        var options = new Dictionary<string, JsonElement> { ["timeout"] = JsonDocument.Parse("600000").RootElement };
        string config = OpenCodeBackend.BuildConfig(new AgentBackendContext("/w", "https://api.example/", "tok", autoApprove, options));
        Assert.Contains("\"baseURL\":\"https://api.example/v1\",\"apiKey\":\"tok\",\"timeout\":600000", config);
        Assert.Contains("\"model\":\"peltevel/agent\"", config);
        Assert.Contains(permission, config);
    }

    [Fact]
    public void RegistryResolvesUnknownNamesToTheFirstBackend()
    {
        var registry = new AgentBackendRegistry();
        registry.Register("opencode", () => new OpenCodeBackend(""));
        Assert.Equal("opencode", registry.ResolveId(" OpenCode "));
        Assert.Equal("opencode", registry.ResolveId("gone"));
        Assert.Null(registry.Create("gone"));
    }

    [Fact]
    public void ApproveAllCoversOnlyItsSessionWhileOn()
    {
        var scope = new ApproveAllScope();
        var ask = new AgentPermissionRequest("ses_1", "per_1", "Run a command?", null);
        Assert.False(scope.Covers(ask));
        scope.Start("ses_1");
        Assert.True(scope.Covers(ask));
        Assert.False(scope.Covers(ask with { SessionId = "ses_2" }));
        scope.Stop();
        Assert.False(scope.Covers(ask));
    }

    [Theory]
    [InlineData("boolean", "yes", true)]
    [InlineData("boolean", "maybe", null)]
    [InlineData("integer", "12", 12L)]
    [InlineData("integer", "1.5", null)]
    [InlineData("number", "1.5", 1.5)]
    [InlineData("string", "Blue", "b")]
    [InlineData("string", "green", null)]
    public void FormValuesConvertToTheFieldType(string type, string raw, object? expected)
    {
        var options = type == "string" ? new[] { new AgentOption("b", "Blue") } : null;
        var field = new AgentFormField("k", null, null, type, null, options, null);
        Assert.Equal(expected, FormValidator.ConvertValue(field, raw));
    }

    [Fact]
    public void OnlyARequiredFormFieldMustBeFilled()
    {
        var name = new AgentFormField("name", "Name", null, "string", true, null, null);
        Assert.Equal("Name is required.", FormValidator.ValidateField(name, ""));
        Assert.Null(FormValidator.ValidateField(name with { Required = false }, null));
    }

    [Theory]
    [InlineData(true, AgentStatus.Ready, AgentRoute.Record)]
    [InlineData(true, AgentStatus.Off, AgentRoute.Ignore)]
    [InlineData(false, AgentStatus.Ready, AgentRoute.NotReady)]
    [InlineData(true, AgentStatus.Setup, AgentRoute.NotReady)]
    public void HotkeyRoutesByStatus(bool enabled, AgentStatus status, AgentRoute route)
    {
        Assert.Equal(route, AgentRouting.Decide(enabled, status));
    }

    [Fact]
    public void NotReadyMessageSaysWhy()
    {
        Assert.Equal("The agent is off. Turn it on in Settings.", AgentRouting.NotReadyMessage(false, AgentStatus.Ready, null, null));
        Assert.Equal("The agent is still setting up (42%). Try again in a moment.", AgentRouting.NotReadyMessage(true, AgentStatus.Setup, 0.42, null));
        Assert.Equal("No connection.", AgentRouting.NotReadyMessage(true, AgentStatus.Failed, null, "No connection."));
        Assert.Equal(AgentRouting.NotReadyMessage(AgentStatus.Failed), AgentRouting.NotReadyMessage(true, AgentStatus.Failed, null, null));
    }

    [Theory]
    [InlineData("**Done.** See `a.txt` and [the docs](http://x).", 100, "Done. See a.txt and the docs.")]
    [InlineData("Here:\n```\nls -la\n```\nAll good.", 100, "Here: All good.")]
    [InlineData("**Done.** See `a.txt`.", 12, "Done.")]
    [InlineData("one two three four", 10, "one two...")]
    [InlineData(null, 10, "")]
    public void SpokenReplyDropsMarkupAndIsCut(string? reply, int max, string spoken)
    {
        Assert.Equal(spoken, AgentRouting.TrimForSpeech(reply, max));
    }

    [Fact]
    public void SpeechGateInterruptsOnlyWhileSpeakingAndUntilTheNextTask()
    {
        var gate = new AgentSpeechGate();
        Assert.False(gate.TryInterrupt(isSpeaking: false));
        Assert.True(gate.ShouldSpeak(true));
        Assert.False(gate.ShouldSpeak(false));
        Assert.True(gate.TryInterrupt(isSpeaking: true));
        Assert.False(gate.ShouldSpeak(true));
        gate.BeginTask();
        Assert.True(gate.ShouldSpeak(true));
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class InlineProgress(Action<AgentSetupProgress> report) : IProgress<AgentSetupProgress>
    {
        public void Report(AgentSetupProgress value) => report(value);
    }

    /// <summary>
    /// A loopback HTTP server: the handler answers each request; it returns false to keep the
    /// response open (the event stream).
    /// </summary>
    private sealed class FakeServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FakeServer(Action<HttpListenerContext> handle) : this(ctx => { handle(ctx); return true; })
        {
        }

        public FakeServer(Func<HttpListenerContext, bool> handle)
        {
            int port = ClosedPort();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    try
                    {
                        if (handle(ctx)) ctx.Response.Close();
                        else ctx.Response.OutputStream.Flush();
                    }
                    catch { }
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }
}
