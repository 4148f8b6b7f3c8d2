/*
 * Immutable snapshot of the whole apps view: lock flags, engine availability and reason, per-app
 * statuses, last error; later settings default to full tunnel, inactive, null.
 */
namespace SolvaDor.Client.Core.Routing;

public sealed record AppsView(
    bool ConnectionLock,
    bool LockEnforced,
    string Engine,
    bool EngineAvailable,
    string? EngineUnavailableReason,
    IReadOnlyList<AppStatusView> Apps,
    string? LastError,
    RoutingMode Mode = RoutingMode.FullTunnel,
    bool RoutingActive = false,
    bool DnsViaHome = false,
    string? DnsHome = null,
    bool LaunchHelper = false);
