namespace SolvaDor.Host.Core;

/// <summary>
/// How the host relays packets between admitted clients and its own network.
/// </summary>
public enum HostDataPlane
{
    /// <summary>
    /// Leaves the choice between the other two modes to the host.
    /// </summary>
    Auto,
    Userspace,
    WinNat,
}
