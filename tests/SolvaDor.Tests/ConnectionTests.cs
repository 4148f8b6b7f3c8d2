/*
 * Tests the client's connection flow end to end over loopback. ClientTestHome sets up a home with
 * its tunnel installed, the WireGuard peer gate and the control API. ClientTestPc wires a
 * ConnectionSupervisor that builds one ConnectionManager per home, plus a pairing service, all in
 * a temp directory. IpEcho starts a Python script as the public-IP services and names its URLs to
 * PublicIpProbe through an environment variable, so it must exist before any probe runs. The tests
 * pair PCs using the home's codes, connect through the supervisor, and check phases, addresses,
 * heartbeats, queueing, handing the seat over and verification.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using WebApplication = Microsoft.AspNetCore.Builder.WebApplication;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Control;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Api;
using SolvaDor.Host.Core;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>
/// A home on loopback: its tunnel installed in the WireGuard stand-in, devices let in by the real
/// peer gate, its control API running.
/// </summary>
internal sealed class ClientTestHome : IAsyncDisposable
{
    private readonly WireGuardTunnelService tunnel;
    private readonly HostState state;
    private X509Certificate2 certificate = null!;
    private WebApplication app = null!;

    /// <summary>
    /// Only the synchronous setup happens here. Installing the tunnel and starting the API are
    /// awaited in StartAsync, which is why certificate and app start out null.
    /// </summary>
    private ClientTestHome(SessionOptions? options)
    {
        StubEnvironment.Use();
        tunnel = new(new ProcessRunner(), WireGuardInstallation.Locate());
        var store = new HostStateStore(Directory.CreateTempSubdirectory("solvador-home-").FullName, secureDirectory: false);
        // The control port is picked free, and force is false, so the Init runs against the
        // brand-new store directory.
        state = HostSetup.Init(store, new HostInitOptions("127.0.0.1", ControlPort: TestHost.FreePort(), ClientDns: ["127.0.0.1"]), force: false);
        Services = new HostServices(store, new WireGuardPeerGate(tunnel, state.TunnelName), new HostEventLog(store.EventLogPath), TimeProvider.System, options);
        ConfigPath = store.ConfigPath(state);
    }

    public HostServices Services { get; }
    private string ConfigPath { get; }

    /// <summary>
    /// Installs the tunnel from the config that Init wrote, loads the home's certificate, builds
    /// the control server on loopback with that certificate, and starts it. Callers must create
    /// homes through this method.
    /// </summary>
    public static async Task<ClientTestHome> StartAsync(SessionOptions? options = null)
    {
        var home = new ClientTestHome(options);
        await home.tunnel.InstallAsync(home.ConfigPath);
        home.certificate = HostSetup.LoadCertificate(home.state);
        home.app = ControlServer.Build(home.Services, new ControlServerOptions(IPAddress.Loopback, home.state.ControlPort, home.certificate));
        await home.app.StartAsync();
        return home;
    }

    public string NewCode() => Services.Pairing.CreateCode(null).Code;

    /// <summary>Where a relayed request is passed on to: the control port and its certificate pin.</summary>
    public (int Port, string Pin) ControlApi => (state.ControlPort, state.TlsCertificatePin);

    /// <summary>
    /// Stops the API before disposing the certificate it serves with, then disposes the services
    /// and finally uninstalls the tunnel.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync();
        certificate.Dispose();
        Services.Dispose();
        await tunnel.UninstallAsync(state.TunnelName);
    }
}

/// <summary>A client PC in a directory of its own, wired like the client service.</summary>
internal sealed class ClientTestPc : IAsyncDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly Task run;

    public ClientTestPc()
    {
        StubEnvironment.Use();
        WireGuard = new(new ProcessRunner(), WireGuardInstallation.Locate());
        var directory = Directory.CreateTempSubdirectory("solvador-client-").FullName;
        Store = new ClientStateStore(directory);
        var settings = new ConnectSettingsStore(directory, secureDirectory: false);
        var control = new ControlClient(TimeProvider.System);
        var probe = new PublicIpProbe();
        // The factory gives each paired home its own ConnectionManager. All of them share the
        // settings store, the WireGuard service, the control client and the IP probe, and report
        // back through Store.Persist and Log.Add.
        Supervisor = new ConnectionSupervisor(Store,
            home => new ConnectionManager(home, settings, WireGuard, new HomeRelayClient(null, home.RelayDevice), control, probe,
                new UnavailableRoutingEngine(), Store.Persist, Log.Add),
            Log.Add);
        Pairing = new ClientPairingService(Store, control, TimeProvider.System, (_, _) => Task.CompletedTask);
        // The supervisor loop starts here and runs until DisposeAsync cancels it and awaits it.
        run = Supervisor.RunAsync(stop.Token);
    }

    public ClientStateStore Store { get; }
    public WireGuardTunnelService WireGuard { get; }
    public ConnectionSupervisor Supervisor { get; }
    public ClientPairingService Pairing { get; }
    public List<string> Log { get; } = [];

    /// <summary>
    /// Assert.Single fails unless the supervisor reports exactly one home's status.
    /// </summary>
    public async Task<ConnectionStatus> StatusAsync() => Assert.Single(await Supervisor.GetStatusAsync());

    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync();
        await run;
        Supervisor.Dispose();
    }
}

/// <summary>stubs/ipecho as the public IP services, named to PublicIpProbe through its setting.</summary>
internal sealed class IpEcho : IDisposable
{
    private readonly Process process;

    public IpEcho(string? address)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(TestHost.RepoRoot, "stubs", "ipecho", "ipecho.py"));
        if (address is not null) { start.ArgumentList.Add("--address"); start.ArgumentList.Add(address); }
        process = Process.Start(start)!;
        var urls = new List<string>();
        // The script prints one line per service and then "ready". The second space-separated word
        // of each line is taken as that service's URL.
        for (var line = process.StandardOutput.ReadLine(); line != "ready"; line = process.StandardOutput.ReadLine())
        {
            urls.Add(line!.Split(' ')[1]);
        }
        // The variable is set for the whole test process, so any PublicIpProbe that reads it
        // afterwards asks these services.
        Environment.SetEnvironmentVariable(PublicIpProbe.ServicesVariable, string.Join(",", urls));
    }

    /// <summary>From now on the services answer <paramref name="address"/>, or with null the caller's address.</summary>
    public void Answer(string? address)
    {
        // An empty line means "answer with the caller's address". The script acknowledges with a
        // line starting "answer", and the test waits for it so the next probe sees the new answer.
        process.StandardInput.WriteLine(address ?? string.Empty);
        process.StandardInput.Flush();
        Assert.StartsWith("answer", process.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

public class ConnectionTests
{
    /// <summary>This PC's "normal" internet address in these tests: loopback, but not the home's 127.0.0.1.</summary>
    const string Elsewhere = "127.0.0.2";

    [Fact]
    public async Task Connect_TunnelsAndHeartbeats_ASecondPcQueues_DisconnectHandsTheSeatOver()
    {
        using var echo = new IpEcho(Elsewhere);
        // With a 3-second lease and a 1-second heartbeat, the 4-second delay below outlives the
        // first lease. The session only survives if heartbeats extend it.
        await using var home = await ClientTestHome.StartAsync(new SessionOptions { Lease = TimeSpan.FromSeconds(3), HeartbeatInterval = TimeSpan.FromSeconds(1) });
        await using var first = new ClientTestPc();
        await using var second = new ClientTestPc();
        var paired = await first.Pairing.PairAsync(home.NewCode(), "Laptop", "Home");
        await second.Pairing.PairAsync(home.NewCode(), "Desktop", "Home");

        Assert.Equal("Connected to Home.", await first.Supervisor.ConnectAsync("Home", wait: false));
        var status = await first.StatusAsync();
        Assert.Equal((ConnectionPhase.Tunnelled, paired.Bundle.ClientAddress.Split('/')[0], Elsewhere), (status.Phase, status.TunnelAddress, status.NormalPublicIp));
        Assert.NotNull(status.LastHandshakeUtc);
        Assert.Equal(TunnelServiceState.Running, await first.WireGuard.GetStateAsync(paired.TunnelName));
        Assert.Equal(paired.Id, Assert.Single(first.Supervisor.Connected()).HomeId);

        // Past its first lease the session is still the same one, its expiry moved on by heartbeats.
        var session = home.Services.Sessions.Current!;
        await Task.Delay(TimeSpan.FromSeconds(4));
        Assert.Equal(session.SessionId, home.Services.Sessions.Current?.SessionId);
        Assert.True(home.Services.Sessions.Current!.ExpiresUtc > session.ExpiresUtc);

        // With wait: true the second PC does not fail. It queues, and the message names the device
        // holding the seat.
        Assert.Contains("'Laptop' is using Home", await second.Supervisor.ConnectAsync("Home", wait: true));
        Assert.Equal((ConnectionPhase.Queued, "Laptop"), ((await second.StatusAsync()).Phase, (await second.StatusAsync()).ActiveElsewhere));

        // A rename just before the disconnect is kept.
        first.Pairing.Rename("Home", "Flat");
        // Disconnecting by the new name shows the rename took effect at once, and the assertions
        // below show it is also kept in the store.
        await first.Supervisor.DisconnectAsync("Flat");
        // Once the first PC lets go, the queued second PC is expected to take over the seat and
        // reach Tunnelled without another call.
        await TestHost.WaitForAsync(async () => (await second.StatusAsync()).Phase == ConnectionPhase.Tunnelled, "the seat handed over");
        Assert.Equal((ConnectionPhase.Off, "Flat", "Flat"), ((await first.StatusAsync()).Phase, (await first.StatusAsync()).HomeName, first.Store.Load().Homes[0].Name));
        // Disconnecting removes the first PC's tunnel service entirely instead of just stopping
        // it.
        Assert.Equal(TunnelServiceState.NotInstalled, await first.WireGuard.GetStateAsync(paired.TunnelName));
        Assert.Equal("Desktop", home.Services.Sessions.Current?.DeviceName);
    }

    [Fact]
    public async Task Verify_IsVerifiedWhenTrafficLeavesFromHomeAndUnprotectedWhenItLeavesElsewhere()
    {
        using var echo = new IpEcho(Elsewhere);
        await using var home = await ClientTestHome.StartAsync();
        await using var pc = new ClientTestPc();
        var paired = await pc.Pairing.PairAsync(home.NewCode(), "Laptop", null);
        await pc.Supervisor.ConnectAsync(paired.Id, wait: false);
        var manager = pc.Supervisor.Manager(paired.Id)!;

        // Through the tunnel the services now see the home's address.
        echo.Answer(null);
        var verified = await manager.VerifyAsync();
        Assert.Equal((VerificationOutcome.Verified, IPAddress.Parse(Elsewhere), IPAddress.Loopback), (verified.Outcome, verified.NormalPublicIp, verified.TunnelPublicIp));

        // When the services report Elsewhere for tunnelled traffic too, the traffic seems to leave
        // from the normal address, so the outcome is Unprotected.
        echo.Answer(Elsewhere);
        Assert.Equal(VerificationOutcome.Unprotected, (await manager.VerifyAsync()).Outcome);

        await pc.Supervisor.DisconnectAllAsync();
        Assert.Equal(ConnectionPhase.Off, (await pc.StatusAsync()).Phase);
        // A manager whose connection is Off throws on VerifyAsync instead of probing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.VerifyAsync());
    }
}
