using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Control;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Net;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;

namespace SolvaDor.Host.Service;

internal sealed partial class HostWorker : IHostedService, IDisposable
{
    /// <summary>
    /// Also used by Program as the Windows service name; changing it changes the registered
    /// service.
    /// </summary>
    public const string ServiceName = "solvador-host";

    private readonly HostServices services;
    private readonly WireGuardTunnelService tunnel;
    private readonly IPeerGate gate;
    private readonly HostNetworkManager network;
    private readonly ILogger<HostWorker> logger;
    private readonly CancellationTokenSource stopping = new();
    private HostRuntime? runtime;
    private Task? expiryLoop;
    private Task? pipeLoop;
    private Task? dnsLoop;
    private DnsForwarder? dnsForwarder;
    private PortForwarder? ports;
    private Task? portsLoop;
    private HttpClient? portsHttp;

    public HostWorker(
        HostServices services,
        WireGuardTunnelService tunnel,
        IPeerGate gate,
        HostNetworkManager network,
        ILogger<HostWorker> logger)
    {
        this.services = services;
        this.tunnel = tunnel;
        this.gate = gate;
        this.network = network;
        this.logger = logger;
    }

    /// <summary>
    /// Created in StartAsync rather than the constructor, so they stay null if start never runs;
    /// Dispose tolerates that.
    /// </summary>
    private ConnectSettingsStore? connectSettings;
    private ConnectAgent? connect;
    private Task? connectLoop;
    private RelayedControlHandler? relayed;

