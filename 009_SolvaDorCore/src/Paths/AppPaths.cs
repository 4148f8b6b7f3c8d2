using SolvaDor.Core.Storage;

namespace SolvaDor.Core.Paths;

/// <summary>Where a solvaDor program keeps its files: the data root and its state folder below it.</summary>
public sealed record AppPaths(string Root, string State)
{
    /// <summary>The machine-wide host paths: PilotPaths' root and the host folder in it.</summary>
    public static AppPaths Machine() => new(PilotPaths.Root, PilotPaths.HostDirectory);
}
