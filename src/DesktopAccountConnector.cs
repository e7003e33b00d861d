/*
 * Connects the desktop app to an account through a browser round trip. ConnectAsync opens a
 * listener on a random loopback port, makes a PKCE verifier, its SHA-256 challenge and a random
 * state, and opens the authorization page in the default browser. ReadCallbackAsync parses the
 * first connection to the listener into query parameters. Their state must match before the code
 * is exchanged, together with the verifier, through the API client for an access token. Once the
 * callback is parsed, success and failure both write a small HTML page back to the browser, and
 * the listener is stopped however the method ends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>
/// Runs the loopback PKCE flow used by downloaded desktop apps. The browser
/// receives only a short-lived authorization code; no bearer token crosses
/// its command line or URL.
/// </summary>
internal sealed class DesktopAccountConnector
{
    private readonly VoiceInputApiClient _api = new();

    public async Task<string> ConnectAsync(string apiBaseUrl, CancellationToken cancellationToken = default)
    {
        // Caps the whole flow, including the time the user spends in the browser, at ten minutes.
        // The linked token fires on either the caller's cancellation or this timeout, and the
        // outer catch tells the two apart.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        // Port 0 lets the OS pick a free port, and binding to loopback only keeps the callback
        // listener off the network.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var callbackUri = $"http://127.0.0.1:{port}/callback";
            // 32 random bytes encode to 44 base64 characters with one '=' pad, so the unpadded
            // verifier is 43 characters long.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            // The challenge is the base64url SHA-256 of the verifier's ASCII text, again 43
            // characters. Only the challenge goes into the URL; the verifier stays in memory until
            // the exchange.
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // state ties the callback to this run, so a request to the port without the matching
            // value is rejected before any code is used.
            var state = Base64Url(RandomNumberGenerator.GetBytes(32));
            var authorizationUri = BuildAuthorizationUri(apiBaseUrl, callbackUri, challenge, state);
            try
            {
                // UseShellExecute hands the URL to the user's default browser instead of treating
                // it as an executable path.
                Process.Start(new ProcessStartInfo(authorizationUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Could not open the Peltevel account page.", ex);
            }

            // Only one connection is ever accepted. The wait observes the linked token, so the
            // timeout or the caller can end it.
            using var browser = await listener.AcceptTcpClientAsync(linked.Token);
            var stream = browser.GetStream();
            try
            {
                var query = await ReadCallbackAsync(stream, linked.Token);
                // The state check comes before the error and code checks, so an unverified request
                // cannot even produce the canceled message.
                if (!SecureEquals(state, query.GetValueOrDefault("state")))
                {
                    await WriteBrowserResponseAsync(stream, false, linked.Token);
                    throw new InvalidOperationException("The account connection response could not be verified.");
                }

                if (query.TryGetValue("error", out var error))
                {
                    await WriteBrowserResponseAsync(stream, false, linked.Token);
                    throw new InvalidOperationException(error == "access_denied"
                        ? "Account connection was canceled."
                        : "The website could not authorize this app.");
                }

                if (!query.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code))
                {
                    await WriteBrowserResponseAsync(stream, false, linked.Token);
                    throw new InvalidOperationException("The website did not return an authorization code.");
                }

                try
                {
                    // The server can match this verifier against the challenge sent earlier, which
                    // proves that this process started the flow.
                    var result = await _api.ExchangeDesktopAuthorizationAsync(apiBaseUrl, code, verifier, linked.Token);
                    // The code is spent once exchanged, so a tab closed before the success page is
                    // written must not cost the token.
                    try { await WriteBrowserResponseAsync(stream, true, linked.Token); } catch (IOException) { }
                    return result.AccessToken;
                }
                catch
                {
                    // CancellationToken.None lets the failure page still be written when the
                    // linked token is what failed the exchange.
                    await WriteBrowserResponseAsync(stream, false, CancellationToken.None);
                    throw;
                }
            }
            finally
            {
                // The stream is disposed on every outcome after the connection is accepted,
                // including a failed state check.
                await stream.DisposeAsync();
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only a timeout while the caller's own token is still live becomes this message. A
            // cancellation by the caller propagates unchanged.
            throw new InvalidOperationException("Account connection timed out. Please try again.");
        }
        finally
        {
            // Stopping here frees the port on every outcome, including a failure to open the
            // browser.
            listener.Stop();
        }
    }

    private static string BuildAuthorizationUri(string apiBaseUrl, string callbackUri, string challenge, string state)
    {
        if (!Uri.TryCreate(apiBaseUrl.TrimEnd('/') + "/desktop/connect", UriKind.Absolute, out var endpoint) ||
            (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("The Peltevel server URL is invalid.");
        }

        var parameters = new Dictionary<string, string>
        {
            ["redirect_uri"] = callbackUri,
            ["code_challenge"] = challenge,
            ["state"] = state,
            ["device_name"] = "Windows app"
        };
        // Each key and value is percent-escaped, so the callback URI, with its colon and slashes,
        // travels intact as one value.
        var query = string.Join("&", parameters.Select(pair =>
            Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return endpoint + "?" + query;
    }

    private static async Task<Dictionary<string, string>> ReadCallbackAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // leaveOpen keeps the network stream usable for writing the response after this reader is
        // disposed. Only the request line is read.
        using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
        var requestLine = await reader.ReadLineAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(requestLine) || requestLine.Length > 8192)
        {
            throw new InvalidOperationException("The local browser response was invalid.");
        }
        // "GET /callback?code=a&state=b HTTP/1.1" splits into method, target and version. The
        // limit of 3 keeps anything after the second space in the last part.
        var parts = requestLine.Split(' ', 3);
        if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The local browser response was invalid.");
        }
        // The request target is only a path and query, so a host is prefixed just to let Uri parse
        // it.
        var url = new Uri("http://127.0.0.1" + parts[1]);
        if (!string.Equals(url.AbsolutePath, "/callback", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The local browser response path was invalid.");
        }

        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        // RemoveEmptyEntries drops the empty segments left by "&&" or a trailing "&".
        foreach (var pair in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = pair.Split('=', 2);
            // '+' becomes a space before unescaping, as in form encoding, so "a+b%2B" decodes to
            // "a b+".
            var key = Uri.UnescapeDataString(fields[0].Replace('+', ' '));
            var value = fields.Length == 2 ? Uri.UnescapeDataString(fields[1].Replace('+', ' ')) : "";
            // TryAdd keeps the first of a repeated key, so "state=x&state=y" is checked as x.
            query.TryAdd(key, value);
        }
        return query;
    }

    private static async Task WriteBrowserResponseAsync(NetworkStream stream, bool success, CancellationToken cancellationToken)
    {
        var title = success ? "Peltevel is connected" : "Peltevel was not connected";
        var body = success
            ? "You can close this tab and return to the app."
            : "Return to the app for more information, then try again.";
        // The $$ raw string makes double braces the interpolation marks, so single braces in the
        // HTML need no escaping.
        var html = $$"""
<!doctype html><html><head><meta charset="utf-8"><title>{{title}}</title></head>
<body style="font-family:system-ui;margin:0;display:grid;place-items:center;min-height:100vh;background:#f5f2e9;color:#18211c">
<main style="max-width:520px;padding:40px;text-align:center"><h1>{{title}}</h1><p>{{body}}</p></main>
</body></html>
""";
        var bytes = Encoding.UTF8.GetBytes(html);
        // Content-Length counts the UTF-8 bytes of the body, not its characters. Connection: close
        // tells the browser that nothing more is served on this socket, and no-store keeps the
        // page out of the cache.
        var header = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Makes unpadded URL-safe base64. For example, bytes FB FF encode to "+/8=", which becomes
    /// "-_8".
    /// </summary>
    private static string Base64Url(byte[] value)
    {
        return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static bool SecureEquals(string expected, string? actual)
    {
        // A missing state parameter fails at once.
        if (actual is null) return false;
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        var actualBytes = Encoding.ASCII.GetBytes(actual);
        // FixedTimeEquals takes the same time wherever the first differing byte is, and the length
        // check first refuses arrays of different lengths.
        return expectedBytes.Length == actualBytes.Length &&
            CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }
}
