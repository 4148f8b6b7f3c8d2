using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SolvaDor.Core.Net;

/// <summary>This network's router and this computer's address towards it.</summary>
public sealed record GatewayInfo(IPAddress Gateway, IPAddress LocalAddress)
{
    /// <summary>
    /// Names the router's address instead of looking it up (e.g. 127.0.0.1, where a stand-in
    /// router answers).
    /// </summary>
    public const string RouterAddressVariable = "SOLVADOR_ROUTER_ADDRESS";

    /// <summary>
    /// The IPv4 default gateway of the first interface that is up and has one, skipping loopback
    /// and <paramref name="excludeInterface"/> (the host's own tunnel). Null when there is none.
    /// </summary>
    public static GatewayInfo? Find(string? excludeInterface = null)
    {
        string? configured = Environment.GetEnvironmentVariable(RouterAddressVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return IPAddress.TryParse(configured.Trim(), out IPAddress? router) && LocalAddressTowards(router) is { } local
                ? new GatewayInfo(router, local)
                : null;
        }

        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || string.Equals(nic.Name, excludeInterface, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            IPInterfaceProperties properties = nic.GetIPProperties();
            IPAddress? gateway = properties.GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            IPAddress? local = properties.UnicastAddresses
                .Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (gateway is not null && local is not null)
            {
                return new GatewayInfo(gateway, local);
            }
        }
        return null;
    }

    /// <summary>
    /// The address the system would send from to reach <paramref name="address"/>. Connecting a
    /// UDP socket only picks the route; nothing is sent.
    /// </summary>
    private static IPAddress? LocalAddressTowards(IPAddress address)
    {
        try
        {
            using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(address, 5351);
            return (socket.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
