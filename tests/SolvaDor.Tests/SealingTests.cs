/*
 * Checks RelaySeal round trips. A request sealed to one P-256 host key opens only with that key
 * pair, and the key returned on opening seals an answer that the client's returned key opens. A
 * second test checks that RequestSigning headers verify against the canonical bytes rebuilt from
 * them, and that verification fails when the body changes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;
using SolvaDor.Core.Storage;
using Xunit;

namespace SolvaDor.Tests;

public class SealingTests
{
    /// <summary>
    /// Makes a fresh P-256 ECDH key pair and returns the private key as base64 PKCS#8 and the
    /// public key as base64 SubjectPublicKeyInfo, the forms RelaySeal takes.
    /// </summary>
    static (string Private, string Public) HostKey()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(key.ExportPkcs8PrivateKey()), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    [Fact]
    public void SealedRequestOpensOnlyAtItsHostAndTheAnswerComesBack()
    {
        var home = HostKey();
        var other = HostKey();
        var (envelope, clientKey) = RelaySeal.SealRequest(home.Public, "hello"u8);

        // Opening needs both halves of the host key and returns the plaintext together with a key
        // for sealing the answer.
        var (plaintext, hostKey) = RelaySeal.OpenRequest(home.Private, home.Public, envelope);
        Assert.Equal("hello", Encoding.UTF8.GetString(plaintext));
        var answer = RelaySeal.SealResponse(hostKey, "welcome"u8);
        Assert.Equal("welcome", Encoding.UTF8.GetString(RelaySeal.OpenResponse(clientKey, answer)));

        Assert.ThrowsAny<CryptographicException>(() => RelaySeal.OpenRequest(other.Private, other.Public, envelope));
    }

    [Fact]
    public void SignatureHeadersVerifyAndATamperedBodyFails()
    {
        using var key = DeviceSigningKey.Generate();
        var body = "{\"sessionId\":\"s1\"}"u8.ToArray();
        // The method is given in lowercase, yet Verify rebuilds the bytes with POST and still
        // succeeds, so the signed form uppercases it.
        var headers = RequestSigning.CreateHeaders(key, "device-1", "post", "/v1/session/heartbeat", body, DateTimeOffset.UtcNow);

        // Rebuilds the signed bytes from the timestamp header, the nonce header and a given body,
        // then checks the signature header against the public key.
        bool Verify(byte[] b) => DeviceSigningKey.Verify(key.PublicKey,
            RequestSigning.CanonicalBytes("POST", "/v1/session/heartbeat", long.Parse(headers[RequestSigning.TimestampHeader]),
                headers[RequestSigning.NonceHeader], b),
            headers[RequestSigning.SignatureHeader]);

        Assert.Equal("device-1", headers[RequestSigning.DeviceHeader]);
        Assert.True(Verify(body));
        Assert.False(Verify("{\"sessionId\":\"s2\"}"u8.ToArray()));
    }
}
