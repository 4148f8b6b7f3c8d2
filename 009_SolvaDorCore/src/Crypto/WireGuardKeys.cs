/*
 * Creates, checks and converts WireGuard curve25519 keys as Base64 text. GeneratePrivateKey clamps
 * 32 random bytes, and DerivePublicKey validates its input through Decode before computing the
 * matching public key with BouncyCastle's X25519. WireGuardKeyPair chains the two, so its public
 * key is always derived from its private key. Raw key bytes are wiped after encoding, but the
 * returned strings still hold the key.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;

namespace SolvaDor.Core.Crypto;

/// <summary>
/// Raw WireGuard curve25519 keys.
/// </summary>
public static class WireGuardKeys
{
    /// <summary>Length in bytes of a curve25519 key.</summary>
    public const int KeyLength = 32;

    public static string GeneratePrivateKey()
    {
        var key = RandomNumberGenerator.GetBytes(KeyLength);
        try
        {
            Clamp(key);
            return Convert.ToBase64String(key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static string DerivePublicKey(string privateKeyBase64)
    {
        var key = Decode(privateKeyBase64, nameof(privateKeyBase64));
        try
        {
            var publicKey = new X25519PrivateKeyParameters(key).GeneratePublicKey();
            return Convert.ToBase64String(publicKey.GetEncoded());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static bool IsValidKey(string? key)
    {
        // Base64 of 32 bytes is exactly 44 characters with one padding sign, so any other length
        // is rejected before decoding.
        if (string.IsNullOrWhiteSpace(key) || key.Length != 44)
        {
            return false;
        }

        // 34 bytes leaves room beyond the 33 that 44 characters can decode to, and only a result
        // of exactly 32 bytes counts as valid.
        Span<byte> buffer = stackalloc byte[34];
        return Convert.TryFromBase64String(key, buffer, out var bytesWritten) && bytesWritten == KeyLength;
    }

    /// <summary>First bytes of a public key, for displaying a peer without its full Base64 line.</summary>
    public static string Fingerprint(string publicKey) =>
        publicKey.Length > 8 ? publicKey[..8] + "…" : publicKey;

    internal static void Clamp(Span<byte> key)
    {
        // Clears the low three bits of the first byte and the top bit of the last byte, then sets
        // the last byte's next bit: a last byte of 0x00 becomes 0x40, and 0xFF becomes 0x7F.
        key[0] &= 0xF8;
        key[31] &= 0x7F;
        key[31] |= 0x40;
    }

    private static byte[] Decode(string key, string paramName)
    {
        if (!IsValidKey(key))
        {
            throw new ArgumentException("Not a valid WireGuard key (expected Base64 of 32 bytes).", paramName);
        }

        return Convert.FromBase64String(key);
    }
}

public sealed class WireGuardKeyPair
{
    /// <summary>
    /// The constructor is private, so every pair comes from Generate or FromPrivateKey, and an
    /// invalid private key throws ArgumentException there.
    /// </summary>
    private WireGuardKeyPair(string privateKey, string publicKey)
    {
        PrivateKey = privateKey;
        PublicKey = publicKey;
    }

    public string PrivateKey { get; }
    public string PublicKey { get; }

    public static WireGuardKeyPair Generate()
    {
        var privateKey = WireGuardKeys.GeneratePrivateKey();
        return new WireGuardKeyPair(privateKey, WireGuardKeys.DerivePublicKey(privateKey));
    }

    public static WireGuardKeyPair FromPrivateKey(string privateKey) =>
        new(privateKey, WireGuardKeys.DerivePublicKey(privateKey));

    public override string ToString() => $"WireGuardKeyPair(public={PublicKey})";
}
