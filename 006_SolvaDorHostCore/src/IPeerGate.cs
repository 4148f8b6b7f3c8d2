using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

/// <summary>
/// Admission control at the WireGuard layer.
///
/// This is the **real** gate: until a peer is allowed, WireGuard discards its handshakes and data, so a
/// device with a valid config still cannot reach the host. The control API only *tells* the gate who
/// is connected; an unauthenticated caller cannot grant themselves the tunnel.
/// </summary>
public interface IPeerGate
{
    /// <summary>Admits <paramref name="publicKey"/> to the tunnel at <paramref name="address"/>. Idempotent.</summary>
    Task AllowAsync(string publicKey, string address, CancellationToken cancellationToken = default);

    /// <summary>Removes the peer; dependent routes and endpoints are released with it.</summary>
    Task DenyAsync(string publicKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Public keys of every peer currently admitted at the gate; RestoreAsync uses it to find
    /// strays.
    /// </summary>
    Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Live handshake/traffic state, or <c>null</c> if the peer is unknown.</summary>
    Task<WgPeerStatus?> GetPeerAsync(string publicKey, CancellationToken cancellationToken = default);
}
