/*
 * Runs the host's command line: with no arguments it prints help, the service verb starts the
 * service body with a log path, and every other verb is parsed by CliArgs and dispatched by a
 * switch. Local verbs (init, check, startup status, service) work on the state directory, the
 * diagnostics or the Windows service manager directly. The remaining verbs go to the running host
 * service as requests on the "solvaDor.host.v1" pipe through SendIpc. Results are printed as JSON,
 * and the exit code is 0 on success. Ctrl+C cancels one shared token that the pipe requests use.
 */
using System.Text.Json;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Cli;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Paths;
using SolvaDor.Core.Processes;
using SolvaDor.Core.Services;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;

if (args.Length == 0) { HostHelp.WriteHelp(); return 0; }

var paths = AppPaths.Machine();

// The service entry point re-launches a single verb with --log. Handle it
// before generic parsing (whose verbs are all flag-shaped).
if (args[0] == WindowsServiceInstaller.ServiceVerb)
{
    // The value after --log is taken as the log path; a trailing --log with nothing after it is
    // refused.
    var logIdx = Array.IndexOf(args, "--log");
    if (logIdx < 0 || logIdx + 1 >= args.Length)
        return Fail("internal: __service-run is missing --log <path>");
    return await HostServiceMain.RunAsync(args[logIdx + 1]);
}

CliArgs cli;
try { cli = CliArgs.Parse(args); }
catch (ArgumentException ex) { return FailUsage(ex.Message); }

using var cts = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive so pending awaits see the cancelled token instead of
// the process ending abruptly.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

// Adapts field lists to SendIpc; fields whose value is null, such as omitted options, are dropped
// there.
Task<PipeResponse> Send(string command, IReadOnlyList<(string, string?)> fields) =>
    SendIpc(command, cts.Token, fields.Select(x => (x.Item1, x.Item2)).ToArray());

(string, string?)[] connectFields =
[
    ("server-ip", cli.Get("server-ip")),
    ("server-port", cli.Get("server-port")),
    ("pin", cli.Get("pin"))
];

