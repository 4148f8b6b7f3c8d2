using System.Diagnostics;
using System.Text.Json;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Ipc;
using Xunit;
using Xunit.Abstractions;

namespace SolvaDor.Tests;

/// <summary>
/// The built solvador-client run as a user runs it, against the built client service (beside it)
/// and host service, with the stand-ins. Both services' pipes live in the host's data directory,
/// their TMPDIR.
/// </summary>
public sealed class ClientCliTests(ITestOutputHelper output)
{
    [Fact]
    public async Task EveryClientVerbDrivesTheClientServiceAndTheHome()
    {
        using var host = new TestHost();
        var client = Path.Combine(host.DataDir, "client");
        // Launching per application shows the launch path; no driver is needed for a direct launch.
        new ClientStateStore(client).Update(s => s.RoutingMode = RoutingMode.PerApplication);
        var game = Path.Combine(host.DataDir, "game.exe");
        File.WriteAllText(game, "#!/bin/sh\nexec sleep 5\n");
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Process? hostService = null, clientService = null;
        try
        {
            hostService = host.StartService();
            clientService = Start(TestHost.Built("003_SolvaDorClient", "solvador-client-service"), host.DataDir);
            await TestHost.WaitForAsync(() => Task.FromResult(File.Exists(Path.Combine(host.DataDir, "CoreFxPipe_" + PipeIpc.ClientPipeName))), "the client service", clientService);
            string? code = null;
            await TestHost.WaitForAsync(async () => (code = (await TestHost.TrySendAsync(host.PipeName, "pair"))?.GetField("code")) is not null, "a pairing code", hostService);
            (int, string) Run(params string[] args) => Cli(host.DataDir, null, args);

            Assert.Contains($"Paired with home 'Home' (127.0.0.1:{host.State.ListenPort})", Expect(0, Run("pair", code!)));
            Assert.Contains("tunnel 10.", Expect(0, Run("homes")));
            Assert.Contains("Home: Tunnelled", Expect(0, Run("connect")));
            Assert.Contains("Home: Tunnelled", Expect(0, Run("status")));
            Assert.Contains("Connected to Home", Expect(0, Run("logs", "20")));

            // Name and note go to the home through the signed control API; the home's device list
            // shows them, and its event log about this device has the rename.
            Expect(0, Run("rename", "office-pc"));
            Expect(0, Run("notes", "desk by the window"));
            var device = (await host.PipeAsync("devices")).Result!.Value[0];
            Assert.Equal("office-pc", device.GetProperty("name").GetString());
            Assert.Equal("desk by the window", device.GetProperty("note").GetString());
            Assert.Contains("DeviceRenamed", Expect(0, Run("audit")));

            Expect(0, Run("apps", "add", game, "--name", "Game", "--home", "Home"));
            var homeId = new ClientStateStore(client).Load().Homes.Single().Id;
            Assert.Equal(homeId, new ClientStateStore(client).Load().AppRules.Single().Connection);
            Expect(0, Run("apps", "Game", "--unbind"));
            Assert.Null(new ClientStateStore(client).Load().AppRules.Single().Connection);
            Expect(0, Run("apps", "lock", "on"));
            Assert.True(new ClientStateStore(client).Load().ConnectionLock);
            Expect(0, Run("apps", "lock", "off"));
            Assert.Contains("Game", Expect(0, Run("apps")));

            Expect(0, Run("disconnect"));
            // The seat is released and the tunnel removed in the background.
            await TestHost.WaitForAsync(() => Task.FromResult(Expect(0, Run("status")).Contains("Home: Off")), "the disconnect");
            // No home connected: the app is started on this PC's own internet and registered.
            Assert.Contains("via this PC's own internet", Expect(0, Run("apps", "launch", game)));
            Expect(0, Run("apps", "remove", "Game"));
            Assert.Empty(new ClientStateStore(client).Load().AppRules);

            Expect(1, Cli(host.DataDir, "n", "unpair"));
            Expect(0, Cli(host.DataDir, "y", "unpair"));
            Assert.Contains("No homes saved", Expect(0, Run("homes")));
        }
        finally
        {
            foreach (var process in new[] { clientService, hostService })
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

    [Fact]
    public void UnknownVerbsAndMissingArgumentsFailWithTheirMessageAndTheLocalChecksRun()
    {
        var data = Directory.CreateTempSubdirectory("sdc").FullName;
        try
        {
            Assert.Contains("Unknown command: bogus", Expect(1, Cli(data, null, "bogus")));
            Assert.Contains("Usage: solvador-client rename <new-name>", Expect(1, Cli(data, null, "rename")));
            // No client service: diagnostics still run and say so; driver status finds no source.
            Assert.Contains("State: NotInstalled", Expect(0, Cli(data, null, "diagnose")));
            Assert.Contains("Driver source on disk  : not found", Expect(0, Cli(data, null, "driver")));
        }
        finally
        {
            Directory.Delete(data, recursive: true);
        }
    }

    private string Expect(int exitCode, (int Code, string Output) run)
    {
        output.WriteLine(run.Output);
        Assert.True(run.Code == exitCode, $"exit {run.Code}, expected {exitCode}: {run.Output}");
        return run.Output;
    }

    /// <summary>Runs solvador-client to its end (a minute at most), stdout and stderr together.</summary>
    private static (int Code, string Output) Cli(string dataDir, string? input, params string[] args)
    {
        using var process = Start(TestHost.Built("003_SolvaDorClient", "solvador-client"), dataDir, args);
        if (input is not null)
        {
            process.StandardInput.WriteLine(input);
        }
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            process.Kill(entireProcessTree: true);
            Assert.Fail($"solvador-client {string.Join(' ', args)} did not end within a minute.");
        }
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    /// <summary>A program with the run's settings; its pipes go in <paramref name="dataDir"/> (TMPDIR).</summary>
    private static Process Start(string exe, string dataDir, params string[] args)
    {
        var start = new ProcessStartInfo(exe, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["SOLVADOR_DATA_DIR"] = dataDir;
        start.Environment["PATH"] = TestHost.StubsWindows + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(TestHost.RepoRoot, "stubs", "wfp");
        start.Environment["TMPDIR"] = dataDir;
        return Process.Start(start)!;
    }
}
