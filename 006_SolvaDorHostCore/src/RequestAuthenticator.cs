using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using SolvaDor.Core.Control;

namespace SolvaDor.Host.Core;

/// <summary>Outcome of checking one control request.</summary>
public sealed record AuthResult(Device? Device, string? Failure)
{
    /// <summary>
    /// Success is decided by Device alone; Failure is null then and carries the reason otherwise.
    /// </summary>
    public bool Succeeded => Device is not null;
}

/// <summary>
/// Remembers signed-request nonces for a while so a captured request cannot
/// simply be replayed. The LAN is not a place to assume nobody can read it.
/// </summary>
public sealed class NonceCache
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> seen;
    private readonly TimeProvider time;
    private readonly int maxEntries;

    public NonceCache(TimeProvider time, int maxEntries = 100_000)
    {
        this.time = time;
        this.maxEntries = maxEntries;
        seen = new(StringComparer.Ordinal);
    }

    /// <returns>false when this (device, nonce) pair was already used.</returns>
    public bool TryUse(string deviceId, string nonce)
    {
        var now = time.GetUtcNow();
        // Expired entries are pruned only once the count passes the cap, and the count can stay
        // above it while entries are still live.
        if (seen.Count > maxEntries)
        {
            Prune(now);
        }

        // Kept for twice the skew window: a nonce only needs to outlive the
        // timestamps it could ever be valid with.
        return seen.TryAdd(deviceId + ":" + nonce, now + RequestSigning.MaxClockSkew + RequestSigning.MaxClockSkew);
    }

    public void Prune(DateTimeOffset now)
    {
        // A concurrent dictionary allows removal during enumeration; entries added meanwhile may
        // or may not be visited.
        foreach (var (nonce, expires) in seen)
        {
            if (expires <= now)
            {
                seen.TryRemove(nonce, out _);
            }
        }
    }
}

/// <summary>
/// Backs off remote addresses that repeatedly fail authentication. This is a
/// LAN service, so the threat is rate, not distance.
/// </summary>
public sealed class AuthFailureTracker
{
    private readonly ConcurrentDictionary<string, Entry> entries;
    private readonly TimeProvider time;
    private readonly int maxFailures;
    private readonly TimeSpan window;
    private readonly TimeSpan lockout;

    public AuthFailureTracker(TimeProvider time, int maxFailures = 10, TimeSpan? window = null, TimeSpan? lockout = null)
    {
        this.time = time;
        this.maxFailures = maxFailures;
        this.window = window ?? TimeSpan.FromMinutes(10);
        this.lockout = lockout ?? TimeSpan.FromMinutes(15);
        entries = new(StringComparer.Ordinal);
    }

    public bool IsBlocked(string? remote)
    {
        // An unknown or null address is never blocked.
        if (remote is null || !entries.TryGetValue(remote, out var entry))
        {
            return false;
        }
        lock (entry)
        {
            // The block lifts by time alone; there is no reset on success.
            return entry.BlockedUntil is { } until && until > time.GetUtcNow();
        }
    }

    public void RecordFailure(string? remote)
    {
        if (remote is null)
        {
            return;
        }
        var now = time.GetUtcNow();
        // Past 50,000 addresses, entries whose window and block have both lapsed are swept before
        // adding, so the map stays bounded.
        if (entries.Count > 50_000)
        {
            foreach (var (key, stale) in entries)
            {
                if (stale.WindowStart + window < now && (stale.BlockedUntil is not { } until || until < now))
                {
                    entries.TryRemove(key, out _);
                }
            }
        }

        var entry = entries.GetOrAdd(remote, _ => new Entry { WindowStart = now });
        lock (entry)
        {
            // This is a fixed window started by the first failure. With the defaults, ten failures
            // within 10 minutes block the address for 15 minutes.
            if (now - entry.WindowStart > window)
            {
                entry.WindowStart = now;
                entry.Failures = 0;
            }
            entry.Failures++;
            // At or past the limit, each further failure pushes the block out again to now plus
            // lockout.
            if (entry.Failures >= maxFailures)
            {
                entry.BlockedUntil = now + lockout;
            }
        }
    }

