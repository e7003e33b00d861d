// Part of the stand-in for the Peltevel web service (see Program.cs): the account, desktop
// connection, transcription, usage, weekly stats and Local license routes.
using System.Diagnostics;

namespace PeltevelService;

/// <summary>
/// The account, desktop connection, transcription, usage, weekly stats and Local license routes.
/// Every /api route but the code exchange wants "Authorization: Bearer {access token}"; a refusal
/// is a JSON body { "error": "..." } with the status that fits.
/// </summary>
internal static class ServiceRoutes
{
    public static void MapServiceRoutes(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/account", (HttpRequest request, ServiceState state) =>
            !state.IsAuthorized(request)
                ? Unauthorized()
                : Results.Ok(new { valid = true, email = ServiceState.Email, plan = ServiceState.Plan, foreverFounder = false }));

        // The connect page approves at once (the demo account is always signed in) and sends the
        // browser back to the program's loopback listener with a code and the program's state.
        app.MapGet("/desktop/connect", (string? redirect_uri, string? code_challenge, string? state, ServiceState service) =>
        {
            if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var redirect) || redirect.Scheme != Uri.UriSchemeHttp || !redirect.IsLoopback)
            {
                return Results.BadRequest("redirect_uri must be an http loopback address.");
            }

            if (string.IsNullOrEmpty(code_challenge) || string.IsNullOrEmpty(state))
            {
                return Results.BadRequest("code_challenge and state are required.");
            }

            var code = service.CreateCode(code_challenge);
            return Results.Redirect($"{redirect}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPost("/api/desktop/token", (CodeExchange exchange, ServiceState state) =>
        {
            var token = state.RedeemCode(exchange.Code ?? "", exchange.CodeVerifier ?? "");
            return token is null
                ? Error(400, "The authorization code is invalid or has expired.")
                : Results.Ok(new { accessToken = token });
        });

        // Multipart form: "audio" (16 kHz mono 16-bit WAV), "language", "prompt", "translate".
        // Language, prompt and translate are read and not acted on: pocketsphinx knows English
        // only, so a translation is the English recognition.
        app.MapPost("/api/transcriptions", async (HttpRequest request, ServiceState state, CancellationToken ct) =>
        {
            var started = Stopwatch.GetTimestamp();
            if (!state.IsAuthorized(request))
            {
                return Unauthorized();
            }

            if (!request.HasFormContentType)
            {
                return Error(400, "Send the audio as multipart/form-data.");
            }

            var form = await request.ReadFormAsync(ct);
            var audio = form.Files["audio"];
            if (audio is null)
            {
                return Error(400, "The audio file is missing.");
            }

            using var wav = new MemoryStream();
            await audio.CopyToAsync(wav, ct);
            var pcm = Speech.ReadPcm(wav.ToArray());
            if (pcm is null)
            {
                return Error(400, "The audio must be 16 kHz mono 16-bit WAV.");
            }

            var parseMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            try
            {
                var recognizing = Stopwatch.GetTimestamp();
                var text = await Speech.RecognizeAsync(pcm, ct);
                var providerMs = Stopwatch.GetElapsedTime(recognizing).TotalMilliseconds;
                state.RecordUsage("cloud", ServiceState.CountWords(text), pcm.Length / 32_000.0, DateTimeOffset.UtcNow);
                var timing = new
                {
                    serverMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    providerMs,
                    parseMs,
                    coldStart = state.TakeColdStart()
                };
                return Results.Ok(new { text, timing });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return Error(503, Speech.MissingMessage);
            }
        });

        app.MapPost("/api/usage/live", (LiveUsage usage, HttpRequest request, ServiceState state) =>
        {
            if (!state.IsAuthorized(request))
            {
                return Unauthorized();
            }

            state.RecordUsage("live", Math.Max(0, usage.Words), Math.Max(0, usage.AudioSeconds), DateTimeOffset.UtcNow);
            return Results.Ok(new { accepted = true });
        });

        app.MapPost("/api/usage/local", (LocalUsage usage, HttpRequest request, ServiceState state) =>
        {
            if (!state.IsAuthorized(request))
            {
                return Unauthorized();
            }

            if (string.IsNullOrWhiteSpace(usage.ClientEventId) || usage.Words < 0 || usage.Seconds < 0)
            {
                return Error(400, "The usage event is incomplete.");
            }

            state.RecordLocalUsage(usage.ClientEventId, usage.Words, usage.Seconds, usage.RecordedAt);
            return Results.Ok(new { accepted = true });
        });

        // "since" is the start of the caller's week; without it the last seven days count.
        app.MapGet("/api/stats/weekly", (DateTimeOffset? since, HttpRequest request, ServiceState state) =>
        {
            if (!state.IsAuthorized(request))
            {
                return Unauthorized();
            }

            var (words, minutesSaved) = state.WeeklyTotals(since ?? DateTimeOffset.UtcNow.AddDays(-7));
            return Results.Ok(new { words, minutesSaved });
        });

        // Always refuses: no license is ever issued here, so the program's Local check stays in
        // force and no signing key exists.
        app.MapGet("/api/local-license", (HttpRequest request, ServiceState state) =>
            !state.IsAuthorized(request)
                ? Unauthorized()
                : Results.Ok(new { entitled = false, license = "" }));
    }

    public static IResult Unauthorized() => Error(401, "The access token is invalid.");

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    internal sealed record CodeExchange(string? Code, string? CodeVerifier);

    internal sealed record LiveUsage(int Words, double AudioSeconds);

    internal sealed record LocalUsage(string ClientEventId, double Seconds, int Words, DateTimeOffset RecordedAt);
}
