namespace SolvaDor.Core.WireGuard;

/// <summary>State of a Windows service as the service control manager reports it.</summary>
public enum TunnelServiceState
{
    /// <summary>The state could not be read.</summary>
    Unknown,
    NotInstalled,
    Stopped,
    StartPending,
    Running,
    Stopping,
}
