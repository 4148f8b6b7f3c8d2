namespace SolvaDor.Core.Control;

/// <summary>
/// How to reach a home through the solvaDor server: its device id there, which the server
/// routes by, and its public key (base64 SPKI, P-256), which each request is sealed for.
/// </summary>
public sealed record RelayRoute(string HostDeviceId, string HostKey);

/// <summary>
/// Hands one sealed request (base64) to the solvaDor server for the device
/// <paramref name="hostDeviceId"/> and returns the sealed answer (base64) that device sent back.
/// </summary>
public delegate Task<string> RelaySender(string hostDeviceId, string payload, CancellationToken cancellationToken);
