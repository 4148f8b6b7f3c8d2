using System.Net;
using System.Net.Sockets;

namespace SolvaDor.Core.Net;

/// <summary>The IPv4 ranges solvaDor reasons about (RFC 1918, RFC 6598, RFC 3927 and the other special-purpose blocks).</summary>
public static class Ipv4Ranges
{
    public static readonly Ipv4Network LinkLocal = Ipv4Network.Parse("169.254.0.0/16");

    private static readonly Ipv4Network Cgnat = Ipv4Network.Parse("100.64.0.0/10");

    private static readonly Ipv4Network[] Private =
        [Ipv4Network.Parse("10.0.0.0/8"), Ipv4Network.Parse("172.16.0.0/12"), Ipv4Network.Parse("192.168.0.0/16")];

    /// <summary>Blocks that are never a routable internet address, besides the private, CGNAT and link-local ones.</summary>
    private static readonly Ipv4Network[] Special =
    [
        Ipv4Network.Parse("0.0.0.0/8"),
        Ipv4Network.Parse("127.0.0.0/8"),
        Ipv4Network.Parse("192.0.0.0/24"),
        Ipv4Network.Parse("192.0.2.0/24"),
        Ipv4Network.Parse("198.18.0.0/15"),
        Ipv4Network.Parse("198.51.100.0/24"),
        Ipv4Network.Parse("203.0.113.0/24"),
        Ipv4Network.Parse("224.0.0.0/4"),
        Ipv4Network.Parse("240.0.0.0/4"),
    ];

    /// <summary>Carrier-grade NAT shared space, 100.64.0.0/10.</summary>
    public static bool IsCgnat(IPAddress address) => Cgnat.Contains(address);

    /// <summary>RFC 1918: 10/8, 172.16/12 and 192.168/16.</summary>
    public static bool IsPrivate(IPAddress address) => Private.Any(n => n.Contains(address));

    /// <summary>An IPv4 address the internet can route to; false for IPv6.</summary>
    public static bool IsPublic(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork
        && !IsPrivate(address) && !IsCgnat(address) && !LinkLocal.Contains(address)
        && !Special.Any(n => n.Contains(address));
}
