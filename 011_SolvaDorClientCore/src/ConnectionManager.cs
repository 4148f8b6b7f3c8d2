using System.Diagnostics;
using System.Net;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Control;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Client.Core;

/// <summary>
/// One home's connection: holds the home's single seat (acquire, heartbeat at the granted interval,
/// release) and the WireGuard tunnel that goes with it. The user's wish (connected or not) is kept
/// apart from what is in place, and <see cref="RunAsync"/> keeps bringing the one to the other:
/// it retries a queued or lost connection and tears down what is no longer wanted.
/// </summary>
public sealed class ConnectionManager
{
    /// <summary>How soon a queued device asks again, and a lost connection is tried again.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

    private readonly ConnectSettingsStore connectSettings;
    private readonly HomeRelayClient relay;
    private readonly IControlClient control;
    private readonly PublicIpProbe probe;
    private readonly IAppRoutingEngine engine;
    private readonly Action<HomeProfile> persist;
    private readonly Action<string> log;
    private readonly Func<ConnectionStatus>? revokedFallback;

    /// <summary>One operation at a time changes the seat or the tunnel.</summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private HomeProfile home;
    private volatile ConnectionStatus status;
    private volatile bool wanted;
    private bool waitIfBusy;
    private bool forceRelay;
    private RoutingMode mode;
    private bool viaRelay;
    private bool installed;
    private SessionGrant? grant;
    private DateTimeOffset due;
    private DateTimeOffset? connectedSince;
    private DateTimeOffset? lastHeartbeat;
    private double? latencyMs;
    private IPAddress? normalIp;
    private DeviceSigningKey? signingKey;

    public ConnectionManager(
        HomeProfile home, ConnectSettingsStore connectSettings, WireGuardTunnelService wireGuard, HomeRelayClient relay,
        IControlClient control, PublicIpProbe probe, IAppRoutingEngine engine, Action<HomeProfile> persist,
        Action<string> log, Func<ConnectionStatus>? revokedFallback = null)
    {
        this.home = home;
        this.connectSettings = connectSettings;
        this.relay = relay;
        this.control = control;
        this.probe = probe;
        this.engine = engine;
        this.persist = persist;
        this.log = log;
        this.revokedFallback = revokedFallback;
        // The tunnel configurations live beside the connect settings, in the client's directory.
        Driver = new WireGuardTunnelDriver(home.TunnelName, wireGuard,
            new ClientStateStore(Path.GetDirectoryName(connectSettings.Path)!), new PowerShell(new ProcessRunner()));
        status = ClientPairingService.OfflineStatus(home, null);
    }

    public HomeProfile Home => home;

    public ITunnelDriver Driver { get; }

    public ConnectionPhase Phase => status.Phase;

    /// <summary>Whether the user wants this home connected.</summary>
    public bool Wanted => wanted;

    /// <summary>The home while its tunnel is up, for the app-routing coordinator; otherwise null.</summary>
    public ConnectedHome? Connected
    {
        get
        {
            var current = home;
            return installed && status.Phase is ConnectionPhase.Tunnelled or ConnectionPhase.Reconnecting
                ? new ConnectedHome(current.Id, current.Name, current.TunnelName,
                    IPAddress.Parse(current.Bundle.ClientAddress.Split('/')[0]), IPAddress.Parse(current.Bundle.HostTunnelAddress))
                : null;
        }
    }

    internal DateTimeOffset? ConnectedSinceUtc => connectedSince;

    /// <summary>Takes a newer copy of the stored home (after a rename, say).</summary>
    internal void Refresh(HomeProfile stored)
    {
        home = stored;
        status = status with { HomeName = stored.Name };
    }

