using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using VoiceInput.Core;
using VoiceInput.Windows;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Xunit;

namespace VoiceInput.Tests;

/// <summary>
/// The Local job up to the files: the model and GPU pack downloads from a loopback server into a
/// temporary folder, and the rules ModelDownloadForm and TrayContext build on. One class, so the
/// tests that move the managers' folders run one after another.
/// </summary>
public sealed class LocalDictationTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "peltevel-local-" + Guid.NewGuid());
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly TaskCompletionSource _releaseStall = new();
    private readonly string _baseUrl;

    public LocalDictationTests()
    {
        WhisperModelManager.ModelPath = Path.Combine(_root, "models", "ggml-small.bin");
        CudaRuntimeManager.PackDirectory = Path.Combine(_root, "cuda12");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public void Dispose()
    {
        _releaseStall.TrySetResult();
        _listener.Close();
        try { Directory.Delete(_root, recursive: true); } catch { }
    }

    [Fact]
    public async Task ModelDownloadLandsInPlaceOnlyWhenComplete()
    {
        var model = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        _files["/model.bin"] = model;
        WhisperModelManager.ModelSource = new Uri(_baseUrl + "model.bin");
        var reports = new List<int>();

        Assert.False(WhisperModelManager.IsModelAvailable());
        await WhisperModelManager.DownloadModelAsync(reports.Add, CancellationToken.None);

        Assert.True(WhisperModelManager.IsModelAvailable());
        Assert.Equal(model, File.ReadAllBytes(WhisperModelManager.ModelPath));
        Assert.Equal(100, reports[^1]);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(WhisperModelManager.ModelPath)!));
    }

    [Theory]
    [InlineData("stall", typeof(OperationCanceledException))]
    [InlineData("missing", typeof(HttpRequestException))]
    public async Task FailedOrCancelledDownloadsLeaveNothingBehind(string source, Type failure)
    {
        // "stall" sends half the body and waits: the user's Cancel ends it. "missing" is a 404.
        _files["/stall"] = new byte[200_000];
        WhisperModelManager.ModelSource = new Uri(_baseUrl + source);
        CudaRuntimeManager.PackSource = new Uri(_baseUrl + source);
        var downloads = new Func<Action<int>, CancellationToken, Task>[]
        {
            WhisperModelManager.DownloadModelAsync,
            CudaRuntimeManager.DownloadAsync,
        };
        foreach (var download in downloads)
        {
            using var cancel = new CancellationTokenSource();
            var error = await Record.ExceptionAsync(() =>
                download(percent => { if (percent > 0) cancel.Cancel(); }, cancel.Token));
            Assert.IsAssignableFrom(failure, error);
        }

        Assert.False(WhisperModelManager.IsModelAvailable());
        Assert.False(CudaRuntimeManager.IsAvailable());
        Assert.DoesNotContain(
            Directory.GetFileSystemEntries(_root, "*", SearchOption.AllDirectories), File.Exists);
    }

    [Fact]
    public async Task DownloadLocalGivesTheModelItsShareThenExtractsTheGpuPack()
    {
        _files["/model.bin"] = new byte[400_000];
        _files["/pack.zip"] = MakePack();
        WhisperModelManager.ModelSource = new Uri(_baseUrl + "model.bin");
        CudaRuntimeManager.PackSource = new Uri(_baseUrl + "pack.zip");
        var reports = new List<int>();

        await ModelDownloadForm.DownloadLocalAsync(includeGpu: true, reports.Add, CancellationToken.None);

        Assert.True(ModelDownloadForm.IsLocalReady(includeGpu: true));
        Assert.Equal(0, CudaRuntimeManager.RemainingMegabytes);
        // Model 466 of 466 + 600: the model's end is 43.7 percent, reported as 44, and the GPU
        // phase climbs from there; only the final report says 100.
        Assert.Equal(reports.Order(), reports);
        Assert.Contains(44, reports);
        Assert.Equal([100], reports.SkipWhile(r => r < 100));
        Assert.Contains(reports, r => r is > 44 and < 100);
        Assert.Equal(["cuda12", "models"], Directory.GetFileSystemEntries(_root)
            .Select(Path.GetFileName).Order());
    }

    [Fact]
    public void CombinedSizeLabelCountsWhatIsMissing()
    {
        Assert.Equal("about 466 MB", ModelDownloadForm.CombinedSizeLabel(includeGpu: false));
        Assert.Equal("about 1 GB", ModelDownloadForm.CombinedSizeLabel(includeGpu: true));

        Directory.CreateDirectory(Path.GetDirectoryName(WhisperModelManager.ModelPath)!);
        File.WriteAllBytes(WhisperModelManager.ModelPath, [1]);
        Assert.Equal("about 600 MB", ModelDownloadForm.CombinedSizeLabel(includeGpu: true));
        // Nothing left to fetch still names the model's size rather than "about 0 MB".
        Assert.Equal("about 466 MB", ModelDownloadForm.CombinedSizeLabel(includeGpu: false));
    }

    [Fact]
    public void SavedGpuPreferenceFallsBackToTheRecommendedEngine()
    {
        // No NVIDIA driver or adapter here: only the CPU engine is offered.
        Assert.Equal(LocalComputeDevice.Cpu, LocalComputeDetector.Recommended);
        Assert.Equal(LocalComputeDevice.Cpu, LocalComputeDetector.Resolve(LocalComputeDevice.Gpu));
        Assert.Equal(LocalComputeDevice.Cpu, LocalComputeDetector.Resolve(LocalComputeDevice.Cpu));
    }

    [Fact]
    public async Task AModelWhisperCannotReadFailsAtInitialize()
    {
        // Real Whisper.net: the bundled CPU library loads, and the unreadable model is reported by
        // InitializeAsync, where TrayContext shows "Could not initialize local transcription".
        using var service = new LocalTranscriptionService();
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.InitializeAsync(LocalComputeDevice.Cpu));

        Directory.CreateDirectory(Path.GetDirectoryName(WhisperModelManager.ModelPath)!);
        File.WriteAllBytes(WhisperModelManager.ModelPath, new byte[4096]);
        LocalRuntime.Apply(LocalComputeDevice.Cpu);
        await Assert.ThrowsAsync<WhisperModelLoadException>(() => service.InitializeAsync(LocalComputeDevice.Cpu));
        Assert.Equal(RuntimeLibrary.Cpu, RuntimeOptions.LoadedLibrary);
    }

    [Fact]
    public void SwitchingRuntimeAfterALibraryLoadedNeedsARestart()
    {
        try
        {
            RuntimeOptions.LoadedLibrary = RuntimeLibrary.Cpu;
            Assert.False(LocalRuntime.TryApply(LocalComputeDevice.Gpu));
            Assert.True(LocalRuntime.TryApply(LocalComputeDevice.Cpu));
            RuntimeOptions.LoadedLibrary = null;
            Assert.True(LocalRuntime.TryApply(LocalComputeDevice.Gpu));
            Assert.Equal([RuntimeLibrary.Cuda12, RuntimeLibrary.Cpu], RuntimeOptions.RuntimeLibraryOrder);
        }
        finally
        {
            RuntimeOptions.LoadedLibrary = null;
            LocalRuntime.Apply(LocalComputeDevice.Cpu);
        }
    }

    [Fact]
    public async Task SessionWithoutALoadedModelKeepsThePartialTextAndNeverQueuesAnEmptyChunk()
    {
        using var service = new LocalTranscriptionService();
        var session = new LocalTranscriptionSession(service, "");
        var empty = Chunk(0, audioBytes: 0);
        session.QueueChunk(empty);
        Assert.False(File.Exists(empty.Path));
        Assert.Equal(0, session.QueuedCount);

        session.QueueChunk(Chunk(1, audioBytes: 32_000));
        var error = await Assert.ThrowsAsync<LongTranscriptionException>(session.CompleteAsync);

        Assert.Equal("", error.PartialText);
        Assert.IsType<InvalidOperationException>(error.InnerException);
        Assert.Equal((1, 0), (session.QueuedCount, session.CompletedCount));
    }

    [Fact]
    public async Task CancelDeletesTheChunksItNeverTranscribed()
    {
        using var service = new LocalTranscriptionService();
        var session = new LocalTranscriptionSession(service, "en", translate: true);
        var chunks = Enumerable.Range(0, 3).Select(i => Chunk(i, audioBytes: 32_000)).ToList();
        chunks.ForEach(session.QueueChunk);

        await session.CancelAsync();

        Assert.All(chunks, chunk => Assert.False(File.Exists(chunk.Path)));
        Assert.Throws<InvalidOperationException>(() => session.QueueChunk(Chunk(3, audioBytes: 32_000)));
    }

    private static byte[] MakePack()
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "whisper.dll", "ggml-cuda-whisper.dll", "cudart64_12.dll" })
            {
                using var entry = zip.CreateEntry("runtimes/cuda12/win-x64/" + name).Open();
                entry.Write(new byte[50_000]);
            }
        }
        return buffer.ToArray();
    }

    private RecordedAudioChunk Chunk(int index, long audioBytes)
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, $"chunk-{index}.wav");
        File.WriteAllBytes(path, new byte[44 + audioBytes]);
        return new RecordedAudioChunk(index, path, audioBytes, audioBytes / 32_000d, 0);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using var response = context.Response;
                try
                {
                    if (!_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    response.ContentLength64 = body.Length;
                    var sent = context.Request.Url.AbsolutePath == "/stall" ? body.Length / 2 : body.Length;
                    await response.OutputStream.WriteAsync(body.AsMemory(0, sent));
                    await response.OutputStream.FlushAsync();
                    if (sent < body.Length) await _releaseStall.Task;
                }
                catch { }
            });
        }
    }
}
