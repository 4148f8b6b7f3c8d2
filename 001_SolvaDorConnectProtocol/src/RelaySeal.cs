/*
 * Lets a client seal a request to a host's published P-256 key and lets the host seal a reply that
 * only that client can open. SealRequest makes a fresh ephemeral key pair and runs ECDH against
 * the host key. It stretches the raw agreement through HKDF into a 32-byte AES-GCM key and returns
 * a JSON envelope plus a RelaySessionKey holding that key and the request nonce. The host's
 * OpenRequest reaches the same key from its PKCS8 private key. SealResponse and OpenResponse then
 * reuse the session key, binding each response to the request nonce through the associated data.
 * Both sides must pass the identical hostPublicKey string, since its ASCII text goes into the
 * salt.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

/// <remarks>
/// ECDH P-256 everywhere - AesGcm, HKDF and the subject key encoding are .NET builtins.
/// </remarks>
public static class RelaySeal
{
    /// <param name="Epk">Ephemeral client key, base64 SPKI.</param>
    /// <param name="N">AesGcm nonce.</param>
    /// <param name="C">AesGcm ciphertext.</param>
    private sealed record RequestEnvelope(int V, string Epk, string N, string C);

    /// <param name="N">AesGcm nonce.</param>
    /// <param name="C">AesGcm ciphertext.</param>
    private sealed record ResponseEnvelope(int V, string N, string C);

    /// <summary>
    /// Written into every envelope; both open methods reject any other value.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// HKDF info input; both sides must use the same bytes or they derive different keys.
    /// </summary>
    private static readonly byte[] Info = "solvador-relay-v1"u8.ToArray();

    /// <summary>
    /// Opening half of an ECDH P-256 exchange against the host's published key.
    /// </summary>
    /// <returns>The sealed request and the key that decrypts its answer.</returns>
    public static (byte[] Envelope, RelaySessionKey Key) SealRequest(string hostPublicKey, ReadOnlySpan<byte> plaintext)
    {
        using var host = ImportPublic(hostPublicKey);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var epk = ephemeral.ExportSubjectPublicKeyInfo();
        // Derive wipes the raw agreement bytes once the key is produced.
        var key = Derive(ephemeral.DeriveRawSecretAgreement(host.PublicKey), epk, hostPublicKey);

        // Random 12-byte nonce, returned in the session key so the response's associated data can
        // refer to it.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // The associated data for a request is just "request". A response uses "response" plus the
        // nonce, so a ciphertext from one direction won't authenticate in the other.
        var ciphertext = Encrypt(key, nonce, plaintext, Aad("request", null));
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new RequestEnvelope(Version,
            Convert.ToBase64String(epk), Convert.ToBase64String(nonce), Convert.ToBase64String(ciphertext)));
        // The caller must keep this key to open the host's response.
        return (envelope, new RelaySessionKey(key, nonce));
    }

    /// <summary>
    /// The host's half. The private key arrives as Base64 PKCS8.
    /// </summary>
    public static (byte[] Plaintext, RelaySessionKey Key) OpenRequest(string hostPrivateKeyPkcs8, string hostPublicKey, ReadOnlySpan<byte> envelope)
    {
        RequestEnvelope sealed_;
        try
        {
            sealed_ = JsonSerializer.Deserialize<RequestEnvelope>(envelope)!;
        }
        catch (JsonException bad)
        {
            throw new CryptographicException("Not a sealed request.", bad);
        }

        // A JSON null deserializes to null, so sealed_?.V is null, differs from Version, and
        // throws here.
        if (sealed_?.V != Version) throw new CryptographicException("Unsupported sealed request.");

        using var host = ECDiffieHellman.Create();
        // The curve comes from the imported PKCS8 key, not from the default Create() call.
        host.ImportPkcs8PrivateKey(Convert.FromBase64String(hostPrivateKeyPkcs8), out _);

        // The raw SPKI bytes feed the salt, so they match exactly what the client hashed when
        // sealing.
        var epk = Convert.FromBase64String(sealed_.Epk);
        using var peer = ImportPublic(sealed_.Epk);
        var key = Derive(host.DeriveRawSecretAgreement(peer.PublicKey), epk, hostPublicKey);

        var nonce = Convert.FromBase64String(sealed_.N);
        // A bad length, tag or associated data throws a cryptographic exception. Invalid base64 in
        // N or C throws FormatException instead.
        var plaintext = Decrypt(key, nonce, Convert.FromBase64String(sealed_.C), Aad("request", null));
        return (plaintext, new RelaySessionKey(key, nonce));
    }

    /// <summary>
    /// Encrypts a reply under the request's session key. The associated data is "response" followed
    /// by the request nonce, so only a holder of this session key opens it, and only for this
    /// request.
    /// </summary>
    public static byte[] SealResponse(RelaySessionKey key, ReadOnlySpan<byte> plaintext)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Fresh nonce, because the same key already encrypted the request and GCM needs a distinct
        // nonce per message under one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = Encrypt(key.Key, nonce, plaintext, Aad("response", key.RequestNonce));
        return JsonSerializer.SerializeToUtf8Bytes(new ResponseEnvelope(Version,
            Convert.ToBase64String(nonce), Convert.ToBase64String(ciphertext)));
    }

    /// <summary>
    /// A response sealed for a different request fails authentication, because its associated data
    /// carries a different request nonce.
    /// </summary>
    public static byte[] OpenResponse(RelaySessionKey key, ReadOnlySpan<byte> envelope)
    {
        ArgumentNullException.ThrowIfNull(key);
        ResponseEnvelope sealed_;
        try
        {
            sealed_ = JsonSerializer.Deserialize<ResponseEnvelope>(envelope)!;
        }
        catch (JsonException bad)
        {
            throw new CryptographicException("Not a sealed response.", bad);
        }

        if (sealed_?.V != Version) throw new CryptographicException("Unsupported sealed response.");

        try
        {
            return Decrypt(key.Key, Convert.FromBase64String(sealed_.N), Convert.FromBase64String(sealed_.C),
                Aad("response", key.RequestNonce));
        }
        catch (FormatException bad)
        {
            // Base64 damage is turned into a CryptographicException so callers handle one
            // exception type.
            throw new CryptographicException("The sealed response is damaged.", bad);
        }
    }

    /// <summary>
    /// Hashes the key's ASCII text, so two encodings of one key give different fingerprints; the
    /// 32-byte hash is 44 base64 characters ending in one '=', trimmed to 43.
    /// </summary>
    public static string KeyFingerprint(string publicKey)
    {
        // SHA-256 over the base64 key, base64url without padding: 43 characters.
        return Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(publicKey)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Rejects any key whose size isn't 256 bits, disposing it first; on success the caller owns
    /// and disposes the returned key.
    /// </summary>
    private static ECDiffieHellman ImportPublic(string spkiBase64)
    {
        var key = ECDiffieHellman.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        if (key.KeySize != 256)
        {
            key.Dispose();
            throw new CryptographicException("Expected a P-256 key.");
        }
        return key;
    }

    /// <summary>
    /// Salted with the ephemeral key and the host's key; the shared secret is wiped afterwards.
    /// </summary>
    private static byte[] Derive(byte[] shared, byte[] ephemeralPublic, string hostPublicKey)
    {
        try
        {
            // The salt is SHA-256 over the ephemeral SPKI bytes followed by the host key's ASCII
            // text.
            var salt = SHA256.HashData([.. ephemeralPublic, .. System.Text.Encoding.ASCII.GetBytes(hostPublicKey)]);
            // 32 bytes of output give AES-256.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, Info);
        }
        finally
        {
            // Zeroes the caller's array in place even if HKDF throws.
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// Bound to the request's own nonce the response answers only its own, so a relayed answer is noise.
    /// </summary>
    private static byte[] Aad(string direction, byte[]? nonce)
    {
        // Aad("request", null) gives 7 bytes; Aad("response", 12-byte nonce) gives 8 + 12 = 20
        // bytes.
        return nonce is null ? System.Text.Encoding.ASCII.GetBytes(direction) : [.. System.Text.Encoding.ASCII.GetBytes(direction), .. nonce];
    }

    private static byte[] Encrypt(byte[] key, byte[] nonce, ReadOnlySpan<byte> plaintext, byte[] aad)
    {
        using var gcm = new AesGcm(key, tagSizeInBytes: 16);
        // The tag is appended after the ciphertext: a 5-byte plaintext becomes 21 bytes.
        var ciphertext = new byte[plaintext.Length + 16];
        gcm.Encrypt(nonce, plaintext, ciphertext.AsSpan(0, plaintext.Length), ciphertext.AsSpan(plaintext.Length), aad);
        return ciphertext;
    }

    private static byte[] Decrypt(byte[] key, byte[] nonce, byte[] sealed_, byte[] aad)
    {
        // Rejects input shorter than the 16-byte tag, and any nonce other than 12 bytes, before
        // AesGcm sees them.
        if (sealed_.Length < 16 || nonce.Length != 12) throw new CryptographicException("Sealed data is too short.");
        using var gcm = new AesGcm(key, tagSizeInBytes: 16);
        var plaintext = new byte[sealed_.Length - 16];
        // On a tag or associated-data mismatch this throws, and no plaintext is returned.
        gcm.Decrypt(nonce, sealed_.AsSpan(0, plaintext.Length), sealed_.AsSpan(plaintext.Length), plaintext, aad);
        return plaintext;
    }
}
