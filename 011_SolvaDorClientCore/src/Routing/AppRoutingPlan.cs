namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// An immutable per-application routing policy: apps and loose processes to divert into their tunnel.
/// </summary>
public sealed record AppRoutingPlan(
    IReadOnlyList<AppRouteTarget> Apps,
    IReadOnlyList<ProcessRoute> Processes)
{
    /// <summary>Value equality over ordered contents.</summary>
    public bool SameAs(AppRoutingPlan other) =>
        Apps.OrderBy(a => a.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                .Select(Key).SequenceEqual(other.Apps.OrderBy(a => a.ExecutablePath, StringComparer.OrdinalIgnoreCase).Select(Key))
        && Processes.OrderBy(p => p.Pid).Select(Key).SequenceEqual(other.Processes.OrderBy(p => p.Pid).Select(Key));

    /// <summary>
    /// The path is upper-cased so that case-only differences ("C:\A.exe" vs "c:\a.exe") give equal
    /// keys, matching the case-insensitive sort. Duplicates are counted, not merged.
    /// </summary>
    private static string Key(AppRouteTarget a) => $"{a.ExecutablePath.ToUpperInvariant()}|{a.IncludeChildren}|{a.Tunnel}";
    /// <summary>
    /// Processes are sorted by pid, so list order never affects equality; a duplicated pid makes
    /// plans differ.
    /// </summary>
    private static string Key(ProcessRoute p) => $"{p.Pid}|{p.IncludeChildren}|{p.Tunnel}";
}
