using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SolvaDor.Core.Control;
using SolvaDor.Core.Crypto;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Net;
using SolvaDor.Core.Processes;
using SolvaDor.Core.Storage;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;
using Xunit;
using Xunit.Abstractions;

namespace SolvaDor.Tests;

public sealed class HostServiceTests(ITestOutputHelper output)
{
    [Fact]
    public async Task TheServiceRunsTheTunnelServesAPairedDeviceAndRemovesTheTunnelWhenStopped()
    {
        using var host = new TestHost();
        Process? router = null;
        Process? service = null;
        try
        {
            router = TestHost.StartRouter().Process;
            service = host.StartService();
            await TestHost.WaitForAsync(async () => (await TestHost.TrySendAsync(host.PipeName, "status"))?.GetField("tunnel") == "Running", "the tunnel running", service);
            var status = (await host.PipeAsync("status")).Result!.Value;
            Assert.Equal(host.State.Subnet, status.GetProperty("subnet").GetString());
            // The powershell stand-in answers like a PC with WinNAT, so Auto picks it.
            Assert.Equal("WinNat", status.GetProperty("dataPlane").GetString());

            // The pipe answers before the control API listens.
            await TestHost.WaitForAsync(async () =>
            {
                using var probe = new System.Net.Sockets.TcpClient();
                try { await probe.ConnectAsync("127.0.0.1", host.State.ControlPort); return true; }
                catch (System.Net.Sockets.SocketException) { return false; }
            }, "the control port", service);
            // A device pairs with a code from the admin pipe, then acquires over the control port.
            Assert.True(PairingCode.TryParse((await host.PipeAsync("pair", ("name", "laptop"))).GetField("code"), out var code));
            using var signing = DeviceSigningKey.Generate();
            var control = new ControlClient(TimeProvider.System);
            var paired = await control.PairAsync("127.0.0.1", code.Port, code.CertificatePin,
                new PairRequest(code.Secret, "laptop", WireGuardKeyPair.Generate().PublicKey, signing.PublicKey));
            var target = new ControlTarget("127.0.0.1", code.Port, code.CertificatePin, paired.DeviceId, signing);
            var grant = await control.AcquireAsync(target);
            await control.HeartbeatAsync(target, grant.SessionId);

            var session = (await host.PipeAsync("status")).Result!.Value.GetProperty("session");
            Assert.Equal(paired.DeviceId, session.GetProperty("deviceId").GetString());

            // Released by the device, the seat is free; taken again, the administrator's disconnect
            // ends it and the device's next heartbeat is refused.
            await control.ReleaseAsync(target, grant.SessionId);
            Assert.Equal(JsonValueKind.Null, (await host.PipeAsync("status")).Result!.Value.GetProperty("session").ValueKind);
            grant = await control.AcquireAsync(target);
            Assert.True((await host.PipeAsync("disconnect")).Result!.Value.GetProperty("disconnected").GetBoolean());
            Assert.Equal(JsonValueKind.Null, (await host.PipeAsync("status")).Result!.Value.GetProperty("session").ValueKind);
            var lost = await Assert.ThrowsAsync<ControlException>(() => control.HeartbeatAsync(target, grant.SessionId));
            Assert.Equal(HttpStatusCode.Gone, lost.Status);

            // The port-forwarding loop opened both ports on the router stand-in.
            await TestHost.WaitForAsync(async () => (await host.PipeAsync("ports")).GetField("state") == "Open", "the ports open", service);
            Assert.Equal(2, (await host.PipeAsync("ports")).Result!.Value.GetProperty("opened").GetArrayLength());

            // Stopped the way a service manager or Ctrl+C stops it, the service takes the tunnel down.
            TestHost.Stop(service);
            var tunnel = new WireGuardTunnelService(new ProcessRunner(), WireGuardInstallation.Locate());
            Assert.Equal(TunnelServiceState.NotInstalled, await tunnel.GetStateAsync(host.State.TunnelName));
        }
        finally
        {
            foreach (var process in new[] { service, router })
            {
                if (process is { HasExited: false })
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5_000);
                }
                process?.Dispose();
            }
            output.WriteLine(host.Output.ToString());
        }
    }
}

