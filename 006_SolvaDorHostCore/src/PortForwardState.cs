namespace SolvaDor.Host.Core;

public enum PortForwardState
{
    /// <summary>Not acquiring (e.g. no router, or the user turned it off).</summary>
    Off,

    /// <summary>
    /// A mapping attempt is in progress and its result is not yet known.
    /// </summary>
    Checking,

    /// <summary>Both TCP and UDP are forwarded and an endpoint is known.</summary>
    Open,

    /// <summary>Only one protocol forwarded; the other may still be reachable.</summary>
    Partial,

    /// <summary>No mapping; clients on another network may not be able to reach the host.</summary>
    Failed,
}
