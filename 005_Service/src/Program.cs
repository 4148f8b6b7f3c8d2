/*
 * Loads the saved host state and builds the WireGuard tunnel, peer gate and shared host services
 * from it. It then starts the control server on every address at the stored control port, using
 * the loaded certificate. The builder callback registers these same instances as singletons, so
 * the hosted worker and the server share them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Api;
using SolvaDor.Host.Core;
using SolvaDor.Host.Service;

var store = HostStateStore.Default();
var state = store.Load();
var runner = new ProcessRunner();
var tunnel = new WireGuardTunnelService(runner, WireGuardInstallation.Locate());
var gate = new WireGuardPeerGate(tunnel, state.TunnelName);

store.EnsureDirectory();
using var services = new HostServices(
    store,
    gate,
    new HostEventLog(store.EventLogPath),
    TimeProvider.System);
using var certificate = HostSetup.LoadCertificate(state);
await ControlServer.Build(
    services,
    new ControlServerOptions(System.Net.IPAddress.Any, state.ControlPort, certificate),
    builder =>
    {
        builder.Host.UseWindowsService(o => o.ServiceName = HostWorker.ServiceName);
        builder.Logging.AddConsole();
        if (OperatingSystem.IsWindows()) builder.Logging.AddEventLog(o => o.SourceName = "solvador-host");
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        // Categories starting with "Microsoft" log only warnings and above; all others keep the
        // Information minimum.
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.AddSingleton(services);
        builder.Services.AddSingleton(tunnel);
        builder.Services.AddSingleton<IPeerGate>(gate);
        builder.Services.AddSingleton(new HostNetworkManager(new PowerShell(runner)));
        builder.Services.AddHostedService<HostWorker>();
    }).RunAsync();
