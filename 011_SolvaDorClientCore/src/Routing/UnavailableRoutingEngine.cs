namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// The engine when none is installed: the value owns the reason wording, and
/// <see cref="Apply"/> refuses rather than faking routing.
/// </summary>
public sealed class UnavailableRoutingEngine : IAppRoutingEngine
{
    public string Name => "none";
    public bool IsAvailable => false;
    public string? UnavailableReason =>
        "Per-application routing needs the solvaDor split-tunnel driver, which is not installed "
        + "(see docs/DRIVER-DEV.md). Use full tunnel, optionally with the connection lock.";

    /// <summary>
    /// The caller receives the same reason text the status view shows.
    /// </summary>
    public void Apply(AppRoutingPlan plan) => throw new NotSupportedException(UnavailableReason);
    /// <summary>
    /// A no-op, because Apply never installs any routing.
    /// </summary>
    public void Clear() { }
}
