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

/// <summary>A relayed request: From and FromAddress are set by the server, Payload is a sealed envelope in base64.</summary>
public sealed record RelayRequestMessage(string Id, string To, string Payload, string? From = null, string? FromAddress = null) : ConnectMessage;

/// <summary>The answer to a relayed request, routed back by Id to the device it came from.</summary>
public sealed record RelayResponseMessage(string Id, string To, string Payload, string? From = null) : ConnectMessage;

/// <summary>The server could not deliver a relayed request; Code is one of ConnectErrors.</summary>
public sealed record RelayFailedMessage(string Id, string Code, string Message) : ConnectMessage;
