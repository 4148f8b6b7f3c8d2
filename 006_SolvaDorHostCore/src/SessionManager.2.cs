namespace SolvaDor.Host.Core;

/// <summary>
/// The host's authority on who holds the VPN.
///
/// **Single-user policy:** the seat is exclusive. A second device is refused (busy) until the first
/// releases, lets its lease lapse, or an operator terminates it. Two clients on one WireGuard peer
/// would fight over its endpoint and kill each other's NAT bindings, so exclusivity is structural,
/// not a queue.
/// </summary>
public sealed class SessionManager : IDisposable
{
    /// <summary>
    /// All mutable state below is touched only while holding mutex; current is also read lock-free
    /// through Current.
    /// </summary>
    private readonly IPeerGate gate;
    private readonly ISessionStore store;
    private readonly IHostEventLog events;
    private readonly TimeProvider clock;
    /// <summary>
    /// One permit serialises every operation, so reap, check and commit never interleave between
    /// two callers.
    /// </summary>
    private readonly SemaphoreSlim mutex = new(1, 1);
    private ActiveSession? current;

    public SessionManager(IPeerGate gate, ISessionStore store, IHostEventLog events, TimeProvider time, SessionOptions? options = null)
    {
        this.gate = gate;
        this.store = store;
        this.events = events;
        clock = time;
        Options = options ?? new SessionOptions();
    }

    public SessionOptions Options { get; }

    /// <summary>The live session, or <c>null</c> when the seat is free.</summary>
    public ActiveSession? Current => Volatile.Read(ref current);

