using SolvaDor.Connect.Protocol;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

/// <summary>
/// Lets or denies a WireGuard client by adding or removing its peer on the server's tunnel.
/// An allowed client gets a single host address.
/// </summary>
public sealed class WireGuardPeerGate(WireGuardTunnelService tunnel, string tunnelName) : IPeerGate
{
	/// <summary>
	/// The address is sent as a /32, so the peer can use only that one IPv4 address on the tunnel.
	/// </summary>
	public Task AllowAsync(string publicKey, string address, CancellationToken cancellationToken = default)
		=> tunnel.SetPeerAsync(tunnelName, publicKey, [address + "/32"], cancellationToken);

	public Task DenyAsync(string publicKey, CancellationToken cancellationToken = default)
		=> tunnel.RemovePeerAsync(tunnelName, publicKey, cancellationToken);

	public async Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken = default)
	{
		WgInterfaceStatus? status = await tunnel.ShowAsync(tunnelName, cancellationToken).ConfigureAwait(false);
		// When the tunnel shows no status, the list comes back empty rather than null.
		return status?.Peers.Select(p => p.PublicKey).ToList() ?? [];
	}

	public async Task<WgPeerStatus?> GetPeerAsync(string publicKey, CancellationToken cancellationToken = default)
	{
		WgInterfaceStatus? status = await tunnel.ShowAsync(tunnelName, cancellationToken).ConfigureAwait(false);
		// Null both when the tunnel shows no status and when no peer has this key.
		return status?.Peers.FirstOrDefault(p => p.PublicKey == publicKey);
	}
}
