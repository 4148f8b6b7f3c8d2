namespace SolvaDor.Host.Core;

/// <summary>
/// The host's services over one loaded state, shared by the control API, the admin pipe and the
/// worker. It owns the session manager; the peer gate and the event log belong to the caller.
/// </summary>
public sealed class HostServices : IDisposable
{
    public HostServices(HostStateStore store, IPeerGate gate, IHostEventLog events, TimeProvider time,
                        SessionOptions? sessionOptions = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(time);

        Events = events;
        Time = time;
        Repository = new HostRepository(store);
        Sessions = new SessionManager(gate, new FileSessionStore(store.SessionPath), events, time, sessionOptions);
        Devices = new DeviceRegistry(Repository, Sessions, events, time);
        Pairing = new PairingService(Repository, events, time);
        Failures = new AuthFailureTracker(time);
        // The device is looked up by id in the current state on every request, so a rename,
        // disable or revoke applies to the next request.
        Authenticator = new RequestAuthenticator(
            id => Repository.Read(s => s.Devices.FirstOrDefault(d => d.Id == id)),
            new NonceCache(time), Failures, events, time);
    }

    public HostRepository Repository { get; }
    public HostStateStore Store => Repository.Store;
    public PairingService Pairing { get; }
    public DeviceRegistry Devices { get; }
    public SessionManager Sessions { get; }
    public RequestAuthenticator Authenticator { get; }
    public AuthFailureTracker Failures { get; }
    public IHostEventLog Events { get; }
    public TimeProvider Time { get; }

    /// <summary>The data plane the runtime brought up; null until it has started one.</summary>
    public HostDataPlane? ActiveDataPlane { get; set; }

    /// <summary>Set by the runtime when the userspace data plane runs: whether it is still running.</summary>
    public Func<bool>? UserspaceRunning { get; set; }

    /// <summary>Records that the device was just granted the seat.</summary>
    public void TouchDevice(string deviceId)
    {
        DateTimeOffset now = Time.GetUtcNow();
        Repository.Update(s =>
        {
            Device? device = s.Devices.FirstOrDefault(d => d.Id == deviceId);
            if (device is not null)
            {
                device.LastConnectedUtc = now;
            }
            return device;
        });
    }

    public void Dispose() => Sessions.Dispose();
}