    /// <summary>
    /// Claims the seat for <paramref name="device"/>, or reclaims it if that device already holds it
    /// (a reconnect must not be locked out by its own stale claim).
    /// </summary>
    public async Task<AcquireResult> AcquireAsync(Device device, string remoteAddress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (device.Status != DeviceStatus.Active)
            {
                events.Write(new HostEvent(clock.GetUtcNow(), HostEventType.SessionRejected, device.Id, device.Name,
                    $"device {device.Status}", remoteAddress));
                return new AcquireResult(AcquireOutcome.Denied, null, $"Device is {device.Status.ToString().ToLowerInvariant()}.");
            }

            // Reap first, so a seat whose owner vanished is never reported as busy.
            await CollectExpiredLockedAsync(cancellationToken).ConfigureAwait(false);
            // Read after the reap so the new lease starts from the same instant the expiry check
            // used.
            var now = clock.GetUtcNow();

            var existing = current;
            if (existing is not null)
            {
                // Same device id means a reconnect; any other id is refused while the seat is
                // held.
                if (existing.DeviceId != device.Id)
                {
                    events.Write(new HostEvent(now, HostEventType.SessionRejected, device.Id, device.Name,
                        $"busy: '{existing.DeviceName}' is connected", remoteAddress));
                    return new AcquireResult(AcquireOutcome.Busy, existing, null);
                }

                // Our own stale claim: re-allow (idempotent on the gate) and issue a fresh session,
                // invalidating the old token so the previous socket cannot keep heartbeating.
                await gate.AllowAsync(existing.WireGuardPublicKey, existing.Address, cancellationToken).ConfigureAwait(false);
                // ExpiresUtc is GrantedUtc plus Lease; with the default 60 s lease, a grant at
                // 12:00:00 expires at 12:01:00.
                var renewed = existing with
                {
                    SessionId = NewId(),
                    GrantedUtc = now,
                    ExpiresUtc = now + Options.Lease,
                    RemoteAddress = remoteAddress,
                };
                Commit(renewed);
                events.Write(new HostEvent(now, HostEventType.SessionGranted, device.Id, device.Name,
                    "reconnect (previous session replaced)", remoteAddress));
                return new AcquireResult(AcquireOutcome.Granted, renewed, null);
            }

            // The gate is opened before the save, so a crash between the two leaves a resident
            // that RestoreAsync later removes.
            await gate.AllowAsync(device.WireGuardPublicKey, device.Address, cancellationToken).ConfigureAwait(false);
            var session = new ActiveSession(
                NewId(), device.Id, device.Name, device.WireGuardPublicKey, device.Address,
                now, now + Options.Lease, remoteAddress);
            try
            {
                Commit(session);
            }
            catch
            {
                // Undo the admission when the save fails, so no peer is let in without a recorded
                // session; None ensures the rollback is not cancelled.
                await gate.DenyAsync(device.WireGuardPublicKey, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            events.Write(new HostEvent(now, HostEventType.SessionGranted, device.Id, device.Name, null, remoteAddress));
            return new AcquireResult(AcquireOutcome.Granted, session, null);
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Extends the lease. <c>null</c> when there is no such live session (expired, released, or the
    /// token is not the seated one) so the caller knows to disconnect rather than believe it holds it.
    /// </summary>
    public async Task<ActiveSession?> HeartbeatAsync(string deviceId, string sessionId, CancellationToken cancellationToken = default)
    {
        await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CollectExpiredLockedAsync(cancellationToken).ConfigureAwait(false);
            var session = current;
            // Both the device id and the session token must match; a token from a replaced session
            // gets null even for the right device.
            if (session is null || session.DeviceId != deviceId || session.SessionId != sessionId)
            {
                return null;
            }

            // The lease is measured from this heartbeat, not extended from the old expiry, so it
            // never exceeds Lease ahead of now.
            var extended = session with { ExpiresUtc = clock.GetUtcNow() + Options.Lease };
            Commit(extended);
            return extended;
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>Releases the seat. No-op (false) when the session is not the seated one.</summary>
    public async Task<bool> ReleaseAsync(string deviceId, string sessionId, CancellationToken cancellationToken = default)
    {
        await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = current;
            // A stale token must not free a seat that a reconnect has since reissued.
            if (session is null || session.DeviceId != deviceId || session.SessionId != sessionId)
            {
                return false;
            }

            await EndLockedAsync(HostEventType.SessionReleased, detail: null, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Force-disconnects (admin). A null <paramref name="deviceId"/> terminates whoever holds the seat.
    /// Returns false when the seat is already free or a different device holds it.
    /// </summary>
    public async Task<bool> TerminateAsync(string? deviceId, string reason, CancellationToken cancellationToken = default)
    {
        await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = current;
            // A null deviceId matches any holder; a non-null one must match the seat exactly.
            if (session is null || (deviceId is not null && session.DeviceId != deviceId))
            {
                return false;
            }

            await EndLockedAsync(HostEventType.SessionTerminated, reason, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>Reaps the session if its lease lapsed without a heartbeat, freeing the seat.</summary>
    public async Task CollectExpiredAsync(CancellationToken cancellationToken = default)
    {
        await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CollectExpiredLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Reconciles persisted state with the kernel at startup: rebuilds the allowlist from the surviving
    /// lease, or clears it if the lease lapsed while the host was down. Without this a restart would
    /// either orphan an admitted client or resurrect a dead one.
    /// </summary>
    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Assigned directly rather than via Commit, since the value just came from the store.
            current = store.Load();
            var keep = current?.WireGuardPublicKey;
            // Drop any resident that is not the recorded session (covers a crash between allow and save).
            var residents = await gate.ListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var key in residents)
            {
                // When no session is recorded, keep is null, so every resident is removed.
                if (key != keep)
                {
                    await gate.DenyAsync(key, cancellationToken).ConfigureAwait(false);
                }
            }

            if (current is null)
            {
                return;
            }
            // Expiry is judged against the current clock, so downtime counts against the lease.
            if (IsExpired(current))
            {
                await EndLockedAsync(HostEventType.SessionExpired, "expired while host was offline", cancellationToken).ConfigureAwait(false);
                return;
            }
            // Re-admits the surviving peer even if it was already resident; AllowAsync is
            // idempotent.
            await gate.AllowAsync(current.WireGuardPublicKey, current.Address, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            mutex.Release();
        }
    }

    public void Dispose() => mutex.Dispose();

    private async Task CollectExpiredLockedAsync(CancellationToken cancellationToken)
    {
        var session = current;
        if (session is not null && IsExpired(session))
        {
            await EndLockedAsync(HostEventType.SessionExpired, "no heartbeat", cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task EndLockedAsync(HostEventType type, string? detail, CancellationToken cancellationToken)
    {
        // Callers reach this only after checking that a session is seated, so current is non-null
        // here.
        var session = current!;
        // Deny runs before the state is cleared; if it throws, the seat stays recorded and the
        // peer is not orphaned as admitted-but-unrecorded.
        await gate.DenyAsync(session.WireGuardPublicKey, cancellationToken).ConfigureAwait(false);
        Commit(null);
        events.Write(new HostEvent(clock.GetUtcNow(), type, session.DeviceId, session.DeviceName, detail, session.RemoteAddress));
    }

    private void Commit(ActiveSession? session)
    {
        // Save first: if persisting fails, the in-memory seat is left unchanged, so memory never
        // runs ahead of disk.
        store.Save(session);
        Volatile.Write(ref current, session);
    }

    /// <summary>
    /// At exactly ExpiresUtc the session already counts as expired.
    /// </summary>
    private bool IsExpired(ActiveSession s) => clock.GetUtcNow() >= s.ExpiresUtc;

    /// <summary>
    /// "N" gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");
}
