using System.Net;
using System.Net.Sockets;
using SolvaDor.Core.Net;

namespace SolvaDor.Core.Diagnostics;

/// <summary>
/// Reasons over the two addresses SolvaDor can know — what this PC holds locally and what the
/// internet sees — because no router API is available and inbound reachability falls out of
/// comparing them.
/// </summary>
public static class ReachabilityAssessment
{
    public static CheckResult AssessCgnat(IPAddress? publicIp, IEnumerable<LocalInterfaceInfo> interfaces)
    {
        if (publicIp is null)
        {
            return new CheckResult(
                "Inbound reachability",
                CheckStatus.Warn,
                "Public IP could not be confirmed, so CGNAT could not be assessed.");
        }

        if (Ipv4Ranges.IsCgnat(publicIp))
        {
            return new CheckResult(
                "Inbound reachability",
                CheckStatus.Fail,
                $"Public IP {publicIp} is in the carrier-grade NAT range (100.64.0.0/10). Inbound connections cannot reach this PC. Ask your ISP for a public IPv4 address.");
        }

        // Only adapters that are up count, so a down adapter holding the public IP does not
        // produce Pass.
        var localAddresses = interfaces.Where(i => i.IsUp).SelectMany(i => i.IPv4Addresses).ToList();

        if (localAddresses.Any(a => a.Equals(publicIp)))
        {
            return new CheckResult(
                "Inbound reachability",
                CheckStatus.Pass,
                $"This PC holds the public IP {publicIp} directly. No router port forwarding is needed, but the Windows firewall rule is.");
        }

        // Reached only when the public IP is outside CGNAT and no up local adapter holds it.
        if (localAddresses.Any(Ipv4Ranges.IsCgnat))
        {
            return new CheckResult(
                "Inbound reachability",
                CheckStatus.Fail,
                "A local interface has a 100.64.0.0/10 address. This usually means CGNAT or a mobile/LTE connection, which cannot accept inbound connections.");
        }

        // Another public IP on a local interface (but not the one observed) typically means a
        // secondary adapter, VPN, or a multi-homed box; reachability is then ambiguous.
        if (localAddresses.Any(a => Ipv4Ranges.IsPublic(a) && !a.Equals(publicIp)))
        {
            return new CheckResult(
                "Inbound reachability",
                CheckStatus.Warn,
                $"A local interface has a public address that differs from the observed public IP {publicIp}. Traffic may leave through a different path (another VPN?).");
        }

        // Fallback when no earlier case matched, for example when only private addresses are
        // local; without access to the router the result stays Info.
        return new CheckResult(
            "Inbound reachability",
            CheckStatus.Info,
            $"This PC is behind a router (public IP {publicIp}). Open your router's status page: if its WAN/Internet IP is NOT {publicIp}, you are behind CGNAT or double NAT and port forwarding will not work.");
    }

    public static async Task<CheckResult> AssessEndpointAsync(string endpointHost, IPAddress? publicIp, CancellationToken cancellationToken = default)
    {
        IPAddress[] resolved;
        if (IPAddress.TryParse(endpointHost, out var literal))
        {
            resolved = [literal];
        }
        else
        {
            try
            {
                // Only IPv4 addresses are requested, to match the IPv4 public IP. Only a
                // SocketException becomes a Fail result, so cancellation and other exceptions
                // reach the caller.
                resolved = await Dns.GetHostAddressesAsync(endpointHost, AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                return new CheckResult("Endpoint DNS", CheckStatus.Fail, $"'{endpointHost}' does not resolve: {ex.Message}");
            }
        }

        // An unknown public IP is not a failure here: resolution succeeded, so the result is Info
        // with the resolved addresses listed.
        if (publicIp is null)
        {
            return new CheckResult("Endpoint DNS", CheckStatus.Info, $"'{endpointHost}' → {string.Join(", ", resolved.Select(r => r.ToString()))}; public IP unknown, cannot compare.");
        }

        // One matching address is enough, so a name resolving to both the public IP and another
        // address passes. An empty resolution fails with an empty address list.
        return resolved.Any(r => r.Equals(publicIp))
            ? new CheckResult("Endpoint DNS", CheckStatus.Pass, $"'{endpointHost}' resolves to the current public IP {publicIp}.")
            : new CheckResult("Endpoint DNS", CheckStatus.Fail, $"'{endpointHost}' resolves to {string.Join(", ", resolved.Select(r => r.ToString()))}, but the current public IP is {publicIp}. Update your dynamic DNS record.");
    }
}
