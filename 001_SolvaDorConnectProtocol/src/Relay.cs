using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

/// <summary>
/// Records compare byte arrays by reference, so two keys with equal bytes are not equal.
/// </summary>
public sealed record RelaySessionKey(byte[] Key, byte[] RequestNonce)
{
    /// <summary>
    /// Redeclared with init so a copy can swap in a fresh nonce per request.
    /// </summary>
    public byte[] RequestNonce { get; init; } = RequestNonce;
}

public sealed record RelayedHttpRequest(
    string Method,
    string Path,
    Dictionary<string, string> Headers,
    string Body);

public sealed record RelayedHttpResponse(int Status, string ContentType, string Body);
