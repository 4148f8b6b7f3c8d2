namespace SolvaDor.Host.Core;

/// <summary>
/// One entry of the host's audit log. DeviceId and DeviceName are null when the event concerns no
/// known device (a pairing code, a request from an unknown id).
/// </summary>
public sealed record HostEvent(
    DateTimeOffset Utc,
    HostEventType Type,
    string? DeviceId,
    string? DeviceName,
    string? Detail = null,
    string? RemoteAddress = null);
