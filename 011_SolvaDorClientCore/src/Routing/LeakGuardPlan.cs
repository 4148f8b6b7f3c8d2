namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// The connection lock: the listed executables may only use the listed tunnel interfaces. With
/// no tunnel the executables are blocked entirely; with no executable the lock is off.
/// </summary>
public sealed record LeakGuardPlan(IReadOnlyList<string> ExecutablePaths, IReadOnlyList<ulong> TunnelLuids)
{
    public static readonly LeakGuardPlan Off = new(Array.Empty<string>(), Array.Empty<ulong>());

    public bool IsOff => ExecutablePaths.Count == 0;

    /// <summary>Equal contents in any order; paths compare without case.</summary>
    public bool SameAs(LeakGuardPlan other) =>
        ExecutablePaths.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(other.ExecutablePaths)
        && TunnelLuids.ToHashSet().SetEquals(other.TunnelLuids);
}

/// <summary>Enforces a <see cref="LeakGuardPlan"/> (WFP filters on Windows).</summary>
public interface ILeakGuard
{
    void Apply(LeakGuardPlan plan);
}