    private sealed class Entry
    {
        public DateTimeOffset WindowStart { get; set; }
        public int Failures { get; set; }
        public DateTimeOffset? BlockedUntil { get; set; }
    }
}

/// <summary>
/// Checks a control request's device signature.
/// </summary>
/// <remarks>
/// Behaviour worth keeping on changes:
/// - The signature covers the method, path, timestamp, nonce and the body.
///   Path is signed so a captured <c>acquire</c> cannot be replayed against
///   <c>release</c>; covering the body stops swapping payloads.
/// </remarks>
public sealed class RequestAuthenticator
{
    private readonly Func<string, Device?> findDevice;
    private readonly NonceCache nonces;
    private readonly AuthFailureTracker failures;
    private readonly IHostEventLog events;
    private readonly TimeProvider time;

    public RequestAuthenticator(
        Func<string, Device?> findDevice, NonceCache nonces, AuthFailureTracker failures,
        IHostEventLog events, TimeProvider time)
    {
        this.findDevice = findDevice;
        this.nonces = nonces;
        this.failures = failures;
        this.events = events;
        this.time = time;
    }

    public AuthResult Authenticate(
        string method, string path, Func<string, string?> header,
        ReadOnlySpan<byte> body, string? remoteAddress)
    {
        ArgumentNullException.ThrowIfNull(header);
        // A blocked address is turned away before any parsing, and this is not counted as another
        // failure.
        if (failures.IsBlocked(remoteAddress))
        {
            return new AuthResult(null, "blocked");
        }

        var deviceId = header("X-SolvaDor-Device");
        var timestampText = header("X-SolvaDor-Timestamp");
        var nonce = header("X-SolvaDor-Nonce");
        var signatureText = header("X-SolvaDor-Signature");

        // Bounds first so oversized header values cannot reach the signature
        // work, and so a garbage deviceId cannot become an event identifier.
        if (string.IsNullOrEmpty(deviceId) || deviceId.Length > 64 ||
            string.IsNullOrEmpty(nonce) || nonce.Length is < 16 or > 64 ||
            string.IsNullOrEmpty(signatureText) || signatureText.Length > 256 ||
            !long.TryParse(timestampText, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp))
        {
            return Fail(remoteAddress, deviceId, "missing or malformed auth headers");
        }

        var device = findDevice(deviceId);
        if (device is null)
        {
            return Fail(remoteAddress, deviceId, "unknown device");
        }

        DateTimeOffset requestTime;
        try
        {
            // Values beyond the DateTimeOffset range throw, so an enormous number becomes a
            // counted failure instead of an exception.
            requestTime = DateTimeOffset.FromUnixTimeSeconds(timestamp);
        }
        catch (ArgumentOutOfRangeException)
        {
            return Fail(remoteAddress, deviceId, "bad timestamp");
        }
        // Duration makes the window symmetric: a request up to MaxClockSkew ahead or behind is
        // accepted.
        if ((time.GetUtcNow() - requestTime).Duration() > RequestSigning.MaxClockSkew)
        {
            return Fail(remoteAddress, deviceId, "timestamp outside allowed clock skew (check the client PC's clock)");
        }

        var canonical = RequestSigning.CanonicalBytes(method, path, timestamp, nonce, body);
        if (!DeviceSigningKey.Verify(device.SigningPublicKey, canonical, signatureText))
        {
            return Fail(remoteAddress, deviceId, "bad signature");
        }
        // The nonce is spent only after the signature verifies, so unsigned junk cannot fill the
        // cache or burn a device's nonces.
        if (!nonces.TryUse(deviceId, nonce))
        {
            return Fail(remoteAddress, deviceId, "replayed request");
        }
        return new AuthResult(device, null);
    }

    private AuthResult Fail(string? remote, string? deviceId, string reason)
    {
        failures.RecordFailure(remote);
        events.Write(new HostEvent(
            time.GetUtcNow(), HostEventType.AuthenticationFailed,
            deviceId is { Length: <= 64 } ? deviceId : null, null, reason, remote));
        return new AuthResult(null, reason);
    }
}
