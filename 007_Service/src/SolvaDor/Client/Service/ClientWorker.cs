/*
 * Runs the client's background service. ExecuteAsync builds the stores, tunnel, routing, connect
 * agent and supervisor once and wires them together through callbacks. The connect agent, the pipe
 * server and the routing coordinator loop run as background tasks while the supervisor is awaited
 * in the foreground. Pipe requests try diagnostics first, then connect commands, then the general
 * handler in the other part of the class. Shutdown keeps a fixed order so the supervisor finishes
 * before the connect agent is cancelled.
 */
using System.IO.Pipes;
using SolvaDor.Client.Core;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Control;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Processes;
using SolvaDor.Core.Wfp;
using SolvaDor.Core.Windows;
using SolvaDor.Core.WireGuard;
using SolvaDor.Client.Core.Routing;

namespace SolvaDor.Client.Service;

/// <summary>The service that holds the always-on VPN: the relay session and every connected home tunnel.</summary>
internal sealed partial class ClientWorker(ILogger<ClientWorker> logger) : BackgroundService
{
    public const string ServiceName = "solvador-client";

    // Lifecycle only: construct members, run the long-lived tasks, drain them, release.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ClientStateStore store = ClientStateStore.Default();
        ProcessRunner process = new();
        PowerShell powerShell = new(process);
        WireGuardTunnelService wireGuard = new(process, WireGuardInstallation.Locate());
        SplitDriverRoutingEngine engine = new();
        ClientHistory history = new(Path.Combine(store.Directory, "history.jsonl"));
        ConnectSettingsStore connectSettings = new(store.Directory, secureDirectory: true, ConnectSettingsStore.InstalledDefaultServerFile);
        using ConnectAgent connect = new(connectSettings, DeviceKind.Client, () => Environment.MachineName,
            typeof(ClientWorker).Assembly.GetName().Version?.ToString(3) ?? "0", log: m => { LogInfo(logger, m); history.Add(DateTimeOffset.UtcNow, m); });
        // Control calls travel through the connect agent's relay and are stamped using its clock
        // offset.
        ControlClient control = new(TimeProvider.System, relay: connect.RequestAsync, clockOffset: () => connect.ClockOffset);
        PublicIpProbe probe = new();
        using ConnectionSupervisor supervisor = new(store,
            home => new ConnectionManager(home, connectSettings, wireGuard, new HomeRelayClient(connect, home.RelayDevice), control, probe, engine,
                store.Persist, supervisor => { LogInfo(logger, supervisor); history.Add(DateTimeOffset.UtcNow, supervisor); },
                revokedFallback: () => ClientPairingService.OfflineStatus(home, connect.Status)),
            log: m => { LogInfo(logger, m); history.Add(DateTimeOffset.UtcNow, m); },
            unavailableReason: () => RouteHelper.IsInstalled ? null : engine.UnavailableReason);
        // Pairing gets UseServerAsync bound to these settings and this agent, so accepting an
        // invite can switch servers.
        ClientPairingService pairing = new(store, control, TimeProvider.System, (server, ct) => UseServerAsync(connectSettings, connect, server, ct));
        AppRuleService apps = new(store, TimeProvider.System);
        DnsRule dns = new(powerShell);
        // DNS changes run with CancellationToken.None, so host shutdown does not cancel one
        // midway.
        AppRoutingCoordinator coordinator = new(store, new WindowsProcessSnapshotProvider(), new WfpLeakGuard(), engine, supervisor.Connected, InterfaceLuid.FromAlias,
            m => { LogInfo(logger, m); history.Add(DateTimeOffset.UtcNow, m); },
            server => dns.SetAsync(server, CancellationToken.None),
            RouteHelper.IsInstalled);

        PipeSecurity security = PipeIpc.CreateSecurity(includeInteractiveUsers: true);

