/*
 * Runs the built solvador-host executable as separate processes, each pointing its data directory
 * and TMPDIR at a fresh temp directory. The stub tools come first on PATH, and the router and
 * public-IP settings point at loopback. Run captures the exit code and both output streams of one
 * command. StartService launches the long-running "__service-run" verb that later commands reach
 * over the host pipe. Because the service works in the background, the main test polls status
 * commands after each change. The exit codes tested are 0 for success, 1 for a failed command or
 * check, and 2 for a usage error.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using SolvaDor.Stubs.ConnectServer;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>
/// The built solvador-host run as a user runs it: its own executable, with the data dir, the
/// stand-ins first on PATH and the router and public-IP settings on loopback in its environment.
/// </summary>
public sealed class HostCliTests : IDisposable
{
    private readonly string dataDir = Directory.CreateTempSubdirectory("solvador-host-cli-").FullName;

    [Fact]
    public async Task TheHostIsInitialisedRunAsAServiceAndConnectedToItsServer()
    {
        // The WireGuard listen port is taken from a free UDP port and the control port from a free
        // TCP port, so a parallel run does not collide.
        var (exit, init, _) = Run("init", "--endpoint", "127.0.0.1", "--listen-port", TestHost.FreePort(SocketType.Dgram).ToString(), "--control-port", TestHost.FreePort().ToString());
        Assert.Equal(0, exit);
        Assert.Equal(64, Json(init).GetProperty("pinSha256").GetString()!.Length);
        // A second init without --force exits 1, and its error mentions --force.
        var again = Run("init", "--endpoint", "127.0.0.1");
        Assert.Equal(1, again.Exit);
        Assert.Contains("--force", again.Error);

        await using var server = ConnectServer.Start();
        Process? service = null;
        try
        {
            service = StartService();
            // Polls until status succeeds and reports the tunnel Running, which shows the service
            // is up and answering over its pipe.
            await TestHost.WaitForAsync(() => Task.FromResult(Run("status") is (0, var status, _) && Json(status).GetProperty("result").GetProperty("tunnel").GetString() == "Running"), "the tunnel running", service);
            var pair = Json(Run("pair", "laptop").Output);
            Assert.StartsWith("pvpn1:", pair.GetProperty("code").GetString());
            Assert.True(pair.TryGetProperty("expiresUtc", out _));
            Assert.True(Json(Run("disconnect").Output).GetProperty("disconnected").GetBoolean());

            Assert.Equal(0, Run("server", "set", server.Code).Exit);
            await TestHost.WaitForAsync(() => Task.FromResult(ServerState() == "Online"), "the server online", service);
            // Disabling startup leaves the stored server in place, since the status still reports
            // its address.
            Assert.Equal(0, Run("startup", "--action", "disable").Exit);
            var startup = Json(Run("startup", "--action", "status").Output);
            Assert.False(startup.GetProperty("enabled").GetBoolean());
            Assert.Equal($"127.0.0.1:{server.Port}", startup.GetProperty("server").GetString());

            // Installed against the sc.exe stand-in, the service's pipe answers at once.
            Assert.Equal(0, Run("service", "--action", "install").Exit);
            Assert.Equal("Running", Json(Run("service", "--action", "status").Output).GetProperty("state").GetString());
            Assert.False(Json(Run("service", "--action", "uninstall").Output).GetProperty("installed").GetBoolean());
            // Uninstalled, the service check fails, so check exits 1.
            var check = Run("check");
            Assert.Equal(1, check.Exit);
            Assert.Contains("Host service", check.Output);

            // Started again with autoconnect off, the host stays off its server until connect.
            TestHost.Stop(service);
            Assert.Contains("solvaDor host stopped", File.ReadAllText(Path.Combine(dataDir, "service.log")));
            service = StartService();
            await TestHost.WaitForAsync(() => Task.FromResult(Run("status").Exit == 0), "the host service", service);
            Assert.Equal("Off", ServerState());
            Assert.Equal(0, Run("connect", "--server-ip", "127.0.0.1", "--server-port", server.Port.ToString(), "--pin", server.Pin).Exit);
            await TestHost.WaitForAsync(() => Task.FromResult(ServerState() == "Online"), "the server online", service);
        }
        finally
        {
            // Kills the service and its children if it is still running, so a failed assertion
            // does not leave a process holding the data directory.
            if (service is { HasExited: false })
            {
                service.Kill(entireProcessTree: true);
                service.WaitForExit(5_000);
            }
            service?.Dispose();
        }
    }

    [Fact]
    public void AnUnknownVerbOrAMissingOptionIsAUsageError()
    {
        Assert.Equal(2, Run("frobnicate").Exit);
        var missing = Run("service");
        Assert.Equal(2, missing.Exit);
        Assert.Contains("--action is required", missing.Error);
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(dataDir, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The status output is parsed only when the command exited 0. Otherwise the result is null, so
    /// polls keep waiting instead of failing on output that is not JSON.
    /// </summary>
    private string? ServerState() =>
        Run("server", "status") is (0, var output, _) ? Json(output).GetProperty("result").GetProperty("state").GetString() : null;

    private ProcessStartInfo StartInfo(params string[] args)
    {
        var start = new ProcessStartInfo(TestHost.Built("008_part", "solvador-host"), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["SOLVADOR_DATA_DIR"] = dataDir;
        // The host pipe's socket lies under TMPDIR: this one, so no other host service on the machine answers.
        start.Environment["TMPDIR"] = dataDir;
        // Putting the stub directory first on PATH makes the host find the stub tools before any
        // real ones on the machine.
        start.Environment["PATH"] = TestHost.StubsWindows + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.Environment["SOLVADOR_ROUTER_ADDRESS"] = "127.0.0.1";
        // Both public-IP URLs point at loopback ports that were free when checked.
        start.Environment["SOLVADOR_PUBLIC_IP_URLS"] = $"http://127.0.0.1:{TestHost.FreePort()}/,http://127.0.0.1:{TestHost.FreePort()}/";
        return start;
    }

    private (int Exit, string Output, string Error) Run(params string[] args)
    {
        using var process = Process.Start(StartInfo(args))!;
        // Stderr is read asynchronously while stdout is read to its end, so neither pipe can fill
        // up and block the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // A command that runs past 90 seconds is killed along with its children, and the test
        // fails with the command line in the message.
        if (!process.WaitForExit(TimeSpan.FromSeconds(90)))
        {
            process.Kill(entireProcessTree: true);
            Assert.Fail($"solvador-host {string.Join(' ', args)} did not finish.");
        }
        return (process.ExitCode, output, error.Result);
    }

    private Process StartService()
    {
        var start = StartInfo("__service-run", "--log", Path.Combine(dataDir, "service.log"));
        // The service's output is not redirected. It writes to the --log file, which the test
        // reads after stopping it.
        start.RedirectStandardOutput = start.RedirectStandardError = false;
        return Process.Start(start)!;
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
}
