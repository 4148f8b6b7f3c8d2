using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Core.Control;

/// <summary>
/// The out-of-band payload a peer is paired with (spec/17). Shown as a QR / text:
/// the control endpoint, its certificate pin, and a one-time shared secret bound
/// into the first Hello. Opaque to the user.
/// </summary>
public sealed record PairingCode(string Host, int Port, string CertificatePin, string Secret)
{
    public const string Prefix = "pvpn1:";

    /// <summary>
    /// 20 random bytes give 160 bits of entropy. Base64url without padding turns them into 27
    /// characters.
    /// </summary>
    public static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(20));

    public string Encode()
    {
        // The one-letter JSON names in Wire keep the encoded text short, which keeps the QR code
        // small.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new Wire(Host, Port, CertificatePin, Secret));
        return Prefix + Base64Url(json);
    }

    /// <summary>
    /// Reads a pasted or scanned code. False for anything that is not a complete pvpn1: code
    /// with a host name or address, a port, a valid pin and a secret.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out PairingCode? code)
    {
        code = null;
        text = text?.Trim();
        // The length cap is checked before any decoding, like the other pasted codes.
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length > 4096)
            return false;
        try
        {
            var wire = JsonSerializer.Deserialize<Wire>(FromBase64Url(text[Prefix.Length..]));
            if (wire is null || !Endpoints.IsValidHost(wire.Host2) || wire.Port2 is < 1 or > 65535
                || !CertificatePins.IsValid(wire.CertificatePin2) || string.IsNullOrWhiteSpace(wire.Secret2))
                return false;
            code = new PairingCode(wire.Host2, wire.Port2, wire.CertificatePin2, wire.Secret2);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>The hash a manager stores per pending secret (the secret itself
    /// never persists). Pairing is a single-digit-thousands interactive flow, so a
    /// fast hash suffices; the secret carries ≥128 bits of entropy.</summary>
    public static string HashSecret(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>
    /// The pin and secret are left out, so printing or logging the record never shows them.
    /// </summary>
    public override string ToString() => $"PairingCode({Host}:{Port})";

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        string padded = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length mod 4: 2 needs "==", 3 needs "=". A remainder of 1
        // is never valid, and FromBase64String then throws.
        padded += (padded.Length % 4) switch { 2 => "==", 3 => "=", _ => string.Empty };
        return Convert.FromBase64String(padded);
    }

    private sealed record Wire(
        [property: JsonPropertyName("H")] string Host2,
        [property: JsonPropertyName("P")] int Port2,
        [property: JsonPropertyName("C")] string CertificatePin2,
        [property: JsonPropertyName("S")] string Secret2);
}
