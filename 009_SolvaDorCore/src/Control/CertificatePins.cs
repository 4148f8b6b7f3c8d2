using System.Security.Cryptography;
using System.Text;

namespace SolvaDor.Core.Control;

/// <summary>
/// The pin a user compares before paired mode (spec/03, spec/04): SHA-256 over the
/// certificate's DER, rendered as unseparated uppercase hex. Hex rather than an
/// emoji or word rendering keeps the comparison lossless; a future signed roster
/// replaces fingerprint comparison entirely (spec/17).
/// </summary>
public static class CertificatePins
{
    public static string Compute(byte[] certificateDer) =>
        Convert.ToHexString(SHA256.HashData(certificateDer));

    /// <summary>
    /// 64 hex characters is the 32-byte SHA-256 digest. Either letter case is accepted here.
    /// </summary>
    public static bool IsValid(string pin) => pin != null && pin.Length == 64 && pin.All(Uri.IsHexDigit);

    /// <summary>
    /// The pin is uppercased to match ToHexString output. FixedTimeEquals returns false on a length
    /// mismatch and takes the same time for any differing byte.
    /// </summary>
    public static bool Matches(string pin, byte[] certificateDer) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(pin.ToUpperInvariant()),
            Encoding.ASCII.GetBytes(Compute(certificateDer)));
}
