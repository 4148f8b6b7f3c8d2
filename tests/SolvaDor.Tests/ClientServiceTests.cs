using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Ipc;
using SolvaDor.Stubs.ConnectServer;
using Xunit;
using Xunit.Abstractions;

namespace SolvaDor.Tests;

/// <summary>
/// The built client service and host service as processes, with the public-IP stand-in and the
/// server stand-in, for the whole class. Both services share one data root (host/ and client/
/// in it, as on one PC), so the WireGuard stand-in sees both ends of a tunnel.
/// </summary>
public sealed class ClientServiceFixture : IAsyncLifetime
{
    internal TestHost Host { get; } = new();
    public ConnectServer Server { get; } = ConnectServer.Start();
    public StringBuilder Output => Host.Output;
    public Process? Client { get; private set; }
    private Process? hostService;
    private IpEcho? ipecho;

    /// <summary>The client service's pipe: under the shared TMPDIR off Windows.</summary>
    public string ClientPipe => OperatingSystem.IsWindows()
        ? PipeIpc.ClientPipeName
        : Path.Combine(Host.DataDir, "CoreFxPipe_" + PipeIpc.ClientPipeName);

    /// <summary>Where the client service looks for the split-tunnel driver's stand-in.</summary>
    public string SplitDevice => Path.Combine(Host.DataDir, "split.sock");

    public async Task InitializeAsync()
    {
        ipecho = new IpEcho(null);
        hostService = Host.StartService();
        // The host service counts as up once its pipe answers status with Ok.
        await TestHost.WaitForAsync(async () => (await TestHost.TrySendAsync(Host.PipeName, "status")) is { Ok: true }, "the host service", hostService);
        // No router stand-in runs here.
        await TestHost.SendAsync(Host.PipeName, "ports-auto", ("on", "false"));
        // The client service is started only after the host is up and automatic ports are off.
        await StartClientAsync();
    }

    /// <summary>Starts the client service as the README does and waits for its pipe.</summary>
    public async Task StartClientAsync()
    {
        var start = new ProcessStartInfo(TestHost.Built("007_Service", "solvador-client-service"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // These three values are copied from the test process's own environment, so the client
        // service uses the same data root, search path and public-IP services as the rest of the
        // run.
        foreach (var setting in new[] { "SOLVADOR_DATA_DIR", "PATH", PublicIpProbe.ServicesVariable })
        {
            start.Environment[setting] = Environment.GetEnvironmentVariable(setting);
        }
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(TestHost.RepoRoot, "stubs", "wfp");
        // TMPDIR is the data directory, so off Windows the pipe's socket file is created where
        // ClientPipe points.
        start.Environment["TMPDIR"] = Host.DataDir;
        start.Environment[SplitDriverRoutingEngine.DeviceVariable] = SplitDevice;
        Client = Process.Start(start)!;
        // Both output streams go into the host's shared builder, which each test writes to its
        // output when disposed.
        Client.OutputDataReceived += (_, e) => Output.AppendLine(e.Data);
        Client.ErrorDataReceived += (_, e) => Output.AppendLine(e.Data);
        Client.BeginOutputReadLine();
        Client.BeginErrorReadLine();
        // The service is ready once its pipe answers status with Ok; StartClientAsync is also used
        // to restart the service after a test stops it.
        await TestHost.WaitForAsync(async () => (await TestHost.TrySendAsync(ClientPipe, "status")) is { Ok: true }, "the client service", Client);
    }

    public async Task DisposeAsync()
    {
        ipecho?.Dispose();
        foreach (var process in new[] { Client, hostService })
        {
            if (process is { HasExited: false })
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5_000);
            }
            process?.Dispose();
        }
        await Server.DisposeAsync();
        Host.Dispose();
    }
}

/// <summary>
/// One client service and host for all tests through the class fixture; after each test, Dispose
/// copies the services' collected output to the test log.
/// </summary>
public sealed class ClientServiceTests(ClientServiceFixture fixture, ITestOutputHelper output) : IClassFixture<ClientServiceFixture>, IDisposable
{
    private string Log(string name) => Path.Combine(fixture.Host.DataDir, name);

