namespace SolvaDor.Client.Core.Routing;

public enum RoutingMode
{
    /// <summary>Everything goes through the connected home.</summary>
    FullTunnel,

    /// <summary>Only the chosen applications go through a home.</summary>
    PerApplication,
}
