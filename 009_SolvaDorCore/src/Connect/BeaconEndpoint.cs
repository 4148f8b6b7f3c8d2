using System.Net;
using System.Net.Sockets;
using SolvaDor.Connect.Protocol;

namespace SolvaDor.Core.Connect;

/// <summary>
/// Where the service-mode beacon is reachable: the manager's control-endpoint host
/// (the manager runs the beacon on the same host, install.md) on the server
/// code's beacon port, allowed through the tunnel by exactly its own /32.
/// </summary>
public static class BeaconEndpoint
{
    /// <summary>
    /// Only the beacon's single address is routed through the tunnel.
    /// </summary>
    public const string AllowedIp = "100.96.0.1/32";

    /// <summary>
    /// The host as an endpoint IP — the tunnel peer must be IP-literal. A hostname
    /// control endpoint resolves here to its first IPv4 address.
    /// </summary>
    public static string Format(string host, int port)
    {
        // An IP literal is used as given. IPEndPoint.ToString brackets IPv6, for example
        // "[::1]:51820".
        if (IPAddress.TryParse(host, out _))
        {
            return new IPEndPoint(IPAddress.Parse(host), port).ToString();
        }
        // The lookup is a synchronous DNS call. Only IPv4 is taken, so a host with only IPv6
        // addresses throws here.
        IPAddress address = Dns.GetHostAddresses(host)
                                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                            ?? throw new InvalidOperationException($"Could not resolve the solvaDor server '{host}'.");
        return new IPEndPoint(address, port).ToString();
    }
}
