using System.Text.Json;
using SolvaDor.Core.Auth;
using SolvaDor.Core.Cli;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Paths;
using SolvaDor.Core.Services;
using SolvaDor.Core.Tls;
using SolvaDor.Host.Core;

if (args.Length == 0) { HostHelp.WriteHelp(); return 0; }

var paths = AppPaths.Machine();

// The service entry point re-launches a single verb with --log. Handle it
// before generic parsing (whose verbs are all flag-shaped).
if (args[0] == WindowsServiceInstaller.ServiceVerb)
{
    // Requires a value after --log; a trailing "--log" with nothing after it is rejected.
    var logIdx = Array.IndexOf(args, "--log");
    if (logIdx < 0 || logIdx + 1 >= args.Length)
        return Fail("internal: __service-run is missing --log <path>");
    return await HostServiceMain.RunAsync(new HostPipeServer(paths), args[logIdx + 1]);
}

CliArgs cli;
try { cli = CliArgs.Parse(args); }
catch (ArgumentException ex) { return FailUsage(ex.Message); }

using var cts = new CancellationTokenSource();
// Ctrl+C cancels pending pipe requests instead of killing the process outright.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

// Lets the shared connect field list be passed straight to the params-based SendIpc.
Task<PipeResponse> Send(string command, IReadOnlyList<(string, string?)> fields) =>
    SendIpc(command, cts.Token, fields.Select(x => (x.Item1, x.Item2)).ToArray());

(string, string?)[] connectFields =
[
    ("username", cli.Get("username")),
    ("password-base64", cli.Get("password-base64")),
    ("server-ip", cli.Get("server-ip")),
    ("server-port", cli.Get("server-port")),
    ("pin", cli.Get("pin")),
    ("domain", cli.Get("domain"))
];

switch (cli.Verb)
{
    case "init":
    {
        var opts = new HostInitOptions(
            ServerIp: Require(cli.Get("server-ip")),
            ServerPort: cli.GetInt("server-port") ?? 443,
            Username: Require(cli.Get("username")),
            Password: Require(cli.Get("password")),
            PinnedLeafSha256: Require(cli.Get("pin")),
            Domain: cli.Get("domain") ?? "");
        var store = new HostStateStore(paths.State);
        // Loads the existing state and overwrites only these fields, so AutoConnect and any other
        // saved values survive a re-init.
        store.Save(store.Load() with
        {
            LastServer = $"{opts.ServerIp}:{opts.ServerPort}",
            Username = opts.Username,
            PinSha256 = PinnedTlsFlow.Normalize(opts.PinnedLeafSha256),
            Domain = opts.Domain
        });
        PrintJson(new
        {
            server = $"{opts.ServerIp}:{opts.ServerPort}",
            username = opts.Username,
            pinSha256 = PinnedTlsFlow.Normalize(opts.PinnedLeafSha256)
        });
        return 0;
    }

    case "check":
    {
        var checks = await HostChecks.RunAllAsync(
            paths,
            pinnedTls: PinnedTlsFactory.FromEnvironment(),
            cancellationToken: cts.Token);
        PrintJson(checks);
        // Exit code 1 if any check fails; other statuses still exit 0.
        return checks.Any(r => r.Status == SolvaDor.Core.Diagnostics.CheckStatus.Fail) ? 1 : 0;
    }

    case "startup":
    {
        var action = Require(cli.Get("action"));
        switch (action)
        {
            case "enable":
                // Connects before enabling auto-connect, so a connect failure throws before the
                // auto-connect setting is requested.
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
                var store = new HostStateStore(paths.State);
                var s = store.Load();
                PrintJson(new { enabled = s.AutoConnect, username = s.Username, server = s.LastServer });
                break;
            }
            default: return FailUsage("--action must be enable, disable, or status");
        }
        return 0;
    }

    case "pair":
    {
        const string subPair = "pair";
        string? maybePair = null;
        // A bare positional code starting with "pvpn1." takes precedence over --code.
        if (args.Length >= 2 && args[1].StartsWith("pvpn1."))
            maybePair = args[1];
        else
            maybePair = cli.Get("code");
        if (string.IsNullOrWhiteSpace(maybePair))
            return FailUsage("pair requires a pairing code: solvador-host pair <code>");
        var code = maybePair;
        var r = await SendIpc(subPair, args: [("code", code)], ct: cts.Token);

        // Echoes the code and expiry from the service reply, not the code that was typed in.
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
        // The native state file sits next to the host state file, sharing its path with a
        // ".native" suffix.
        var native = paths.State + ".native";
        switch (action)
        {
            case "install":
            {
                // Install returns false when the service already exists, and that is reported as a
                // failure rather than reinstalling.
                if (!installer.Install(self, paths.Root, hostStatePath: paths.State, nativeStateFile: native))
                    return Fail("the SolvaDor host service already exists");
                // Install waits until the new service answers a status request, so a zero exit
                // means the pipe is reachable; CancellationToken.None means Ctrl+C cannot cut this
                // wait short.
                await WaitForPipeAsync(CancellationToken.None);
                PrintJson(new { installed = true });
                break;
            }
            case "uninstall": PrintJson(new { installed = installer.Uninstall() }); break;
            case "start": PrintJson(new { started = installer.Start() }); break;
            case "stop": PrintJson(new { stopped = installer.Stop() }); break;
            case "restart": PrintJson(new { restarted = installer.Restart() }); break;
            case "status":
                PrintJson(new
                {
                    installed = installer.Exists(),
                    state = installer.GetState()?.ToString(),
                    supported = WindowsServiceInstaller.IsSupported()
                });
                break;
            default:
                return FailUsage("--action must be install, uninstall, start, stop, restart, or status");
        }
        return 0;
    }

    case "connect":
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
    // Null-valued fields are dropped rather than sent, so an omitted option is absent from the
    // request, not an empty string.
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

static async Task WaitForPipeAsync(CancellationToken ct)
{
    // Polls once per second for up to 60 tries; only InvalidOperationException counts as "not
    // ready yet", and any other failure propagates at once.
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

internal sealed record PairView(string Code, DateTimeOffset ExpiresUtc);

internal sealed record DisconnectView(bool Disconnected);
