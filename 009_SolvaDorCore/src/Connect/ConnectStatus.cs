namespace SolvaDor.Core.Connect;

/// <summary>The three member-visible states (TRACK B2): deliberately disconnected,
/// trying right now, and connected + confirmed live by the manager's signed beacon.</summary>
public enum ConnectState
{
    /// <summary>
    /// Off is the enum's zero value, so a default or uninitialised ConnectState reads as Off.
    /// </summary>
    Off,
    Connecting,
    Online,
}

/// <summary>One snapshot of service-mode state, published by the provisioner and
/// surfaced by the status bar; <see cref="OnlineSinceUtc"/> is the manager's
/// confirmation time (TRACK B).</summary>
public sealed record ConnectStatus(
    ConnectState State,
    string? Server = null,
    string? DeviceId = null,
    string? ObservedAddress = null,
    DateTimeOffset? OnlineSinceUtc = null,
    string? LastError = null);
