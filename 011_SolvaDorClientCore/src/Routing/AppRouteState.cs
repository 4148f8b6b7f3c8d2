namespace SolvaDor.Client.Core.Routing;

/// <summary>How one application rule is routed right now.</summary>
public enum AppRouteState
{
    Disabled,
    NotRunning,

    /// <summary>Running and using this PC's own internet.</summary>
    Unrouted,

    /// <summary>Running and going through a home.</summary>
    Routed,

    /// <summary>Running while the connection lock keeps it off the internet.</summary>
    Blocked,
}