switch (cli.Verb)
{
    case "init":
    {
        // Defaults apply when an option is absent: listen port 51820, control port 51821, MTU
        // 1420. Empty DNS parts are removed, so "a, ,b" becomes ["a","b"].
        var opts = new HostInitOptions(
            EndpointHost: Require(cli.Get("endpoint")),
            ListenPort: cli.GetInt("listen-port") ?? 51_820,
            ControlPort: cli.GetInt("control-port") ?? 51_821,
            Subnet: cli.Get("subnet"),
            ClientDns: cli.Get("dns")?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            Mtu: cli.GetInt("mtu") ?? 1420);
        var store = new HostStateStore(paths.State);
        // An initialised host is replaced (new keys, devices pair again) only with --force.
        var state = HostSetup.Init(store, opts, force: cli.Has("--force"));
        PrintJson(new
        {
            endpoint = state.EndpointHost,
            listenPort = state.ListenPort,
            controlPort = state.ControlPort,
            subnet = state.Subnet,
            publicKey = state.PublicKey,
            pinSha256 = state.TlsCertificatePin
        });
        return 0;
    }

    case "check":
    {
        var checks = await new HostDoctor(
            WireGuardInstallation.Locate(),
            new HostNetworkManager(new PowerShell(new ProcessRunner())),
            new PublicIpProbe(),
            new HostStateStore(paths.State)).RunAsync(cts.Token);
        PrintJson(checks);
        // Only a Fail status sets exit code 1; any other status still exits 0.
        return checks.Any(r => r.Status == SolvaDor.Core.Diagnostics.CheckStatus.Fail) ? 1 : 0;
    }

    case "startup":
    {
        var action = Require(cli.Get("action"));
        switch (action)
        {
            case "enable":
                // If connect fails, SendIpc throws, so autoconnect is not enabled.
                await Send("connect", connectFields);
                await Send("autoconnect-enable", []);
                PrintJson(new { ok = true });
                break;
            case "disable":
                await Send("autoconnect-disable", []);
                PrintJson(new { ok = true });
                break;
            case "status":
            {
                // Status reads the saved connect settings from disk instead of asking the service.
                // A stored server code that does not parse is shown as null.
                var store = new ConnectSettingsStore(paths.State, true, ConnectSettingsStore.InstalledDefaultServerFile);
                var s = store.Load();
                PrintJson(new { enabled = s.AutoConnect, server = ServerCode.TryParse(s.ServerCode, out var server) ? server.ToString() : null });
                break;
            }
            default: return FailUsage("--action must be enable, disable, or status");
        }
        return 0;
    }

    case "pair":
    {
        const string subPair = "pair";
        // The optional argument names the device the new code is for.
        var r = await SendIpc(subPair, args: [("name", cli.Positional.FirstOrDefault())], ct: cts.Token);

        // The reply must carry string properties "code" and "expiresUtc"; if either is missing,
        // GetProperty throws.
        PrintJson(new PairView(
            Code: r.Result!.Value.GetProperty("code").GetString()!,
            ExpiresUtc: DateTimeOffset.Parse(r.Result!.Value.GetProperty("expiresUtc").GetString()!)));
        return 0;
    }

    case "service":
    {
        var action = Require(cli.Get("action"));
        var self = Environment.ProcessPath ?? throw new InvalidOperationException("could not resolve host.exe path");
        var installer = new WindowsServiceInstaller();
        // The service runs this program with __service-run and its log under the data root.
        var log = Path.Combine(paths.Root, "solvador-host-service.log");
        const string name = HostDoctor.ServiceName;
        switch (action)
        {
            case "install":
            {
                // A service that already exists is reported as a failure rather than reinstalled.
                if (await installer.ExistsAsync(name))
                    return Fail("the SolvaDor host service already exists");
                await installer.InstallAsync(name, "solvaDor Host", "solvaDor home gateway: WireGuard server, NAT and single-session control.",
                    self, $"{WindowsServiceInstaller.ServiceVerb} --log \"{log}\"");
                await installer.StartAsync(name);
                // CancellationToken.None means Ctrl+C does not cut this wait short; it ends on the
                // first reply or after the retry limit.
                await WaitForPipeAsync(CancellationToken.None);
                PrintJson(new { installed = true });
                break;
            }
            case "uninstall":
                await installer.StopAsync(name);
                await installer.UninstallAsync(name);
                // Reports whether the service still exists after removal, rather than assuming
                // success.
                PrintJson(new { installed = await installer.ExistsAsync(name) }); break;
            case "start": await installer.StartAsync(name); PrintJson(new { started = true }); break;
            case "stop": await installer.StopAsync(name); PrintJson(new { stopped = true }); break;
            case "restart": await installer.StopAsync(name); await installer.StartAsync(name); PrintJson(new { restarted = true }); break;
            case "status":
                PrintJson(new
                {
                    installed = await installer.ExistsAsync(name),
                    state = (await installer.GetStateAsync(name)).ToString()
                });
                break;
            default:
                return FailUsage("--action must be install, uninstall, start, stop, restart, or status");
        }
        return 0;
    }

    case "server":
        // 'server set <code>', 'server clear' and 'server status': the host service's server commands.
        if (cli.Positional.FirstOrDefault() is not ("set" or "clear" or "status"))
            return FailUsage("server needs set <code>, clear or status");
        // The command name becomes "server-set", "server-clear" or "server-status". A second
        // positional is sent as "code" for any subcommand and is dropped only when absent.
        PrintJson(await Send("server-" + cli.Positional[0], [("code", cli.Positional.ElementAtOrDefault(1))]));
        return 0;
    case "connect":
        // The whole pipe response is printed, not only its result.
        PrintJson(await Send("connect", connectFields));
        return 0;
    case "disconnect":
        await Send("disconnect", []);
        PrintJson(new DisconnectView(Disconnected: true));
        return 0;
    case "status":
        PrintJson(await Send("status", []));
        return 0;
    case "autoconnect-enable":
        await Send("autoconnect-enable", []);
        PrintJson(new { enabled = true });
        return 0;
    case "autoconnect-disable":
        await Send("autoconnect-disable", []);
        PrintJson(new { enabled = false });
        return 0;
    default:
        return FailUsage($"unknown command: {cli.Verb}");
}

static async Task<PipeResponse> SendIpc(string command, CancellationToken ct, params (string Key, string? Value)[] args)
{
    // ToDictionary throws on a repeated key, so each field name may appear once.
    var fields = args
        .Where(a => a.Value is not null)
        .ToDictionary(a => a.Key, a => a.Value!);
    // Every failed reply becomes an exception, so callers only ever see Ok responses; requests use
    // a fixed 30 s timeout on the "solvaDor.host.v1" pipe.
    var r = await PipeIpc.SendAsync("solvaDor.host.v1", new PipeRequest(command, fields), TimeSpan.FromSeconds(30), ct);
    if (!r.Ok)
        throw new InvalidOperationException(r.Error);
    return r;
}

// Polls the pipe until the freshly started service answers a status request. Any reply counts as
// ready, because Ok is not checked here.
static async Task WaitForPipeAsync(CancellationToken ct)
{
    // Makes up to 60 attempts, each with a 1 s timeout and followed by a 1 s pause when it fails.
    for (var i = 0; i < 60; i++)
    {
        try
        {
            await SolvaDor.Core.Ipc.PipeIpc.SendAsync("solvaDor.host.v1", new PipeRequest("status", null),
                TimeSpan.FromSeconds(1), ct);
            return;
        }
        catch (InvalidOperationException) // ready-pipe absent — keep trying
        {
            await Task.Delay(1000, ct);
        }
    }
    throw new InvalidOperationException(
        "The host service did not become ready within 60 s. Check Event Viewer → Windows Logs → Application (source 'solvador-host').");
}

/// <summary>
/// JSON shape printed by the pair verb.
/// </summary>
internal sealed record PairView(string Code, DateTimeOffset ExpiresUtc);

/// <summary>
/// JSON shape printed by the disconnect verb, which always reports true once the request succeeds.
/// </summary>
internal sealed record DisconnectView(bool Disconnected);
