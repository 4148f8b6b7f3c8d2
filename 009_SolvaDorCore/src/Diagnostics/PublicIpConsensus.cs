using System.Net;

namespace SolvaDor.Core.Diagnostics;

/// <summary>What one public-IP service said: the address it saw, or why it gave none.</summary>
public sealed record PublicIpObservation(string Service, IPAddress? Address, string? Error = null);

/// <summary>
/// The public address as several independent services report it. It counts as confirmed only when
/// at least the quorum of services answered with the same address and none answered otherwise.
/// </summary>
/// <param name="Responded">Services that answered with an address.</param>
/// <param name="Agreeing">Services behind the most-reported address.</param>
/// <param name="Conflicting">At least two services answered with different addresses.</param>
/// <param name="Address">The confirmed address; null unless confirmed.</param>
public sealed record PublicIpConsensus(bool IsConfirmed, bool Conflicting, int Responded, int Agreeing, IPAddress? Address)
{
    public static PublicIpConsensus Evaluate(IEnumerable<PublicIpObservation> observations, int quorum)
    {
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentOutOfRangeException.ThrowIfLessThan(quorum, 1);
        var groups = observations
            .Where(o => o.Address is not null)
            .GroupBy(o => o.Address!)
            .OrderByDescending(g => g.Count())
            .ToList();
        int responded = groups.Sum(g => g.Count());
        int agreeing = groups.Count == 0 ? 0 : groups[0].Count();
        bool conflicting = groups.Count > 1;
        bool confirmed = !conflicting && agreeing >= quorum;
        return new PublicIpConsensus(confirmed, conflicting, responded, agreeing, confirmed ? groups[0].Key : null);
    }
}