    /// <summary>
    /// Create an invite: a pairing code wrapped together with this host's own
    /// key and the code of its server.
    /// </summary>
    private PipeResponse CreateInvite(PipeRequest request, ConnectSettingsStore settings, string hostKey)
    {
        var server = settings.Load().ServerCode;
        if (server == null || !ServerCode.TryParse(server, out var parsed))
        {
            return PipeResponse.Failure(
                "This home is not set up with a solvaDor server, so it cannot create invites. "
                + "Use a pairing code instead, or set a server ('solvador-host server set <code>').");
        }

        // The pairing code is created only after the server check, so a failed invite leaves no
        // unused code behind.
        var (code, expiresAt) = services.Pairing.CreateCode(request.Arg("name"));
        var invite = new InviteCode(parsed, hostKey, code).Encode();
        return PipeResponse.Success(new { code = invite, expiresUtc = expiresAt });
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        runtime = new HostRuntime(services, tunnel, network, message => LogInfo(logger, message));
        await runtime.StartAsync(cancellationToken).ConfigureAwait(false);

        // Port forwarding on the router. Discovery runs inside the loop, off
        // the service start path. Its HTTP client is kept as a field so it is
        // disposed with the worker.
        portsHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // The tunnel name is read once at start; a later change to it does not reach the gateway
        // lookup until restart.
        var tunnelName = services.Repository.Read(s => s.TunnelName);
        ports = new PortForwarder(
            () => services.Repository.Read(s => (s.AutoPortForwarding, s.ControlPort, s.ListenPort)),
            () => GatewayInfo.Find(tunnelName),
            (gw, ct) => PortForwarder.DiscoverAsync(gw, portsHttp, ct),
            services.Time,
            message => LogInfo(logger, message));
        // Runs off the start path so router discovery cannot delay or fail service start.
        portsLoop = Task.Run(() => ports.RunAsync(stopping.Token));

        // The control-plane agent and the pipe commands that drive it. The
        // settings store reads the host key from the same directory it writes
        // to; its CLI default path would be wrong from a service.
        connectSettings = new ConnectSettingsStore(
            services.Repository.Store.Directory,
            true,
            ConnectSettingsStore.InstalledDefaultServerFile);
        connect = new ConnectAgent(
            connectSettings,
            DeviceKind.Host,
            () => Environment.MachineName,
            typeof(HostWorker).Assembly.GetName().Version?.ToString(3) ?? "0",
            services.Time,
            message => LogInfo(logger, message));

        // The key is cached once loaded rather than read again on every use; the relay and the
        // pipe may ask at once, so it is loaded under a lock.
        string? keyPkcs8 = null;
        string? keyPublic = null;
        var agentSettings = connectSettings;
        var keyGate = new object();
        (string Pkcs8, string Public) Identity()
        {
            lock (keyGate)
            {
                // The key object is disposed right after export, so only the exported strings
                // outlive this block.
                if (keyPkcs8 == null)
                {
                    using var key = agentSettings.LoadOrCreateKey();
                    keyPkcs8 = key.ExportPrivateKey();
                    keyPublic = key.PublicKey;
                }
                return (keyPkcs8, keyPublic!);
            }
        }

        relayed = new RelayedControlHandler(
            () => Identity(),
            () => services.Repository.Read(s => (s.ControlPort, s.TlsCertificatePin)),
            message => LogInfo(logger, message));
        connect.RequestHandler = relayed.HandleAsync;

        var tunnelNameForNat = services.Repository.Read(s => s.TunnelName);
        var nat = new HostNatTraversal(
            connect,
            tunnelNameForNat,
            () => services.Repository.Read(s => s.PublicKey),
            () => services.Sessions.Current,
            (name, key, endpoint, keepAlive, allowed, ct) =>
                tunnel.SetPeerEndpointAsync(name, key, endpoint, keepAlive, allowed, ct),
            message => LogInfo(logger, message),
            // The peer's latest handshake shows whether the punched path is up.
            async (key, ct) => (await gate.GetPeerAsync(key, ct).ConfigureAwait(false))?.LatestHandshake,
            services.Time);
        // Handlers are attached before the agent loop starts, so no online event or punch order
        // arrives unhandled.
        connect.OnlineHandler = nat.OnlineAsync;
        connect.PunchOrderHandler = nat.PunchAsync;
        // The agent connects at start only when the host connects to its server at start; the
        // host's "connect" starts it otherwise, or has a running agent connect again.
        var connectGate = new object();
        void ConnectNow()
        {
            lock (connectGate)
            {
                if (connectLoop != null) { connect.Restart(); return; }
                connectLoop = Task.Run(() => connect.RunAsync(stopping.Token));
            }
        }
        if (connectSettings.Load().AutoConnect) ConnectNow();

        // Created after the port forwarder so admin commands can act on it.
        var admin = new HostAdminHandler(services, tunnel, gate, ports);
        var agent = connect;
        pipeLoop = Task.Run(() => PipeIpc.ServeAsync(
            "solvaDor.host.v1",
            PipeIpc.CreateSecurity(false),
            (request, ct) =>
            {
                // `invite` needs this host's own key wrapped into the invite.
                if (request.Command == "invite")
                {
                    // Invites are answered before the connect commands and the admin handler, so
                    // neither of them ever sees this command.
                    return Task.FromResult(CreateInvite(request, agentSettings, Identity().Public));
                }
                // The paired-peer control commands run here, in the service
                // that owns the key.
                var handled = ConnectPipeCommands.TryHandleHost(request, agent, agentSettings, ConnectNow);
                // Commands the connect handler does not claim fall through to the admin handler.
                return handled != null
                    ? Task.FromResult(handled)
                    : admin.HandleAsync(request, ct);
            },
            stopping.Token));

        expiryLoop = Task.Run(() => ExpiryLoopAsync(stopping.Token));

        // The DNS forwarder is only started in WinNAT mode; the userspace engine runs without it.
        if (runtime.Mode == HostDataPlane.WinNat)
        {
            var (hostAddress, subnet, clientDns) = services.Repository.Read(s => (
                s.HostAddress,
                s.SubnetNetwork,
                s.ClientDns.Select(IPAddress.Parse).ToList()));
            // A bind failure on port 53 is logged and the service keeps running without DNS,
            // rather than failing start.
            try
            {
                dnsForwarder = new DnsForwarder(new IPEndPoint(hostAddress, 53), clientDns, subnet, message => LogInfo(logger, message));
                dnsForwarder.Start();
                dnsLoop = Task.Run(() => dnsForwarder.RunAsync(stopping.Token));
            }
            catch (SocketException ex)
            {
                // Start may have bound part of the socket before throwing, so the partial
                // forwarder is disposed.
                dnsForwarder?.Dispose();
                dnsForwarder = null;
                LogDnsFailed(logger, ex);
            }
        }

        LogStarted(logger, runtime.Mode == HostDataPlane.Userspace ? "userspace network engine" : "WinNAT");
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling first lets every loop see the token before any of them is awaited.
        await stopping.CancelAsync().ConfigureAwait(false);
        // Disposing the forwarder unblocks its receive so the DNS loop can finish.
        dnsForwarder?.Dispose();
        ExceptionDispatchInfo? fault = null;
        foreach (var task in new[] { pipeLoop, expiryLoop, dnsLoop, portsLoop, connectLoop })
        {
            if (task == null) continue;
            // Cancellation, disposal and socket errors are the expected ways for a loop to end at
            // stop; any other exception still surfaces, once every loop has ended and the tunnel
            // is torn down.
            try { await task.ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { }
            catch (Exception ex) { fault ??= ExceptionDispatchInfo.Capture(ex); }
        }

        if (runtime != null)
        {
            // The tunnel is torn down only after the loops have ended, so none of them still
            // touches it.
            await runtime.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        fault?.Throw();

        LogInfo(logger, "solvaDor host stopped; tunnel removed.");
    }

    public void Dispose()
    {
        // Dispose may run without StopAsync, so each member is null-checked and disposed again
        // here.
        dnsForwarder?.Dispose();
        ports?.Dispose();
        connect?.Dispose();
        relayed?.Dispose();
        // Disposed after the port forwarder that uses it.
        portsHttp?.Dispose();
        runtime?.Dispose();
        stopping.Dispose();
    }

    private async Task ExpiryLoopAsync(CancellationToken cancellationToken)
    {
        // Sessions expire within about five seconds of their end time.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        // Cancellation ends the loop by throwing from the wait; StopAsync absorbs that.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await services.Sessions.CollectExpiredAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogExpiryFailed(logger, ex);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "solvaDor host started ({DataPlane}).")]
    private static partial void LogStarted(ILogger logger, string dataPlane);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Message}")]
    private static partial void LogInfo(ILogger logger, string message);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The DNS forwarder could not start on port 53 of the tunnel address; clients using 'DNS via home' will not resolve names.")]
    private static partial void LogDnsFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "Expiring the session failed; will retry.")]
    private static partial void LogExpiryFailed(ILogger logger, Exception ex);
}
