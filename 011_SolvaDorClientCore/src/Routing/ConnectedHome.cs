using System.Net;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// A home whose tunnel is up: this PC's address in it and the home host's address, which is also
/// the home's DNS resolver.
/// </summary>
public sealed record ConnectedHome(
    string HomeId,
    string Name,
    string TunnelName,
    IPAddress TunnelAddress,
    IPAddress HostTunnelAddress);
