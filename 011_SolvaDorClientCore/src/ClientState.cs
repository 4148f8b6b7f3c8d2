using SolvaDor.Client.Core.Routing;

namespace SolvaDor.Client.Core;

/// <summary>Everything the client keeps on disk: the paired homes and the routing settings.</summary>
public sealed class ClientState
{
    public List<HomeProfile> Homes { get; init; } = [];
    public List<AppRule> AppRules { get; init; } = [];
    public RoutingMode RoutingMode { get; set; } = RoutingMode.FullTunnel;

    /// <summary>Keep the chosen applications off the internet while no home carries them.</summary>
    public bool ConnectionLock { get; set; }

    /// <summary>In per-application mode, send every DNS lookup to the one connected home.</summary>
    public bool DnsViaHome { get; set; }

    /// <summary>Reach homes through the solvaDor server even when they answer directly.</summary>
    public bool ForceRelay { get; set; }

    /// <summary>
    /// The home with this id or, failing that, the one with this name (any case).
    /// </summary>
    /// <exception cref="ArgumentException">No home, or several homes, go by that name.</exception>
    public HomeProfile RequireHome(string idOrName)
    {
        var byId = Homes.FirstOrDefault(h => h.Id == idOrName);
        if (byId is not null)
        {
            return byId;
        }
        var named = Homes.Where(h => string.Equals(h.Name, idOrName?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        return named.Count switch
        {
            1 => named[0],
            0 => throw new ArgumentException($"No home called '{idOrName}'."),
            _ => throw new ArgumentException($"Several homes are called '{idOrName}'; use the home's id."),
        };
    }
}
