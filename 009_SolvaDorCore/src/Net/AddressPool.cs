using System.Net;

namespace SolvaDor.Core.Net;

/// <summary>
/// How a VPN subnet's addresses are handed out: the host takes the first usable address, each
/// paired device the lowest one still free.
/// </summary>
public static class AddressPool
{
    public static IPAddress HostAddress(Ipv4Network network)
    {
        ArgumentNullException.ThrowIfNull(network);
        return Ipv4Network.FromNumber(network.Network + 1);
    }

    /// <summary>
    /// The lowest address after the host's that no device holds, leaving out the broadcast address.
    /// Throws <see cref="InvalidOperationException"/> when the subnet is full.
    /// </summary>
    /// <param name="assigned">Addresses already given to devices, as stored (without prefix).</param>
    public static IPAddress NextFree(Ipv4Network network, IEnumerable<string> assigned)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(assigned);
        var taken = assigned
            .Select(a => IPAddress.TryParse(a, out var address) ? address : null)
            .Where(a => a is not null && network.Contains(a))
            .Select(a => Ipv4Network.ToNumber(a!))
            .ToHashSet();
        for (uint candidate = network.Network + 2; candidate < network.Last; candidate++)
        {
            if (!taken.Contains(candidate))
            {
                return Ipv4Network.FromNumber(candidate);
            }
        }
        throw new InvalidOperationException($"The VPN subnet {network} has no free address left for another device.");
    }
}
