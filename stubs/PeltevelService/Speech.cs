// Part of the stand-in for the Peltevel web service (see Program.cs): speech recognition handed on
// to Debian's pocketsphinx.
using System.Buffers.Binary;
using System.Diagnostics;

namespace PeltevelService;

/// <summary>
/// Hands speech to Debian's pocketsphinx_continuous (packages pocketsphinx, pocketsphinx-en-us),
/// which reads raw 16 kHz mono 16-bit PCM and prints one line per utterance it recognises.
/// </summary>
internal static class Speech
{
    public const string MissingMessage =
        "pocketsphinx_continuous is not installed (apt-get install pocketsphinx pocketsphinx-en-us).";

    /// <summary>
    /// The PCM of a 16 kHz mono 16-bit WAV, or null for anything else. Chunks are walked rather
    /// than a fixed 44-byte header assumed, since writers differ (an 18-byte fmt chunk makes 46).
    /// </summary>
    public static byte[]? ReadPcm(byte[] wav)
    {
        if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8))
        {
            return null;
        }

        var formatOk = false;
        for (var offset = 12; offset + 8 <= wav.Length;)
        {
            var id = wav.AsSpan(offset, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(offset + 4)), (uint)(wav.Length - offset - 8));
            var body = wav.AsSpan(offset + 8, size);
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                formatOk = BinaryPrimitives.ReadInt16LittleEndian(body) == 1
                    && BinaryPrimitives.ReadInt16LittleEndian(body[2..]) == 1
                    && BinaryPrimitives.ReadInt32LittleEndian(body[4..]) == 16_000
                    && BinaryPrimitives.ReadInt16LittleEndian(body[14..]) == 16;
            }
            else if (id.SequenceEqual("data"u8))
            {
                return formatOk ? body.ToArray() : null;
            }

            offset += 8 + size + (size & 1);
        }

        return null;
    }

    /// <summary>The utterances pocketsphinx finds in the PCM, joined by spaces.</summary>
    public static async Task<string> RecognizeAsync(byte[] pcm, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"peltevel-{Guid.NewGuid():N}.raw");
        await File.WriteAllBytesAsync(path, pcm, ct);
        try
        {
            using var process = Start(path, redirectInput: false);
            var output = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            return string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A recogniser fed through its standard input: it prints each utterance once its own
    /// end-of-speech detection closes it, which is what Live dictation streams as finals.
    /// </summary>
    public static Process StartStream() => Start("/dev/stdin", redirectInput: true);

    private static Process Start(string input, bool redirectInput)
    {
        var info = new ProcessStartInfo("pocketsphinx_continuous")
        {
            RedirectStandardInput = redirectInput,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { "-infile", input, "-logfn", "/dev/null" })
        {
            info.ArgumentList.Add(argument);
        }

        var process = Process.Start(info)!;
        // Drained so a chatty recogniser can never block on a full stderr pipe.
        _ = process.StandardError.ReadToEndAsync();
        return process;
    }
}
