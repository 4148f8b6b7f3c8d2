/*
 * Holds one device's P-256 ECDSA key, which can be created fresh or restored from base64 PKCS#8,
 * exported the same way, and used to produce base64 P1363 signatures over SHA-256. The static
 * checks need only a base64 SubjectPublicKeyInfo string, so a stored public key can be validated
 * and used for verification without a DeviceSigningKey instance.
 */
using System.Security.Cryptography;

namespace SolvaDor.Core.Control;

/// <summary>
/// A per-device ECDSA P-256 key. The public half is registered with a home when the
/// device is paired; every session request is signed with the private half.
/// </summary>
public sealed class DeviceSigningKey : IDisposable
{
    readonly ECDsa key;

    DeviceSigningKey(ECDsa key) => this.key = key;

    public string PublicKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static DeviceSigningKey Generate() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Bad base64 throws FormatException and bad key data throws CryptographicException, and both
    /// reach the caller.
    /// </summary>
    public static DeviceSigningKey FromPrivateKey(string pkcs8Base64)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8Base64), out _);
        return new DeviceSigningKey(ecdsa);
    }

    public string ExportPrivateKey() => Convert.ToBase64String(key.ExportPkcs8PrivateKey());

    /// <summary>IEEE P1363 signature over <paramref name="data"/>, base64-encoded.</summary>
    public string Sign(ReadOnlySpan<byte> data) => Convert.ToBase64String(
        key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>
    /// Any malformed key or signature yields false rather than an exception. A key of another size,
    /// such as P-384, is rejected even when its signature checks out.
    /// </summary>
    public static bool Verify(string publicKey, ReadOnlySpan<byte> data, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.KeySize == 256 && ecdsa.VerifyData(data, Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return false;
        }
    }

    public static bool IsValidPublicKey(string publicKey)
    {
        // Blank input, or input longer than 512 characters, is refused before any decoding.
        if (string.IsNullOrWhiteSpace(publicKey) || publicKey.Length > 512) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.KeySize == 256;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return false;
        }
    }

    public void Dispose() => key.Dispose();
}
