namespace SolvaDor.Host.Core;

/// <summary>
/// Only Granted carries a session the caller holds; Busy returns the other holder's session.
/// </summary>
public enum AcquireOutcome
{
    /// <summary>The device now holds the seat.</summary>
    Granted,

    /// <summary>Another device holds the seat (FR-SESS-01); the caller must retry later or terminate it.</summary>
    Busy,

    /// <summary>The device is disabled or revoked (FR-DEV-05/06).</summary>
    Denied,
}
