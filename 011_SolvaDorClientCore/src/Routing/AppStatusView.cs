/*
 * Immutable per-app status record: identity, executable path, enabled and child-process flags,
 * process IDs, child executables, route state; connection details default to null.
 */
namespace SolvaDor.Client.Core.Routing;

public sealed record AppStatusView(
    string Id,
    string DisplayName,
    string ExecutablePath,
    bool Enabled,
    bool IncludeChildProcesses,
    IReadOnlyList<int> ProcessIds,
    IReadOnlyList<string> ChildExecutables,
    AppRouteState Route,
    string? Via = null,
    string? Connection = null,
    string? ConnectionName = null);
