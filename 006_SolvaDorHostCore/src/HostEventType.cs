/*
 * Kinds of audit entries; the session manager logs grants, rejections, releases, expiries and
 * terminations.
 */
namespace SolvaDor.Host.Core;

public enum HostEventType
{
    DevicePaired,
    PairingFailed,
    PairingCodeCreated,
    SessionGranted,
    SessionRejected,
    SessionReleased,
    /// <summary>
    /// Logged for a missed heartbeat or a lease that lapsed while the host was offline.
    /// </summary>
    SessionExpired,
    SessionTerminated,
    DeviceRenamed,
    DeviceDisabled,
    DeviceEnabled,
    DeviceRevoked,
    AuthenticationFailed,
    HostStarted,
    HostStopped,
}
