/*
 * Two records: an access grant with its device, WireGuard key, address, grant and expiry times,
 * and the outcome of an acquire request.
 */
using SolvaDor.Core.Control;

namespace SolvaDor.Host.Core;

/// <summary>An access grant as the host recorded it.</summary>
public sealed record ActiveSession(
    string SessionId,
    string DeviceId,
    string DeviceName,
    string WireGuardPublicKey,
    string Address,
    DateTimeOffset GrantedUtc,
    DateTimeOffset ExpiresUtc,
    string? RemoteAddress);

/// <summary>
/// Session may be null, and Reason is null unless given.
/// </summary>
public sealed record AcquireResult(AcquireOutcome Outcome, ActiveSession? Session, string? Reason = null);
