using System.Net;
using System.Net.Sockets;
using SolvaDor.Core.Diagnostics;

namespace SolvaDor.Client.Core;

/// <summary>
/// Result of one verification run. TunnelPublicIp stays null when no address was agreed on or the
/// handshake check failed, and the inputs are echoed back so the verdict can be shown with its
/// evidence.
/// </summary>
public sealed record VerificationReport(
    VerificationOutcome Outcome,
    IPAddress? NormalPublicIp,
    IPAddress? TunnelPublicIp,
    IReadOnlyList<IPAddress> ExpectedHomeIps,
    IReadOnlyList<PublicIpObservation> Observations,
    string Explanation);

/// <summary>
/// The evidence-based verdict on whether traffic exits through the home network. Every claim of
/// "protected" comes from here, it is never assumed from the tunnel being installed.
/// </summary>
public static class IpVerification
{
    /// <summary>A handshake older than this means the tunnel is not actually passing traffic.</summary>
    public static readonly TimeSpan MaxHandshakeAge = TimeSpan.FromSeconds(180);

    /// <summary>
    /// Checks run in a fixed order and the first failing check decides the outcome, so a stale
    /// handshake reports Unprotected even when the IP services agree.
    /// </summary>
    public static VerificationReport Evaluate(
        TimeSpan? handshakeAge,
        IReadOnlyList<PublicIpObservation> tunnelObservations,
        IReadOnlyList<IPAddress> expectedHomeIps,
        IPAddress? normalPublicIp)
    {
        // expectedHomeIps and tunnelObservations go into every report, so null is rejected up
        // front; normalPublicIp may be null and then only skips the home-network check.
        ArgumentNullException.ThrowIfNull(tunnelObservations);
        ArgumentNullException.ThrowIfNull(expectedHomeIps);

        // 1. The tunnel must be carrying packets at all.
        if (handshakeAge is null || handshakeAge > MaxHandshakeAge)
        {
            return new VerificationReport(
                VerificationOutcome.Unprotected,
                normalPublicIp,
                null,
                expectedHomeIps,
                tunnelObservations,
                handshakeAge is null
                    ? "The tunnel has never completed a handshake with the home host."
                    : $"Last handshake was {handshakeAge.Value.TotalSeconds:0} s ago; the tunnel is not working.");
        }

        // 2. Judge the question the user cares about, "what is my public IP now", from
        // >= 2 agreeing services that responded through the tunnel, never a single service.
        var consensus = PublicIpConsensus.Evaluate(tunnelObservations, 2);
        // With a quorum of 2, a single answer or two answers that disagree both land here;
        // Conflicting chooses which explanation is shown.
        if (!consensus.IsConfirmed)
        {
            return new VerificationReport(
                VerificationOutcome.Inconclusive,
                normalPublicIp,
                null,
                expectedHomeIps,
                tunnelObservations,
                consensus.Conflicting
                    ? "IP services returned different addresses through the tunnel."
                    : $"Only {consensus.Responded} IP service(s) answered through the tunnel; at least 2 matching answers are required.");
        }

        // IsConfirmed has just been checked, so the consensus is relied on to carry an address
        // here.
        var tunnelPublicIp = consensus.Address!;

        // 3. The home endpoint must be resolvable, otherwise "is this my home IP" is unanswerable.
        if (expectedHomeIps.Count == 0)
        {
            return new VerificationReport(
                VerificationOutcome.Inconclusive,
                normalPublicIp,
                tunnelPublicIp,
                expectedHomeIps,
                tunnelObservations,
                "The home endpoint could not be resolved, so the expected home IP is unknown.");
        }

        // 4. The decisive question: does internet traffic exit through the home network?
        if (!expectedHomeIps.Contains(tunnelPublicIp))
        {
            // The exit IP is known but is not any resolved home address. This is reported as
            // Unprotected rather than Inconclusive, even though a stale DDNS record looks the
            // same.
            return new VerificationReport(
                VerificationOutcome.Unprotected,
                normalPublicIp,
                tunnelPublicIp,
                expectedHomeIps,
                tunnelObservations,
                $"Tunnel traffic exits from {tunnelPublicIp}, but the home endpoint resolves to " +
                $"{string.Join(", ", expectedHomeIps.Select(i => i.ToString()))}. Either the DDNS record is stale " +
                "or traffic is not leaving through home.");
        }

        // 5. A matching IP is inconclusive while this PC itself sits on the home network:
        // the match then proves nothing about the tunnel, because traffic no longer needs one.
        if (normalPublicIp is not null && normalPublicIp.Equals(tunnelPublicIp))
        {
            // This check comes after the home-IP match on purpose: it only matters once the tunnel
            // exit already equals home.
            return new VerificationReport(
                VerificationOutcome.Inconclusive,
                normalPublicIp,
                tunnelPublicIp,
                expectedHomeIps,
                tunnelObservations,
                "This PC's normal public IP equals the home IP (it appears to be on the home network), " +
                "so routing through the tunnel cannot be distinguished. Test from a different network.");
        }

        // Reached only when the handshake is fresh, at least 2 services agree, and that address is
        // a home address different from the normal public IP.
        return new VerificationReport(
            VerificationOutcome.Verified,
            normalPublicIp,
            tunnelPublicIp,
            expectedHomeIps,
            tunnelObservations,
            $"Tunnel traffic exits from the home IP {tunnelPublicIp} (confirmed by {consensus.Agreeing} services).");
    }

    /// <summary>Resolves the home DDNS host to IPv4 addresses. The tunnel endpoint is always IPv4.</summary>
    public static async Task<IReadOnlyList<IPAddress>> ResolveHomeAsync(string endpointHost, CancellationToken cancellationToken = default)
    {
        // The host may already be a literal address.
        if (IPAddress.TryParse(endpointHost, out var literal))
        {
            // A literal is returned whatever its family, so an IPv6 literal is not filtered out
            // the way DNS results are.
            return [literal];
        }

        try
        {
            return await Dns.GetHostAddressesAsync(endpointHost, AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // A lookup failure becomes an empty list, which Evaluate reports as Inconclusive
            // instead of throwing.
            return Array.Empty<IPAddress>();
        }
    }
}
