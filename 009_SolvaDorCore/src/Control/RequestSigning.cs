using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Core.Control;

/// <summary>
/// How a member authenticates to service-mode connect/lease (TRACK B): Ed25519
/// over the canonical request string, binding method, path, timestamp, nonce and
/// body. The manager verifies against the registered key and rejects replayed
/// nonces within the skew window, so the request never carries a session/bearer
/// token — holding it off the manager achieves nothing.
/// </summary>
public static class RequestSigning
{
    /// <summary>
    /// The manager reads these header names, so renaming any of them breaks verification.
    /// </summary>
    public const string DeviceHeader = "X-SolvaDor-Device";
    public const string TimestampHeader = "X-SolvaDor-Timestamp";
    public const string NonceHeader = "X-SolvaDor-Nonce";
    public const string SignatureHeader = "X-SolvaDor-Signature";

    /// <summary>Clock skew tolerated between member and manager. Any realistic
    /// wall-clock drift sits far inside this; no drift tick is ever required.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Canonical request string (spec/03): method, path, Unix timestamp, nonce and
    /// the base64 SHA-256 of the body, joined by single LFs, UTF-8 encoded.
    /// </summary>
    public static byte[] CanonicalBytes(string method, string path, long unixSeconds, string nonce, ReadOnlySpan<byte> body)
    {
        // Only the body's hash is signed, so a body containing LFs cannot shift the field
        // boundaries of the canonical string.
        string bodyHash = Convert.ToBase64String(SHA256.HashData(body));
        // Field order, the LF separator, the uppercased method and the invariant-culture digits
        // must all match the manager's rebuild byte for byte. Otherwise the signature never
        // verifies.
        string canonical = string.Join('\n',
            method.ToUpperInvariant(), path, unixSeconds.ToString(CultureInfo.InvariantCulture), nonce, bodyHash);
        return Encoding.UTF8.GetBytes(canonical);
    }

    /// <summary>
    /// A fresh 16-byte nonce (32 hex characters) per request, because the manager rejects a
    /// repeated nonce inside the skew window.
    /// </summary>
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>The signature headers for one request, under the current time and a
    /// fresh nonce.</summary>
    public static IReadOnlyDictionary<string, string> CreateHeaders(
        DeviceSigningKey key, string deviceId, string method, string path, ReadOnlySpan<byte> body, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The same whole-second value is both sent in the header and signed. Reading the clock
        // twice could let the two differ across a second boundary.
        long unixSeconds = now.ToUnixTimeSeconds();
        string nonce = NewNonce();
        return new Dictionary<string, string>
        {
            [DeviceHeader] = deviceId,
            [TimestampHeader] = unixSeconds.ToString(CultureInfo.InvariantCulture),
            [NonceHeader] = nonce,
            [SignatureHeader] = key.Sign(CanonicalBytes(method, path, unixSeconds, nonce, body)),
        };
    }
}
