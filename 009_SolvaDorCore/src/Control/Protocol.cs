/*
 * Session records: acquire and heartbeat return a grant, and heartbeat and release send its id.
 */
using SolvaDor.Core.Connect;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Core.Control;

public sealed record SessionGrant(string SessionId, DateTimeOffset ExpiresUtc, int LeaseSeconds, int HeartbeatSeconds);

public sealed record SessionRequest(string SessionId);
