using System.Net;
using SolvaDor.Core.Net;

namespace SolvaDor.Host.Core;

public sealed partial class PortForwarder
{
	/// <summary>
	/// One check: maps the UDP listen port and the TCP control port on the router (again, which
	/// renews them) and sets <see cref="Status"/>. Returns how long to wait before the next check.
	/// </summary>
	public async Task<TimeSpan> StepAsync(CancellationToken cancellationToken)
	{
		var (enabled, tcpPort, udpPort) = settings();
		if (!enabled)
		{
			await RemoveAllAsync(cancellationToken).ConfigureAwait(false);
			SetStatus(new PortForwardStatus(PortForwardState.Off, "Automatic port forwarding is off.", CheckedUtc: time.GetUtcNow()));
			return Recheck;
		}

		GatewayInfo? gateway = findGateway();
		if (gateway is null)
		{
			SetStatus(new PortForwardStatus(PortForwardState.Failed, "No router was found on this network.", CheckedUtc: time.GetUtcNow()));
			return RetryAfterFailure;
		}

		if (mapper is null || mapperGateway != gateway)
		{
			// Mappings made through another router are given back before a new one is used.
			await RemoveAllAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				mapper = await discover(gateway, cancellationToken).ConfigureAwait(false);
				mapperGateway = gateway;
			}
			catch (PortMappingException ex)
			{
				log($"Port forwarding: the router at {gateway.Gateway} offers no port mapping ({ex.Message}).");
				SetStatus(new PortForwardStatus(PortForwardState.Failed,
					"The router does not offer automatic port forwarding (NAT-PMP or UPnP). Forward the ports on the router by hand.",
					Router: gateway.Gateway.ToString(), LocalAddress: gateway.LocalAddress.ToString(), CheckedUtc: time.GetUtcNow()));
				return RetryUnsupported;
			}
		}

		(MappingProtocol Protocol, int Port)[] wanted = [(MappingProtocol.Udp, udpPort), (MappingProtocol.Tcp, tcpPort)];
		// A port that changed in the settings is no longer wanted on the router.
		foreach (var stale in active.Except(wanted).ToList())
		{
			await UnmapAsync(stale, cancellationToken).ConfigureAwait(false);
		}

		var opened = new List<string>();
		var refused = new List<string>();
		foreach (var mapping in wanted)
		{
			string name = $"{mapping.Protocol.ToString().ToUpperInvariant()} {mapping.Port}";
			try
			{
				await mapper.MapAsync(mapping.Protocol, mapping.Port, Lifetime, Description, cancellationToken).ConfigureAwait(false);
				opened.Add(name);
				if (!active.Contains(mapping))
				{
					active.Add(mapping);
				}
			}
			catch (PortMappingException ex)
			{
				refused.Add($"{name}: {ex.Message}");
				active.Remove(mapping);
			}
		}

		IPAddress? external = null;
		try
		{
			external = await mapper.ExternalAddressAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (PortMappingException) { }
		// A private or shared (CGNAT) internet address means another NAT sits in front of this
		// router, so an open port here may still not be reachable from outside.
		bool doubleNat = external is not null && (Ipv4Ranges.IsPrivate(external) || Ipv4Ranges.IsCgnat(external));

		PortForwardState state = refused.Count == 0 ? PortForwardState.Open
			: opened.Count > 0 ? PortForwardState.Partial
			: PortForwardState.Failed;
		string message = state switch
		{
			PortForwardState.Open => $"The router forwards {string.Join(" and ", opened)} to this computer.",
			PortForwardState.Partial => $"The router forwards {string.Join(" and ", opened)}, but not {string.Join("; ", refused)}.",
			_ => $"The router did not forward the ports: {string.Join("; ", refused)}.",
		};
		if (doubleNat)
		{
			message += $" The router's internet address {external} is not public: another router or the provider's NAT is in front of it.";
		}
		log("Port forwarding: " + message);
		SetStatus(new PortForwardStatus(state, message, mapper.Method, gateway.Gateway.ToString(),
			gateway.LocalAddress.ToString(), external?.ToString(), opened, time.GetUtcNow(), doubleNat));

		if (state == PortForwardState.Failed)
		{
			// The router may have changed or restarted; the next check looks for it again.
			mapper = null;
			return RetryAfterFailure;
		}
		return Recheck;
	}

	/// <summary>Gives back every mapping this forwarder made. Failures are logged, not thrown.</summary>
	public async Task RemoveAllAsync(CancellationToken cancellationToken)
	{
		foreach (var mapping in active.ToList())
		{
			await UnmapAsync(mapping, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task UnmapAsync((MappingProtocol Protocol, int Port) mapping, CancellationToken cancellationToken)
	{
		active.Remove(mapping);
		if (mapper is null)
		{
			return;
		}
		try
		{
			await mapper.UnmapAsync(mapping.Protocol, mapping.Port, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is PortMappingException or OperationCanceledException)
		{
			// The mapping lapses on its own after Lifetime.
			log($"Port forwarding: could not remove {mapping.Protocol} {mapping.Port} ({ex.Message}).");
		}
	}
}