    [Fact]
    public async Task APairingCodePairsConnectsVerifiesAndUnpairs()
    {
        // The host issues a pairing code for a device named "laptop"; the client pairs with it
        // under the home name "Cottage" and returns the new home's id.
        var code = (await fixture.Host.PipeAsync("pair", ("name", "laptop"))).GetField("code")!;
        var home = (await Ok("pair", ("code", code), ("name", "laptop"), ("home", "Cottage"))).GetField("id")!;

        Assert.Equal("Connected to Cottage.", (await Ok("connect", ("home", "Cottage"))).GetField("note"));
        // Single requires exactly one home, which holds only if earlier tests unpaired theirs.
        var status = Single((await Ok("status")).Result!.Value);
        Assert.Equal("Tunnelled", status.GetProperty("phase").GetString());
        Assert.Equal("direct", status.GetProperty("path").GetString());
        // The public-IP stand-in sees 127.0.0.1 with and without the tunnel, which is also the
        // home's address: the check cannot tell, and says so.
        Assert.Equal("Inconclusive", (await Ok("verify", ("home", home))).GetField("outcome"));

        // The tunnel name is "solvador-" plus the first eight characters of the home id, and its
        // .conf file under client/ holds the key the diagnostics must hide.
        var tunnel = "solvador-" + home[..8];
        var privateKey = File.ReadLines(Path.Combine(fixture.Host.DataDir, "client", tunnel + ".conf"))
            .Single(l => l.StartsWith("PrivateKey", StringComparison.Ordinal)).Split('=', 2)[1].Trim();
        var diagnostics = (await Ok("diagnostics")).DataAs<string>()!;
        Assert.Contains($"Cottage [{home}]", diagnostics);
        Assert.DoesNotContain(privateKey, diagnostics);
        Assert.DoesNotContain(code, diagnostics);
        Assert.DoesNotContain("pvpn1:", diagnostics);
        // Reads up to 50 history entries and keeps only their messages.
        var history = (await Ok("history", ("count", "50"))).Result!.Value.EnumerateArray().Select(e => e.GetProperty("message").GetString()).ToList();
        Assert.Contains("Connected to Cottage.", history);
        Assert.Contains(history, m => m!.StartsWith("Added Cottage", StringComparison.Ordinal));

        await Ok("disconnect", ("home", home));
        Assert.Equal("Off", Single((await Ok("status")).Result!.Value).GetProperty("phase").GetString());
        // Unpair answers with the removed home's name, and the status list is then empty again.
        Assert.Equal("Cottage", (await Ok("unpair", ("home", home))).GetField("removed"));
        Assert.Empty((await Ok("status")).Result!.Value.EnumerateArray());
    }

    [Fact]
    public async Task AnInvitePairsThroughTheServer()
    {
        await fixture.Host.PipeAsync("server-set", ("code", fixture.Server.Code));
        await TestHost.WaitForAsync(async () => (await fixture.Host.PipeAsync("server-status")).GetField("state") == "Online", "the host online", fixture.Client!);
        var invite = (await fixture.Host.PipeAsync("invite", ("name", "desk"))).GetField("code")!;

        var paired = await Ok("pair", ("code", invite), ("name", "desk"), ("home", "Loft"));
        Assert.Contains("through the solvaDor server", paired.GetField("description"));
        Assert.Equal("Online", (await Ok("server-status")).GetField("state"));
        // Forcing the relay makes the following connect take the server path; the reply is a JSON
        // true, which prints as "True".
        Assert.Equal("True", (await Ok("relay", ("force", "true"))).Result!.Value.ToString());
        Assert.Contains("through the solvaDor server", (await Ok("connect", ("home", "Loft"), ("wait", "true"))).GetField("note"));
        Assert.Equal("Tunnelled", Single((await Ok("status")).Result!.Value).GetProperty("phase").GetString());

        // Stopped the way a service manager stops it, the service releases the seat through the relay.
        TestHost.Stop(fixture.Client!);
        // With the client service stopped, the host shows no session, so the seat was given back
        // through the relay.
        Assert.Equal(JsonValueKind.Null, (await fixture.Host.PipeAsync("status")).Result!.Value.GetProperty("session").ValueKind);
        // The restarted service still has the paired home, so disconnect, turning relay forcing
        // off and unpair reset the shared state.
        await fixture.StartClientAsync();
        await Ok("disconnect");
        Assert.Equal("Off", Single((await Ok("status")).Result!.Value).GetProperty("phase").GetString());
        await Ok("relay", ("force", "false"));
        await Ok("unpair", ("home", "Loft"));
    }