    /// <summary>
    /// Connects now: acquires the seat and installs the tunnel. Returns a note for the user. With
    /// <paramref name="wait"/> a busy seat is waited for (the phase is Queued) and an unreachable
    /// home tried again, both by <see cref="RunAsync"/>; without it the attempt ends there.
    /// </summary>
    public async Task<string> ConnectAsync(bool wait, bool forceRelay, RoutingMode mode, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (wanted && grant is not null && installed)
            {
                return $"Already connected to {home.Name}.";
            }
            wanted = true;
            waitIfBusy = wait;
            this.forceRelay = forceRelay;
            this.mode = mode;
            Remember(true);
            await EstablishLockedAsync(cancellationToken).ConfigureAwait(false);
            var now = status;
            return now.Phase switch
            {
                ConnectionPhase.Tunnelled => $"Connected to {home.Name}{(viaRelay ? " through the solvaDor server" : string.Empty)}.",
                ConnectionPhase.Queued => $"'{now.ActiveElsewhere}' is using {home.Name}. This PC connects as soon as it is free.",
                _ => now.Message,
            };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Stops wanting the connection; the seat is released and the tunnel removed in the background.</summary>
    public void Disconnect()
    {
        wanted = false;
        Remember(false);
        _ = Task.Run(() => SettleAsync(CancellationToken.None));
    }

    /// <summary>Releases the seat and removes the tunnel before returning.</summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        wanted = false;
        Remember(false);
        await SettleAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Tears down like a disconnect but keeps the wish, so the next start connects again.</summary>
    internal async Task StopAsync(CancellationToken cancellationToken)
    {
        wanted = false;
        await SettleAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Heartbeats, retries and teardowns, until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var wait = due - DateTimeOffset.UtcNow;
            try
            {
                // Checked at least every second, so a connection made meanwhile gets its heartbeats.
                await Task.Delay(wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait > TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : wait,
                    cancellationToken).ConfigureAwait(false);
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            try
            {
                if (!wanted)
                {
                    if (grant is not null || installed)
                    {
                        await TearDownLockedAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                else if (DateTimeOffset.UtcNow >= due)
                {
                    if (grant is not null && installed)
                    {
                        await HeartbeatLockedAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else if (status.Phase is ConnectionPhase.Queued or ConnectionPhase.Reconnecting)
                    {
                        await EstablishLockedAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception)
            {
                // The next pass tries again; the loop itself must not end.
                log($"Connection to {home.Name}: {ex.Message}");
                Set(ConnectionPhase.Problem, ex.Message);
                due = DateTimeOffset.UtcNow + RetryInterval;
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>The status with the tunnel's live handshake and byte counters.</summary>
    public async Task<ConnectionStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var current = status;
        if (!installed)
        {
            return current;
        }
        var peer = await Driver.GetHostPeerAsync(home.Bundle.HostPublicKey, cancellationToken).ConfigureAwait(false);
        return current with
        {
            LastHandshakeUtc = peer?.LatestHandshake,
            ReceivedBytes = peer?.ReceivedBytes ?? 0,
            SentBytes = peer?.SentBytes ?? 0,
        };
    }

    /// <summary>
    /// Checks with the public-IP services that traffic through the tunnel leaves from the home's
    /// address, against this PC's normal address measured before the tunnel came up.
    /// </summary>
    public async Task<VerificationReport> VerifyAsync(CancellationToken cancellationToken = default)
    {
        if (!installed)
        {
            throw new InvalidOperationException($"{home.Name} is not connected.");
        }
        var peer = await Driver.GetHostPeerAsync(home.Bundle.HostPublicKey, cancellationToken).ConfigureAwait(false);
        var observations = await probe.QueryAsync(cancellationToken).ConfigureAwait(false);
        var expected = await IpVerification.ResolveHomeAsync(home.Bundle.EndpointHost, cancellationToken).ConfigureAwait(false);
        var report = IpVerification.Evaluate(peer?.HandshakeAge(DateTimeOffset.UtcNow), observations, expected, normalIp);
        log($"Verified {home.Name}: {report.Outcome}. {report.Explanation}");
        return report;
    }

    private async Task SettleAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A connect that came in meanwhile wins over the older disconnect.
            if (!wanted)
            {
                await TearDownLockedAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task EstablishLockedAsync(CancellationToken cancellationToken)
    {
        Set(installed ? ConnectionPhase.Reconnecting : ConnectionPhase.Connecting, $"Connecting to {home.Name}…");
        if (!installed)
        {
            // Measured while nothing goes through the tunnel, so verification can tell the two apart.
            var consensus = PublicIpConsensus.Evaluate(await probe.QueryAsync(cancellationToken).ConfigureAwait(false), 2);
            normalIp = consensus.Address;
        }

        var relayReady = relay.IsAvailable && home.RelayKey is not null && connectSettings.Load().ServerCode is not null;
        viaRelay = forceRelay && relayReady;
        try
        {
            try
            {
                grant = await AcquireAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (Unreachable(ex, cancellationToken) && !viaRelay && relayReady)
            {
                log($"{home.Name} did not answer directly ({ex.Message}); trying through the solvaDor server.");
                viaRelay = true;
                grant = await AcquireAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (ControlException ex) when (ex.Status == HttpStatusCode.Conflict)
        {
            if (installed)
            {
                // The seat went to another device while this one was away.
                await RemoveTunnelAsync(cancellationToken).ConfigureAwait(false);
            }
            if (waitIfBusy)
            {
                Set(ConnectionPhase.Queued, $"'{ex.Error.ActiveDeviceName}' is using {home.Name}; waiting for it to be free.", ex.Error.ActiveDeviceName);
                due = DateTimeOffset.UtcNow + RetryInterval;
            }
            else
            {
                GiveUp();
                Set(ConnectionPhase.Off, ex.Message, ex.Error.ActiveDeviceName);
            }
            return;
        }
        catch (ControlException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            await RefusedAsync(ex, cancellationToken).ConfigureAwait(false);
            return;
        }
        catch (Exception ex) when (ex is ControlException || Unreachable(ex, cancellationToken))
        {
            if (installed || waitIfBusy)
            {
                Set(ConnectionPhase.Reconnecting, $"Could not reach {home.Name} ({ex.Message}); trying again.");
                due = DateTimeOffset.UtcNow + RetryInterval;
            }
            else
            {
                GiveUp();
                Set(ConnectionPhase.Problem, $"Could not reach {home.Name}: {ex.Message}");
            }
            return;
        }

        if (!installed)
        {
            try
            {
                await Driver.InstallAsync(BuildConfig(), cancellationToken).ConfigureAwait(false);
                installed = true;
                if (mode == RoutingMode.PerApplication && engine.IsAvailable)
                {
                    await Driver.PrepareRoutingAsync(mode, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // Without a tunnel the seat is of no use to this device and would keep others out.
                await ReleaseAsync(cancellationToken).ConfigureAwait(false);
                if (installed)
                {
                    await RemoveTunnelAsync(cancellationToken).ConfigureAwait(false);
                }
                GiveUp();
                Set(ConnectionPhase.Problem, $"The tunnel to {home.Name} could not be set up: {ex.Message}");
                return;
            }
            connectedSince = DateTimeOffset.UtcNow;
            log($"Connected to {home.Name}{(viaRelay ? " through the solvaDor server" : string.Empty)}.");
        }
        Set(ConnectionPhase.Tunnelled, $"Connected to {home.Name}.");
    }

    private async Task HeartbeatLockedAsync(CancellationToken cancellationToken)
    {
        try
        {
            var clock = Stopwatch.StartNew();
            grant = await control.HeartbeatAsync(Target(), grant!.SessionId, cancellationToken).ConfigureAwait(false);
            latencyMs = clock.Elapsed.TotalMilliseconds;
            lastHeartbeat = DateTimeOffset.UtcNow;
            due = lastHeartbeat.Value + Interval(grant);
            Set(ConnectionPhase.Tunnelled, $"Connected to {home.Name}.");
        }
        catch (ControlException ex) when (ex.Status == HttpStatusCode.Gone)
        {
            // The lease ran out (a sleep, a lost network): the tunnel stays while the seat is asked for again.
            log($"{home.Name} ended the session ({ex.Message}); asking for it again.");
            grant = null;
            await EstablishLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ControlException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            await RefusedAsync(ex, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ControlException || Unreachable(ex, cancellationToken))
        {
            Set(ConnectionPhase.Reconnecting, $"Lost contact with {home.Name} ({ex.Message}); trying again.");
            due = DateTimeOffset.UtcNow + RetryInterval;
        }
    }

    /// <summary>The home no longer accepts this device (revoked or disabled there).</summary>
    private async Task RefusedAsync(ControlException refusal, CancellationToken cancellationToken)
    {
        grant = null;
        if (installed)
        {
            await RemoveTunnelAsync(cancellationToken).ConfigureAwait(false);
        }
        GiveUp();
        log($"{home.Name} refused this PC: {refusal.Message}");
        status = (revokedFallback?.Invoke() ?? ClientPairingService.OfflineStatus(home, null)) with
        {
            Phase = ConnectionPhase.Problem,
            Message = $"{home.Name} refused this PC: {refusal.Message}",
        };
    }

    private async Task TearDownLockedAsync(CancellationToken cancellationToken)
    {
        var held = grant is not null || installed;
        await ReleaseAsync(cancellationToken).ConfigureAwait(false);
        if (installed || await Driver.IsInstalledAsync(cancellationToken).ConfigureAwait(false))
        {
            await RemoveTunnelAsync(cancellationToken).ConfigureAwait(false);
        }
        if (held)
        {
            log($"Disconnected from {home.Name}.");
        }
        if (!installed)
        {
            status = ClientPairingService.OfflineStatus(home, null) with { NormalPublicIp = normalIp?.ToString()! };
        }
    }

    private async Task ReleaseAsync(CancellationToken cancellationToken)
    {
        if (grant is null)
        {
            return;
        }
        try
        {
            await control.ReleaseAsync(Target(), grant.SessionId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ControlException || Unreachable(ex, cancellationToken))
        {
            // The home frees the seat itself once the lease runs out.
            log($"Releasing {home.Name} failed ({ex.Message}); the home frees it when the lease ends.");
        }
        grant = null;
    }

    private async Task RemoveTunnelAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Driver.UninstallAsync(cancellationToken).ConfigureAwait(false);
            installed = false;
            connectedSince = null;
            lastHeartbeat = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Set(ConnectionPhase.Problem, $"The tunnel to {home.Name} could not be removed: {ex.Message}");
        }
    }

    private async Task<SessionGrant> AcquireAsync(CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var granted = await control.AcquireAsync(Target(), cancellationToken).ConfigureAwait(false);
        latencyMs = clock.Elapsed.TotalMilliseconds;
        lastHeartbeat = DateTimeOffset.UtcNow;
        due = lastHeartbeat.Value + Interval(granted);
        return granted;
    }

    /// <summary>
    /// A signed control call about this device (its name, note or events on the home), sent the way
    /// the connection last went.
    /// </summary>
    public Task<T> ControlAsync<T>(Func<IControlClient, ControlTarget, Task<T>> call) => call(control, Target());

    private ControlTarget Target() => new(home.ControlHost, home.ControlPort, home.CertificatePin, home.DeviceId,
        signingKey ??= home.SigningKey(), viaRelay ? relay.Route(home.RelayKey!) : null);

    private WireGuardConfig BuildConfig()
    {
        var bundle = home.Bundle;
        return new WireGuardConfig
        {
            Interface = new WireGuardInterface
            {
                PrivateKey = home.UnprotectPrivateKey(),
                Addresses = [bundle.ClientAddress],
                Mtu = bundle.Mtu,
                // In per-application mode the home's resolver is chosen by the DNS rule instead.
                Dns = mode == RoutingMode.FullTunnel ? bundle.Dns : [],
            },
            Peers =
            [
                new WireGuardPeer
                {
                    PublicKey = bundle.HostPublicKey,
                    AllowedIps = ["0.0.0.0/0", "::/0"],
                    Endpoint = Endpoints.Format(bundle.EndpointHost, bundle.EndpointPort),
                    PersistentKeepalive = 25,
                },
            ],
        };
    }

    private void Set(ConnectionPhase phase, string message, string? activeElsewhere = null)
    {
        var current = home;
        status = new ConnectionStatus(phase, message, current.DeviceName, current.Endpoint,
            current.Bundle.ClientAddress.Split('/')[0], activeElsewhere!, connectedSince, lastHeartbeat, null, 0, 0,
            normalIp?.ToString()!, latencyMs, Paired: true, HostTunnelAddress: current.Bundle.HostTunnelAddress,
            HomeId: current.Id, HomeName: current.Name, Path: viaRelay ? "relay" : "direct") { Mtu = current.Bundle.Mtu };
    }

    private void GiveUp()
    {
        wanted = false;
        Remember(false);
    }

    private void Remember(bool autoConnect)
    {
        if (home.AutoConnect != autoConnect)
        {
            home.AutoConnect = autoConnect;
            persist(home);
        }
    }

    private static TimeSpan Interval(SessionGrant grant) => TimeSpan.FromSeconds(Math.Max(1, grant.HeartbeatSeconds));

    private static bool Unreachable(Exception ex, CancellationToken cancellationToken) =>
        ex is HttpRequestException or IOException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);
}