/// <summary>
/// An initialised host in a data directory of its own. For the test's duration SOLVADOR_DATA_DIR
/// points at it, PATH starts with stubs/windows and the router and public-IP settings point at
/// loopback, as for a run by hand; all are put back after (tests run one at a time).
/// </summary>
internal sealed class TestHost : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string StubsWindows = Path.Combine(RepoRoot, "stubs", "windows");

    private static readonly string[] Settings =
        [PilotPaths.DataDirectoryVariable, "PATH", GatewayInfo.RouterAddressVariable, PublicIpProbe.ServicesVariable];

    private readonly Dictionary<string, string?> old = Settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);

    public TestHost()
    {
        DataDir = Directory.CreateTempSubdirectory("solvador-host-test-").FullName;
        Environment.SetEnvironmentVariable(PilotPaths.DataDirectoryVariable, DataDir);
        Environment.SetEnvironmentVariable("PATH", StubsWindows + Path.PathSeparator + old["PATH"]);
        Environment.SetEnvironmentVariable(GatewayInfo.RouterAddressVariable, "127.0.0.1");
        // Two public-IP services on loopback ports where nothing answers.
        Environment.SetEnvironmentVariable(PublicIpProbe.ServicesVariable,
            $"http://127.0.0.1:{FreePort(SocketType.Stream)}/,http://127.0.0.1:{FreePort(SocketType.Stream)}/");
        Store = HostStateStore.Default();
        State = HostSetup.Init(Store, new HostInitOptions("127.0.0.1", FreePort(SocketType.Dgram), FreePort(SocketType.Stream)), false);
    }

    public string DataDir { get; }

    /// <summary>The service's admin pipe: under this host's TMPDIR off Windows.</summary>
    public string PipeName => OperatingSystem.IsWindows()
        ? PipeIpc.HostPipeName
        : Path.Combine(DataDir, "CoreFxPipe_" + PipeIpc.HostPipeName);
    public HostStateStore Store { get; }
    public HostState State { get; }

    /// <summary>
    /// Starts the built service as a user would: its own executable, with the settings in the
    /// environment (data dir, stand-ins first on PATH, the router stand-in's address, the public-IP
    /// services on loopback).
    /// </summary>
    public Process StartService()
    {
        var start = new ProcessStartInfo(Built("005_Service", "solvador-host-service"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        foreach (var setting in Settings)
        {
            start.Environment[setting] = Environment.GetEnvironmentVariable(setting);
        }
        // Pipes live in the temporary directory here, so the service's pipe is this host's own even
        // when another host service runs on the machine; PipeName finds it there.
        start.Environment["TMPDIR"] = DataDir;
        var process = Process.Start(start)!;
        // The output is drained so the service never blocks on a full pipe; it is kept for a failure.
        process.OutputDataReceived += (_, e) => Output.AppendLine(e.Data);
        process.ErrorDataReceived += (_, e) => Output.AppendLine(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public StringBuilder Output { get; } = new();

    /// <summary>SIGTERM, what a service manager sends; the service then runs its stop and exits.</summary>
    internal static void Stop(Process service)
    {
        using (var kill = Process.Start("kill", ["-TERM", service.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)]))
        {
            kill.WaitForExit();
        }
        Assert.True(service.WaitForExit(TimeSpan.FromSeconds(30)), "the service did not stop");
    }

    /// <summary>
    /// The NAT-PMP router stand-in, by default on 127.0.0.1:5351 where the port forwarder looks for
    /// it; Port is where it answers.
    /// </summary>
    internal static (Process Process, int Port) StartRouter(params string[] options)
    {
        var router = Process.Start(new ProcessStartInfo("python3", [Path.Combine(RepoRoot, "stubs", "router", "natpmp.py"), .. options])
        {
            RedirectStandardOutput = true,
        })!;
        // It prints one line once it answers; a router that never does is not waited for long.
        var ready = router.StandardOutput.ReadLineAsync();
        return (router, ready.Wait(TimeSpan.FromSeconds(10)) && ready.Result is { } line ? int.Parse(line.Split(':')[^1]) : 0);
    }

    /// <summary>A program of a project's build output, in this test run's configuration.</summary>
    internal static string Built(string folder, string exe) => Path.Combine(RepoRoot, folder, "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!), "net10.0",
        OperatingSystem.IsWindows() ? exe + ".exe" : exe);

    /// <summary>A command to this host's admin pipe that must succeed.</summary>
    public async Task<PipeResponse> PipeAsync(string command, params (string Key, string Value)[] args)
    {
        var response = await SendAsync(PipeName, command, args);
        Assert.True(response.Ok, $"host {command}: {response.Error}");
        return response;
    }

    internal static async Task<PipeResponse> SendAsync(string pipe, string command, params (string Key, string Value)[] args) =>
        await PipeIpc.SendAsync(pipe, new PipeRequest(command, args.ToDictionary(a => a.Key, a => a.Value)), TimeSpan.FromSeconds(60));

    /// <summary>Null while the service's pipe is not there yet.</summary>
    internal static async Task<PipeResponse?> TrySendAsync(string pipe, string command)
    {
        try
        {
            return await PipeIpc.SendAsync(pipe, new PipeRequest(command), TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Polls for up to a minute; fails early when <paramref name="process"/> exits.</summary>
    internal static async Task WaitForAsync(Func<Task<bool>> condition, string what = "the condition", Process? process = null)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
        while (!await condition())
        {
            if (process is { HasExited: true })
            {
                Assert.Fail($"Waiting for {what}: the process exited with {process.ExitCode}.");
            }
            Assert.True(DateTime.UtcNow < deadline, $"Waited in vain for {what}.");
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        foreach (var (setting, value) in old)
        {
            Environment.SetEnvironmentVariable(setting, value);
        }
        try
        {
            Directory.Delete(DataDir, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    internal static int FreePort(SocketType type = SocketType.Stream)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "SolvaDor.slnx")))
        {
            directory = directory.Parent;
        }
        return directory?.FullName ?? throw new InvalidOperationException("The repository root was not found.");
    }
}