    [Fact]
    public async Task AppsModeLockAndDnsReachTheViewWfpAndPowerShellAndShutdownRemovesTheDnsRule()
    {
        var exe = Path.Combine(fixture.Host.DataDir, "player.exe");
        // A copy of sleep under a .exe name gives a running process whose executable path the app
        // rule can match.
        File.Copy("/bin/sleep", exe, overwrite: true);
        using var player = Process.Start(exe, "600");
        try
        {
            var code = (await fixture.Host.PipeAsync("pair", ("name", "tv"))).GetField("code")!;
            var home = (await Ok("pair", ("code", code), ("name", "tv"), ("home", "Den"))).GetField("id")!;
            await Ok("connect", ("home", "Den"));

            // apps-add returns the new rule's id, checked against the view below.
            var rule = (await Ok("apps-add", ("path", exe))).GetField("id")!;
            await Ok("mode", ("mode", "per-app"));
            await Ok("lock", ("on", "true"));
            var view = (await Ok("dns", ("via", "home"))).Result!.Value;
            Assert.Equal("PerApplication", view.GetProperty("mode").GetString());
            Assert.True(view.GetProperty("lockEnforced").GetBoolean());
            Assert.Equal("Den", view.GetProperty("dnsHome").GetString());
            var app = Single(view.GetProperty("apps"));
            Assert.Equal(rule, app.GetProperty("id").GetString());
            // The view matches the already running player to the rule and lists its process id.
            Assert.Equal(new[] { player.Id }, app.GetProperty("processIds").EnumerateArray().Select(p => p.GetInt32()));
            // No split-tunnel driver routes the app here, so the lock lets it out only through the
            // home's tunnel and loopback.
            Assert.Equal("Blocked", app.GetProperty("route").GetString());
            var filters = File.ReadAllLines(Log("wfp-stub.txt"));
            Assert.Equal(4, filters.Count(f => f.StartsWith($"solvaDor: block {exe} ", StringComparison.Ordinal)));
            Assert.Equal(4, filters.Count(f => f.StartsWith($"solvaDor: permit {exe} on tunnel ", StringComparison.Ordinal)));
            Assert.Equal(4, filters.Count(f => f.StartsWith("solvaDor: permit loopback ", StringComparison.Ordinal)));
            var hostAddress = Single((await Ok("status")).Result!.Value).GetProperty("hostTunnelAddress").GetString();
            // The DNS rule sends the whole namespace '.' to the host's tunnel address as its only
            // name server.
            Assert.Contains($"Add-DnsClientNrptRule -Namespace '.' -NameServers '{hostAddress}'", LastNrptScript());

            await Ok("disconnect", ("home", "Den"));
            Assert.Equal("Off", Single((await Ok("status")).Result!.Value).GetProperty("phase").GetString());
            // A launch through a home that is not connected fails with this exact message.
            Assert.Equal("Den is not connected.", await Fails("launch", ("pid", player.Id.ToString(CultureInfo.InvariantCulture)), ("home", "Den")));

            await Ok("connect", ("home", "Den"));
            // Waits for the rule to be back, so the stop below is tested against a rule that is
            // really in place.
            await TestHost.WaitForAsync(() => Task.FromResult(LastNrptScript().Contains("Add-DnsClientNrptRule")), "the DNS rule", fixture.Client!);
            // Stopped the way a service manager stops it, the service takes the DNS rule away.
            TestHost.Stop(fixture.Client!);
            Assert.DoesNotContain("Add-DnsClientNrptRule", LastNrptScript());
        }
        finally
        {
            player.Kill();
            // If the test stopped the client service, it is restarted so the cleanup commands have
            // something to reach.
            if (fixture.Client!.HasExited)
            {
                await fixture.StartClientAsync();
            }
            // Cleanup uses SendAsync rather than Ok, so a failed step does not hide the test's own
            // failure; the steps leave full mode, no lock, local DNS and no app rule or home for
            // later tests.
            foreach (var (command, key, value) in new[] { ("lock", "on", "false"), ("dns", "via", "local"), ("mode", "mode", "full"), ("apps-remove", "app", "player"), ("disconnect", "home", "Den"), ("unpair", "home", "Den") })
            {
                await TestHost.SendAsync(fixture.ClientPipe, command, (key, value));
            }
        }
    }

