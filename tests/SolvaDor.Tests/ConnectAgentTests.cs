/*
 * Runs ConnectAgent instances against a ConnectServer that each test starts and disposes on its
 * own. AgentBed gives every agent a fresh temp settings directory and starts RunAsync on a
 * background task. On dispose it cancels that task, waits for it, disposes the agent and deletes
 * the directory. Because the agent works on its own task, tests poll Status through
 * TestHost.WaitForAsync instead of reading it once. The host test plugs a HostNatTraversal into
 * the agent's handlers and records every WireGuard endpoint it is told to set.
 */
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Ipc;
using SolvaDor.Host.Core;
using SolvaDor.Stubs.ConnectServer;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>A ConnectAgent over its own settings directory, running until disposed.</summary>
internal sealed class AgentBed : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly Task run;

    /// <summary>
    /// setup runs after the agent is built but before RunAsync starts, so handlers assigned there
    /// are in place before the agent first goes online.
    /// </summary>
    public AgentBed(string? serverCode, DeviceKind kind = DeviceKind.Client, Action<AgentBed>? setup = null)
    {
        // The signing key is protected with keys kept under the data root.
        StubEnvironment.Use();
        Settings = new ConnectSettingsStore(Directory, secureDirectory: false);
        if (serverCode is not null) Settings.SetServer(serverCode);
        // The log callback runs on the agent's task while tests may read Log, so the list is
        // locked on each add.
        Agent = new ConnectAgent(Settings, kind, () => "test-" + kind, "1.0.0", TimeProvider.System, m => { lock (Log) Log.Add(m); });
        setup?.Invoke(this);
        run = Task.Run(() => Agent.RunAsync(stop.Token));
    }

    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "solvador-connect-" + Guid.NewGuid().ToString("N"));
    public ConnectSettingsStore Settings { get; }
    public ConnectAgent Agent { get; }
    public List<string> Log { get; } = [];

    public Task OnlineAsync() => TestHost.WaitForAsync(() => Task.FromResult(Agent.Status.State == ConnectState.Online), "the agent online");

    public void Dispose()
    {
        stop.Cancel();
        // Waits at most five seconds. The AggregateException a cancelled or faulted run throws is
        // swallowed so that Agent.Dispose and the directory cleanup still happen.
        try { run.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        Agent.Dispose();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}

public sealed class ConnectAgentTests : IAsyncLifetime
{
    private ConnectServer server = null!;

    public Task InitializeAsync()
    {
        server = ConnectServer.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    [Fact]
    public async Task Agent_goes_online_with_the_id_of_its_signing_key()
    {
        using var bed = new AgentBed(server.Code);

        await bed.OnlineAsync();

        var status = bed.Agent.Status;
        Assert.Equal(ConnectProtocol.DeviceIdFor(bed.Settings.Load().SigningPublicKey!), status.DeviceId);
        Assert.StartsWith("127.0.0.1:", status.ObservedAddress);
        Assert.Null(status.LastError);
    }

    [Fact]
    public async Task Wrong_pin_never_gets_online()
    {
        // Uses the live server's port with a pin of 64 'A's, which this test expects not to match
        // the server.
        using var bed = new AgentBed(new ServerCode("127.0.0.1", server.Port, new string('A', 64)).Encode());

        await TestHost.WaitForAsync(() => Task.FromResult(bed.Agent.Status.LastError is not null));
        // After the first error it waits another half second, to show the agent stays Connecting
        // and never reaches Online later.
        await Task.Delay(500);

        Assert.Equal(ConnectState.Connecting, bed.Agent.Status.State);
        Assert.Contains("pin", bed.Agent.Status.LastError);
        Assert.Empty(server.Online);
    }

    [Fact]
    public async Task Pipe_commands_set_report_and_clear_the_server()
    {
        using var bed = new AgentBed(null);
        // With no server code stored, the agent settles in Off before any command is sent.
        await TestHost.WaitForAsync(() => Task.FromResult(bed.Agent.Status.State == ConnectState.Off));

        // "status" is not a connect command, so TryHandle returns null and leaves the request to
        // other handlers.
        Assert.Null(ConnectPipeCommands.TryHandle(new PipeRequest("status"), bed.Agent, bed.Settings));
        Assert.Throws<ArgumentException>(() => ConnectPipeCommands.TryHandle(
            new PipeRequest("server-set", new Dictionary<string, string> { ["code"] = "pvc1:nonsense" }), bed.Agent, bed.Settings));
        ConnectPipeCommands.TryHandle(new PipeRequest("server-set", new Dictionary<string, string> { ["code"] = server.Code }), bed.Agent, bed.Settings);
        await bed.OnlineAsync();

        var status = ConnectPipeCommands.TryHandle(new PipeRequest("server-status"), bed.Agent, bed.Settings)!;
        Assert.Equal(("Online", server.Code), (status.GetField("state"), status.GetField("code")));

        ConnectPipeCommands.TryHandle(new PipeRequest("server-clear"), bed.Agent, bed.Settings);
        await TestHost.WaitForAsync(() => Task.FromResult(bed.Agent.Status.State == ConnectState.Off));
        // After server-clear the reply's "code" field is null, showing the stored server was
        // removed and not just disconnected.
        Assert.Null(ConnectPipeCommands.TryHandle(new PipeRequest("server-status"), bed.Agent, bed.Settings)!.GetField("code"));
    }

    [Fact]
    public async Task Home_registers_with_the_beacon_and_follows_a_punch_order_for_its_session()
    {
        var endpoints = new List<(string Key, string Endpoint)>();
        var clientKey = SolvaDor.Core.Crypto.WireGuardKeyPair.Generate().PublicKey;
        var session = new ActiveSession("s1", "d1", "Laptop", clientKey, "10.9.0.2", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1), null);
        DateTimeOffset? handshake = null;
        using var home = new AgentBed(server.Code, DeviceKind.Host, bed =>
        {
            // The endpoint callback records each (key, endpoint) pair. For the client's key it
            // also stamps a handshake time, which the handshake reader then returns, so the punch
            // looks complete.
            var nat = new HostNatTraversal(bed.Agent, "solvador-test", () => "home-wireguard-key", () => session,
                (_, key, endpoint, _, _, _) =>
                {
                    lock (endpoints) endpoints.Add((key, endpoint));
                    if (key == clientKey) handshake = DateTimeOffset.UtcNow;
                    return Task.CompletedTask;
                },
                _ => { }, (_, _) => Task.FromResult(handshake), TimeProvider.System);
            bed.Agent.OnlineHandler = nat.OnlineAsync;
            bed.Agent.PunchOrderHandler = nat.PunchAsync;
        });
        using var client = new AgentBed(server.Code);
        await home.OnlineAsync();
        await client.OnlineAsync();

        // The client asks the server to start a punch toward the home's device id with the
        // client's WireGuard key, and waits for the reply matched by "p1".
        var started = (PunchStartedMessage)await client.Agent.ExchangeAsync(
            new PunchStartMessage("p1", home.Agent.Status.DeviceId!, clientKey), "p1", CancellationToken.None);

        // Two endpoints are expected: one at the server's own address and one for the client at
        // the endpoint the server observed for it.
        await TestHost.WaitForAsync(() => { lock (endpoints) return Task.FromResult(endpoints.Count == 2); });
        Assert.Equal(client.Agent.Status.ObservedAddress, started.ClientEndpoint);
        Assert.Contains($"127.0.0.1:{server.Port}", endpoints.Select(e => e.Endpoint));
        Assert.Contains((clientKey, started.ClientEndpoint), endpoints);
    }
}