        async Task<PipeResponse> HandleIpc(PipeRequest request, CancellationToken ct)
        {
            // Diagnostics are intercepted before any other handler sees the request.
            if (request.Command == "diagnostics")
            {
                return await DiagnosticsAsync(store, connect, connectSettings, coordinator, supervisor, wireGuard, powerShell, history, ct).ConfigureAwait(false);
            }

            // A null result means the connect commands did not claim the request, so it falls
            // through to HandleAsync.
            PipeResponse? connectResponse = ConnectPipeCommands.TryHandle(request, connect, connectSettings);
            return connectResponse ?? await HandleAsync(supervisor, apps, coordinator, pairing, history, store, request, ct).ConfigureAwait(false);
        }

        // The pipe and the coordinator end on their own when the host stops; the server connection
        // ends after the supervisor, whose last releases may go through the relay. All three are
        // only awaited after the supervisor returns.
        using CancellationTokenSource agentStopping = new();
        // The agent uses its own token rather than stoppingToken, so it keeps running until the
        // supervisor's final releases are done.
        Task run = Task.Run(() => connect.RunAsync(agentStopping.Token));
        Task pipe = Task.Run(() => PipeIpc.ServeAsync("solvaDor.client.v1", security, HandleIpc, stoppingToken));
        Task apply = Task.Run(() => coordinator.RunAsync(TimeSpan.FromSeconds(2), stoppingToken));

        try
        {
            await supervisor.RunAsync(stoppingToken).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                // The coordinator shuts down first. A failure is logged and shutdown continues.
                await coordinator.ShutdownAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogSuspendFailed(logger, ex);
            }
            // The agent is cancelled only after the supervisor and the coordinator have finished.
            await agentStopping.CancelAsync().ConfigureAwait(false);
            foreach (Task task in new[] { pipe, apply, run })
            {
                try
                {
                    // Cancellation is expected and swallowed. Any other exception leaves
                    // ExecuteAsync, and the tasks after it in the list are then not awaited.
                    await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Gathers a snapshot from each home's WireGuard interface keyed by tunnel name, the forwarding
    /// check, agent and server state, the routing view, supervisor status and the last 80 history
    /// entries.
    /// </summary>
    private static async Task<PipeResponse> DiagnosticsAsync(ClientStateStore store, ConnectAgent connect, ConnectSettingsStore connectSettings, AppRoutingCoordinator coordinator,
        ConnectionSupervisor supervisor, WireGuardTunnelService wireGuard, PowerShell powerShell, ClientHistory history, CancellationToken cancellationToken)
    {
        ClientState state = store.Load();
        Dictionary<string, WgInterfaceStatus> tunnels = [];
        // Tunnels are queried one after another, in the order homes are stored.
        foreach (HomeProfile home in state.Homes) { tunnels[home.TunnelName] = await wireGuard.ShowAsync(home.TunnelName, cancellationToken).ConfigureAwait(false); }
        // Lists the aliases of non-solvador interfaces that carry a default route and have IPv4
        // forwarding enabled.
        ProcessResult forwarding = await powerShell.RunAsync(
            "Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Where-Object { $_.InterfaceAlias -notlike 'solvador*' } | ForEach-Object { Get-NetIPInterface -InterfaceIndex $_.InterfaceIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue } | Where-Object { $_.Forwarding -eq 'Enabled' } | Select-Object -ExpandProperty InterfaceAlias -Unique",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return PipeResponse.Success(ClientDiagnostics.Build(new DiagnosticsInput(
            typeof(ClientWorker).Assembly.GetName().Version?.ToString(3) ?? "?",
            DateTimeOffset.UtcNow,
            connect.Status,
            connectSettings.Load().UsingDefaultServer,
            connect.ClockOffset,
            state,
            coordinator.View,
            await supervisor.GetStatusAsync(cancellationToken).ConfigureAwait(false),
            tunnels,
            forwarding.Succeeded ? forwarding.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [],
            history.Recent(80))));
    }

    /// <summary>
    /// Passes the text as a single structured field.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "{Message}")]
    private static partial void LogInfo(ILogger logger, string message);

    [LoggerMessage(Level = LogLevel.Error, Message = "Removing the DNS rule on shutdown failed.")]
    private static partial void LogSuspendFailed(ILogger logger, Exception ex);
}
