/*
 * Checks the IPv4 helpers on their own: subnet parsing and containment, the private, carrier-grade
 * NAT and public range tests, how the pool hands out host and device addresses, and when public-IP
 * answers from several services count as confirmed.
 */
using System.Net;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Net;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>The addresses here are only compared, never contacted.</summary>
public class NetTests
{
    static IPAddress Ip(string text) => IPAddress.Parse(text);

    [Fact]
    public void NetworkParsesContainsAndOverlaps()
    {
        var network = Ipv4Network.Parse("10.50.0.7/24");
        Assert.Equal("10.50.0.0/24", network.ToString());
        Assert.Equal((Ip("10.50.0.0"), 24), (network.NetworkAddress, network.PrefixLength));
        Assert.True(network.Contains(Ip("10.50.0.255")));
        Assert.False(network.Contains(Ip("10.50.1.0")));
        Assert.True(network.Overlaps(Ipv4Network.Parse("10.50.0.0/16")));
        Assert.False(network.Overlaps(Ipv4Network.Parse("10.51.0.0/24")));
        // Prefixes above 32 and IPv6 input both give FormatException.
        Assert.Throws<FormatException>(() => Ipv4Network.Parse("10.50.0.0/33"));
        Assert.Throws<FormatException>(() => Ipv4Network.Parse("::1/64"));
    }

    [Fact]
    public void RangesTellPrivateCgnatLinkLocalAndPublicApart()
    {
        Assert.True(Ipv4Ranges.IsPrivate(Ip("172.31.255.255")));
        Assert.False(Ipv4Ranges.IsPrivate(Ip("172.32.0.0")));
        Assert.True(Ipv4Ranges.IsCgnat(Ip("100.127.255.255")));
        Assert.False(Ipv4Ranges.IsCgnat(Ip("100.128.0.0")));
        Assert.True(Ipv4Ranges.LinkLocal.Contains(Ip("169.254.10.1")));
        // The first address past the carrier-grade range counts as public; loopback, carrier-grade
        // and IPv6 loopback do not.
        Assert.True(Ipv4Ranges.IsPublic(Ip("100.128.0.0")));
        Assert.False(Ipv4Ranges.IsPublic(IPAddress.Loopback));
        Assert.False(Ipv4Ranges.IsPublic(Ip("100.64.0.1")));
        Assert.False(Ipv4Ranges.IsPublic(IPAddress.IPv6Loopback));
    }

    [Fact]
    public void PoolGivesTheHostTheFirstAddressAndDevicesTheLowestFree()
    {
        var network = Ipv4Network.Parse("10.50.0.0/29");
        Assert.Equal(Ip("10.50.0.1"), AddressPool.HostAddress(network));
        Assert.Equal(Ip("10.50.0.2"), AddressPool.NextFree(network, []));
        Assert.Equal(Ip("10.50.0.3"), AddressPool.NextFree(network, ["10.50.0.2", "10.50.0.4"]));
        // With .2 to .6 taken nothing is left, so .7, the broadcast address, is not handed out.
        Assert.Throws<InvalidOperationException>(() =>
            AddressPool.NextFree(network, ["10.50.0.2", "10.50.0.3", "10.50.0.4", "10.50.0.5", "10.50.0.6"]));
    }

    [Fact]
    public void ConsensusNeedsAQuorumAndNoDisagreement()
    {
        PublicIpObservation Saw(IPAddress? address) => new("service", address, address is null ? "timeout" : null);

        // Quorum 2: two matching answers and one timeout confirm, while one answer alone does not.
        var agreed = PublicIpConsensus.Evaluate([Saw(IPAddress.Loopback), Saw(IPAddress.Loopback), Saw(null)], 2);
        Assert.Equal((true, false, 2, 2, IPAddress.Loopback), (agreed.IsConfirmed, agreed.Conflicting, agreed.Responded, agreed.Agreeing, agreed.Address));

        var alone = PublicIpConsensus.Evaluate([Saw(IPAddress.Loopback), Saw(null)], 2);
        Assert.Equal((false, false, 1), (alone.IsConfirmed, alone.Conflicting, alone.Responded));

        // Two answers agree and reach the quorum, yet a third differing one marks a conflict and
        // yields no address.
        var split = PublicIpConsensus.Evaluate([Saw(IPAddress.Loopback), Saw(IPAddress.Loopback), Saw(IPAddress.IPv6Loopback)], 2);
        Assert.Equal((false, true, null), (split.IsConfirmed, split.Conflicting, split.Address));
    }
}
