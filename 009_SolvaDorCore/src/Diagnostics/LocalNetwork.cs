/*
 * Snapshot reads every non-loopback adapter into a record of its IPv4 addresses, its up state and
 * whether it has an IPv4 gateway. PrimaryAddress walks such records in adapter order and keeps
 * only adapters that are up, have a gateway and are not named by excludeInterfaceName, compared
 * without regard to case. It returns the first of their addresses outside the link-local range. If
 * every candidate is link-local, it returns null rather than falling back to one.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SolvaDor.Core.Net;

namespace SolvaDor.Core.Diagnostics;

public sealed record LocalInterfaceInfo(
    string Name,
    string Description,
    IReadOnlyList<IPAddress> IPv4Addresses,
    bool HasDefaultGateway,
    bool IsUp);

public static class LocalNetwork
{
    public static IReadOnlyList<LocalInterfaceInfo> Snapshot() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n =>
            {
                var props = n.GetIPProperties();
                return new LocalInterfaceInfo(
                    n.Name,
                    n.Description,
                    props.UnicastAddresses.Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList(),
                    props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
                    n.OperationalStatus == OperationalStatus.Up);
            })
            .ToList();

    /// <summary>
    /// Best IPv4 for an inbound endpoint: the one on the interface that actually carries default
    /// traffic, preferring addresses that are not link-local.
    /// </summary>
    public static IPAddress? PrimaryAddress(IEnumerable<LocalInterfaceInfo> interfaces, string? excludeInterfaceName = null) =>
        interfaces
            .Where(i => i.IsUp && i.HasDefaultGateway && !string.Equals(i.Name, excludeInterfaceName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(i => i.IPv4Addresses)
            .FirstOrDefault(a => !Ipv4Ranges.LinkLocal.Contains(a));
}
