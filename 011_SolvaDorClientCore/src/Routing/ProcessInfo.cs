namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// One running process. CreationTime (a FILETIME, 0 when unknown) tells a process from a later one
/// that reuses its pid; ExecutablePath is null when it could not be read.
/// </summary>
public sealed record ProcessInfo(int Pid, int ParentPid, long CreationTime, string? ExecutablePath);

/// <summary>Lists the processes running right now.</summary>
public interface IProcessSnapshotProvider
{
    IReadOnlyList<ProcessInfo> Take();
}
