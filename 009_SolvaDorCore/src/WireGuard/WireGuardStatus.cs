namespace SolvaDor.Core.WireGuard;

/// <summary>Snapshot of one WireGuard interface from <c>wg show &lt;if&gt; dump</c>.</summary>
public sealed record WgInterfaceStatus(string PublicKey, int ListenPort, IReadOnlyList<WgPeerStatus> Peers);

/// <summary>One peer row from <c>wg show &lt;if&gt; dump</c>.</summary>
public sealed record WgPeerStatus(
    string PublicKey,
    string Endpoint,
    IReadOnlyList<string> AllowedIps,
    DateTimeOffset? LatestHandshake,
    long ReceivedBytes,
    long SentBytes,
    int? PersistentKeepalive)
{
    /// <summary>Time since the last handshake, or null when no handshake has happened yet.</summary>
    public TimeSpan? HandshakeAge(DateTimeOffset now) => LatestHandshake is { } last ? now - last : null;
}
