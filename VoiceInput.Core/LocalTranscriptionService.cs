using System.Text;
using Whisper.net;

namespace VoiceInput.Core;

/// <summary>The text Whisper heard in one recorded chunk.</summary>
public sealed record LocalTranscriptionResult(string Text);

/// <summary>
/// Whisper on this PC. The model (hundreds of MB, seconds to load) is loaded once and kept for
/// every later chunk; one gate makes a load, a transcription and a release take turns, so the model
/// is never freed under a running transcription.
/// </summary>
public sealed class LocalTranscriptionService : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WhisperFactory? _factory;
    private LocalComputeDevice _loadedDevice;

    /// <summary>
    /// Loads the downloaded model for <paramref name="device"/> unless it is already loaded for it.
    /// The native runtime itself was chosen before by LocalRuntime.
    /// </summary>
    public async Task InitializeAsync(LocalComputeDevice device)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_factory is not null && _loadedDevice == device) return;
            ReleaseLoaded();
            if (!WhisperModelManager.IsModelAvailable())
            {
                throw new FileNotFoundException(
                    "The Local model is not downloaded yet.", WhisperModelManager.ModelPath);
            }

            var options = new WhisperFactoryOptions { UseGpu = device == LocalComputeDevice.Gpu };
            var factory = await Task.Run(() => WhisperFactory.FromPath(WhisperModelManager.ModelPath, options))
                .ConfigureAwait(false);
            try
            {
                // A file whisper.cpp cannot read loads "successfully" and fails only when a
                // processor is built: building one here reports it now, not on the first chunk.
                factory.CreateBuilder();
            }
            catch
            {
                factory.Dispose();
                throw;
            }
            _factory = factory;
            _loadedDevice = device;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Transcribes one 16 kHz WAV chunk. An empty <paramref name="language"/> lets Whisper detect
    /// it; <paramref name="translate"/> gives English whatever was spoken. The segments are joined
    /// as Whisper spaces them (each starts with its own space) and trimmed.
    /// </summary>
    public async Task<LocalTranscriptionResult> TranscribeAsync(
        string wavPath,
        string language,
        bool translate,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var factory = _factory
                ?? throw new InvalidOperationException("The Local model is not loaded.");
            var builder = factory.CreateBuilder();
            builder = string.IsNullOrWhiteSpace(language)
                ? builder.WithLanguageDetection()
                : builder.WithLanguage(language);
            if (translate) builder = builder.WithTranslate();

            await using var processor = builder.Build();
            await using var audio = File.OpenRead(wavPath);
            var text = new StringBuilder();
            await foreach (var segment in processor.ProcessAsync(audio, ct).ConfigureAwait(false))
                text.Append(segment.Text);
            return new LocalTranscriptionResult(text.ToString().Trim());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Drops the model so the next run reloads it, on the runtime chosen by then.</summary>
    public void Reset() => ReleaseModel();

    /// <summary>Frees the model's native memory, waiting for a running transcription to end.</summary>
    public void ReleaseModel()
    {
        _gate.Wait();
        try
        {
            ReleaseLoaded();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => ReleaseModel();

    private void ReleaseLoaded()
    {
        _factory?.Dispose();
        _factory = null;
    }
}
