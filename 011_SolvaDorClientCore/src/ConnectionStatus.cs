namespace SolvaDor.Client.Core;

/// <summary>
/// Immutable record, so an updated status means a new instance via "with"; trailing parameters are
/// optional so callers may omit them.
/// </summary>
public sealed record ConnectionStatus(
    ConnectionPhase Phase,
    string Message,
    string DeviceName,
    string HomeEndpoint,
    string TunnelAddress,
    string ActiveElsewhere,
    DateTimeOffset? ConnectedSinceUtc,
    DateTimeOffset? LastHeartbeatUtc,
    DateTimeOffset? LastHandshakeUtc,
    long ReceivedBytes,
    long SentBytes,
    string NormalPublicIp,
    double? LatencyMs = null,
    bool Paired = false,
    string HostTunnelAddress = null,
    string HomeId = null,
    string HomeName = null,
    string Path = null);
