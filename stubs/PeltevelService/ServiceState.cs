// Part of the stand-in for the Peltevel web service (see Program.cs): its in-memory state.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace PeltevelService;

/// <summary>
/// The stand-in's whole state, in memory: one demo account, the access tokens issued for it, the
/// pending desktop authorization codes, the Live tokens and the usage it received. A restart
/// forgets everything, so a program connected to an earlier run must connect again.
/// </summary>
internal sealed class ServiceState
{
    public const string Email = "demo@peltevel.test";
    public const string Plan = "Free";

    /// <summary>A desktop code is redeemable for five minutes and a Live token for one.</summary>
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LiveTokenLifetime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Words typed by hand per minute, against which dictation saves time: 400 words spoken in
    /// 2 minutes would take 10 minutes to type, so 8 minutes are saved.
    /// </summary>
    private const double TypingWordsPerMinute = 40;

    private readonly ConcurrentDictionary<string, byte> _accessTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string Challenge, DateTimeOffset Expires)> _codes = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _liveTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _localEventIds = new(StringComparer.Ordinal);
    private readonly List<(string Source, int Words, double Seconds, DateTimeOffset At)> _usage = [];
    private int _transcriptions;

    public ServiceState()
    {
        ReadyToken = IssueAccessToken();
    }

    /// <summary>Printed at start so the program can be connected by pasting it.</summary>
    public string ReadyToken { get; }

    public bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.ContainsKey(header[7..].Trim());
    }

    public string CreateCode(string challenge)
    {
        var code = RandomToken("code_");
        _codes[code] = (challenge, DateTimeOffset.UtcNow + CodeLifetime);
        return code;
    }

    /// <summary>
    /// A code is used once: it is removed before the verifier is checked, so a wrong verifier also
    /// spends it. The S256 check hashes the verifier and compares it with the challenge.
    /// </summary>
    public string? RedeemCode(string code, string verifier)
    {
        if (!_codes.TryRemove(code, out var pending) || pending.Expires < DateTimeOffset.UtcNow)
        {
            return null;
        }

        var hash = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash), Encoding.ASCII.GetBytes(pending.Challenge))
            ? IssueAccessToken()
            : null;
    }

    public string MintLiveToken()
    {
        var token = RandomToken("live_");
        _liveTokens[token] = DateTimeOffset.UtcNow + LiveTokenLifetime;
        return token;
    }

    public bool UseLiveToken(string? token) =>
        token is not null && _liveTokens.TryRemove(token, out var expires) && expires >= DateTimeOffset.UtcNow;

    /// <summary>True for the first transcription since start, which the timing reports as cold.</summary>
    public bool TakeColdStart() => Interlocked.Increment(ref _transcriptions) == 1;

    public void RecordUsage(string source, int words, double seconds, DateTimeOffset at)
    {
        lock (_usage)
        {
            _usage.Add((source, words, seconds, at));
        }
    }

    /// <summary>A local event sent twice (a sync whose answer was lost) is counted once.</summary>
    public void RecordLocalUsage(string clientEventId, int words, double seconds, DateTimeOffset at)
    {
        if (_localEventIds.TryAdd(clientEventId, 0))
        {
            RecordUsage("local", words, seconds, at);
        }
    }

    public (int Words, int MinutesSaved) WeeklyTotals(DateTimeOffset since)
    {
        lock (_usage)
        {
            var week = _usage.Where(entry => entry.At >= since).ToList();
            var words = week.Sum(entry => entry.Words);
            var saved = words / TypingWordsPerMinute - week.Sum(entry => entry.Seconds) / 60;
            return (words, (int)Math.Round(Math.Max(0, saved), MidpointRounding.AwayFromZero));
        }
    }

    public static int CountWords(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private string IssueAccessToken()
    {
        var token = RandomToken("vi_");
        _accessTokens[token] = 0;
        return token;
    }

    private static string RandomToken(string prefix) => prefix + Base64Url(RandomNumberGenerator.GetBytes(24));

    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
