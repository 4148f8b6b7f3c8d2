using System.Net;

namespace SolvaDor.Client.Core.Routing;

/// <summary>An executable whose processes go through the tunnel that owns <paramref name="Tunnel"/>.</summary>
public sealed record AppRouteTarget(string ExecutablePath, bool IncludeChildren, IPAddress Tunnel);

/// <summary>
/// One running process and the tunnel it goes through; a null Tunnel keeps it on this PC's own
/// internet.
/// </summary>
public sealed record ProcessRoute(int Pid, bool IncludeChildren, IPAddress? Tunnel);
