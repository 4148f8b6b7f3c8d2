namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// What we remember about a launched orphan, so a later run can judge it.
/// </summary>
public sealed record LaunchRegistration(
    int Pid, long CreationTime, string HomeId, bool IncludeChildren,
    bool ViaHelper = false)
{
    /// <summary>
    /// These replace the generated positional properties but stay init-only, so equality still
    /// compares all five values and "with" copies differ.
    /// </summary>
    public int Pid { get; init; } = Pid;
    public long CreationTime { get; init; } = CreationTime;
    public string HomeId { get; init; } = HomeId;
    public bool IncludeChildren { get; init; } = IncludeChildren;

    /// <summary>Off by default.</summary>
    public bool ViaHelper { get; init; } = ViaHelper;
}