    [Fact]
    public async Task PerAppModeRoutesARunningAppAndALaunchThroughTheDriverUntilFullTunnel()
    {
        using var driver = Process.Start(new ProcessStartInfo("python3", [Path.Combine(TestHost.RepoRoot, "stubs", "splitdriver", "splitdriver.py"), fixture.SplitDevice])
        {
            RedirectStandardOutput = true,
        })!;
        driver.StandardOutput.ReadLine();
        var exe = Path.Combine(fixture.Host.DataDir, "game.exe");
        File.Copy("/bin/sleep", exe, overwrite: true);
        using var game = Process.Start(exe, "600");
        // A plain sleep that no rule matches, routed below only through an explicit launch.
        using var other = Process.Start("sleep", "600");
        try
        {
            var code = (await fixture.Host.PipeAsync("pair", ("name", "pc"))).GetField("code")!;
            await Ok("pair", ("code", code), ("name", "pc"), ("home", "Attic"));
            await Ok("connect", ("home", "Attic"));
            await Ok("apps-add", ("path", exe));
            var app = Single((await Ok("mode", ("mode", "per-app"))).Result!.Value.GetProperty("apps"));
            // With a driver present the app is Routed through Attic, not Blocked as in the test
            // without one.
            Assert.Equal(("Routed", "Attic"), (app.GetProperty("route").GetString(), app.GetProperty("via").GetString()));
            await Ok("launch", ("pid", other.Id.ToString(CultureInfo.InvariantCulture)), ("home", "Attic"));

            // The driver stand-in holds the plan: the app by its executable and both processes, each
            // through the home's tunnel address.
            var tunnel = Single((await Ok("status")).Result!.Value).GetProperty("tunnelAddress").GetString();
            // Waits for a plan with two processes: the game matched by its path and the process
            // handed over by launch.
            var plan = await DriverPlanAsync(p => p.GetProperty("processes").GetArrayLength() == 2);
            Assert.Equal((exe, tunnel), (Single(plan.GetProperty("apps")).GetProperty("executablePath").GetString(), Single(plan.GetProperty("apps")).GetProperty("tunnel").GetString()));
            Assert.Equal(new[] { (game.Id, tunnel), (other.Id, tunnel) }.Order(), plan.GetProperty("processes").EnumerateArray().Select(p => (p.GetProperty("pid").GetInt32(), p.GetProperty("tunnel").GetString())).Order());

            await Ok("mode", ("mode", "full"));
            // Switching back to full tunnel must leave the driver with no apps and no processes.
            await DriverPlanAsync(p => p.GetProperty("apps").GetArrayLength() == 0 && p.GetProperty("processes").GetArrayLength() == 0);
        }
        finally
        {
            game.Kill();
            other.Kill();
            driver.Kill();
            foreach (var (command, key, value) in new[] { ("mode", "mode", "full"), ("apps-remove", "app", "game"), ("disconnect", "home", "Attic"), ("unpair", "home", "Attic") })
            {
                await TestHost.SendAsync(fixture.ClientPipe, command, (key, value));
            }
        }
    }

    [Fact]
    public async Task AnUnknownCommandAndAMissingArgumentFail()
    {
        Assert.Equal("Unknown command 'fly'.", await Fails("fly"));
        // connect without its home argument is refused before anything is attempted.
        Assert.Equal("Missing 'home'.", await Fails("connect"));
    }

    public void Dispose() => output.WriteLine(fixture.Output.ToString());

    /// <summary>The latest plan the split-tunnel driver stand-in holds, once it fits <paramref name="wanted"/>.</summary>
    private async Task<JsonElement> DriverPlanAsync(Func<JsonElement, bool> wanted)
    {
        // plan is assigned inside the wait condition, and only when the file exists because of the
        // &&, so the returned value is the plan that passed.
        JsonElement plan = default;
        await TestHost.WaitForAsync(() => Task.FromResult(File.Exists(fixture.SplitDevice + ".json")
            && wanted(plan = JsonDocument.Parse(File.ReadAllText(fixture.SplitDevice + ".json")).RootElement)), "the driver's plan", fixture.Client!);
        return plan;
    }

    private string LastNrptScript() => File.ReadAllText(Log("powershell-stub.log")).Split("--- ").Last(s => s.Contains("NrptRule"));

    /// <summary>
    /// Fails the test unless the JSON array holds exactly one element, and returns that element.
    /// </summary>
    private static JsonElement Single(JsonElement array) => Assert.Single(array.EnumerateArray());

    /// <summary>
    /// Sends a command to the client service and fails the test with the service's error text
    /// unless the reply is Ok.
    /// </summary>
    private async Task<PipeResponse> Ok(string command, params (string Key, string Value)[] args)
    {
        var response = await TestHost.SendAsync(fixture.ClientPipe, command, args);
        Assert.True(response.Ok, $"{command}: {response.Error}");
        return response;
    }

    /// <summary>
    /// Sends a command that is expected to be refused and returns the service's error message for
    /// comparison.
    /// </summary>
    private async Task<string?> Fails(string command, params (string Key, string Value)[] args)
    {
        var response = await TestHost.SendAsync(fixture.ClientPipe, command, args);
        Assert.False(response.Ok, $"{command} succeeded");
        return response.Error;
    }
}
