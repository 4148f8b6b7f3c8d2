using System.Net;
using SolvaDor.Core.Crypto;
using SolvaDor.Core.Net;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Core.Profiles;

/// <summary>
/// What a host hands a device at pairing so it can build its tunnel: its own address in the VPN
/// subnet and the host's endpoint and public key. No private key of either side is in it.
/// </summary>
public sealed class ClientBundle
{
    public required string DeviceName { get; init; }
    public required string ClientPublicKey { get; init; }

    /// <summary>The device's tunnel address with the subnet's prefix, such as 10.50.0.2/24.</summary>
    public required string ClientAddress { get; init; }

    /// <summary>The host's address inside the tunnel, without prefix.</summary>
    public required string HostTunnelAddress { get; init; }
    public required string HostPublicKey { get; init; }
    public required string EndpointHost { get; init; }
    public required int EndpointPort { get; init; }
    public IReadOnlyList<string> Dns { get; init; } = [];
    public int Mtu { get; init; } = 1420;
    public DateTimeOffset IssuedUtc { get; init; }

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> naming the first field a client could not
    /// build a working tunnel from.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DeviceName))
            Fail("it names no device");
        if (!WireGuardKeys.IsValidKey(ClientPublicKey))
            Fail("the device's WireGuard key is not a valid key");
        if (!WireGuardKeys.IsValidKey(HostPublicKey))
            Fail("the host's WireGuard key is not a valid key");

        Ipv4Network subnet;
        IPAddress client;
        try
        {
            subnet = Ipv4Network.Parse(ClientAddress);
            client = IPAddress.Parse(ClientAddress.Split('/')[0]);
        }
        catch (FormatException)
        {
            Fail($"the device address '{ClientAddress}' is not an IPv4 address with a prefix");
            return;
        }
        if (!IPAddress.TryParse(HostTunnelAddress, out var host) || !subnet.Contains(host) || host.Equals(client))
            Fail($"the host's tunnel address '{HostTunnelAddress}' is not another address in {subnet}");
        if (!Endpoints.IsValidHost(EndpointHost) || EndpointPort is < 1 or > 65_535)
            Fail($"the endpoint '{EndpointHost}:{EndpointPort}' is not a host name or address with a port");
        if (Dns is null || Dns.Any(d => !IPAddress.TryParse(d, out _)))
            Fail("a DNS server is not an IP address");
        // The range WireGuard for Windows accepts for an interface MTU.
        if (Mtu is < 576 or > 65_535)
            Fail($"the MTU {Mtu} is outside 576-65535");
    }

    private static void Fail(string reason) =>
        throw new InvalidOperationException($"The pairing bundle cannot be used: {reason}.");
}
