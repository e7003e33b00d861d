using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VoiceInput.Core;

/// <summary>
/// Checks the cached Local license offline, so Local dictation keeps working without a round trip.
/// A license is "payload.signature", both base64url: the payload is JSON
/// {"token":"&lt;SHA-256 hex of the access token&gt;","exp":&lt;Unix seconds&gt;}, the signature an
/// ECDSA P-256 / SHA-256 signature (r||s) over the payload bytes made by the service. Only the
/// service's public key is here, so no license this program could make passes: a license must be
/// signed by the service, bound to this account's token and not yet expired.
/// </summary>
public static class LocalLicense
{
    /// <summary>
    /// SubjectPublicKeyInfo, base64. The pair was made only to embed this public half; the private
    /// half was destroyed when it was made and is nowhere in this project.
    /// </summary>
    private const string ServicePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEgOdcy3ekAKSRxnhjsW/dQKvwpNqqVFjpAdfm9u0/S7uSpYQYqmA3DqLko2ZLC+dQqsSYB+BLSAvNX3PzeDZ9ww==";

    public static bool AllowsLocal(string? license, string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(license) || string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        var parts = license.Trim().Split('.');
        if (parts.Length != 2)
        {
            return false;
        }

        try
        {
            var payload = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServicePublicKey), out _);
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                return false;
            }

            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var tokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accessToken.Trim())));
            return string.Equals(root.GetProperty("token").GetString(), tokenHash, StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()) > DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException
            or KeyNotFoundException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static byte[] FromBase64Url(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
