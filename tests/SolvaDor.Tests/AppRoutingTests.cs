using System.Net;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Crypto;
using SolvaDor.Core.Profiles;
using Xunit;

namespace SolvaDor.Tests;

public class AppRoutingTests
{
    const string Game = @"C:\Games\Game.exe";

    readonly ClientStateStore store = new(Directory.CreateTempSubdirectory("solvador-client-").FullName);
    readonly List<ProcessInfo> processes = [new(10, 1, 100, Game), new(11, 10, 200, @"C:\Games\Helper.exe"), new(12, 1, 100, @"C:\Other.exe")];
    readonly List<ConnectedHome> connected = [];
    readonly List<LeakGuardPlan> guarded = [];
    readonly Engine engine = new();
    readonly List<IPAddress?> dns = [];
    readonly AppRuleService rules;
    readonly AppRoutingCoordinator coordinator;
    readonly HomeProfile home;

    public AppRoutingTests()
    {
        rules = new AppRuleService(store, TimeProvider.System);
        home = AddHome(store, "Home");
        coordinator = new AppRoutingCoordinator(store, new Snapshot(processes), new Guard(guarded), engine, () => connected,
            _ => 7, _ => { }, server => { dns.Add(server); return Task.CompletedTask; });
    }

    [Fact]
    public void PerApplication_RoutesTheRuleAndItsChildrenThroughTheHomeAndItsDns()
    {
        rules.Add(Game, null, includeChildProcesses: true);
        rules.SetRoutingMode(RoutingMode.PerApplication);
        rules.SetDnsViaHome(true);
        connected.Add(Connected(home));

        coordinator.Step();

        var plan = Assert.Single(engine.Plans);
        Assert.Equal(new AppRouteTarget(Game, true, IPAddress.Parse("10.50.0.2")), Assert.Single(plan.Apps));
        Assert.Equal([10, 11], plan.Processes.Select(p => p.Pid).Order());
        Assert.Equal(IPAddress.Parse("10.50.0.1"), Assert.Single(dns));
        var app = Assert.Single(coordinator.View.Apps);
        Assert.Equal((AppRouteState.Routed, "Home", "Game"), (app.Route, app.Via, app.DisplayName));
        Assert.Equal([@"C:\Games\Helper.exe"], app.ChildExecutables);
        Assert.Equal("Home", coordinator.View.DnsHome);
    }

    [Fact]
    public void ConnectionLock_BlocksWithoutAHomeThenAllowsOnlyTheTunnelThenTurnsOff()
    {
        rules.Add(Game, "Game", includeChildProcesses: false);
        rules.SetConnectionLock(true);

        coordinator.Step();
        Assert.Equal([Game], guarded[^1].ExecutablePaths);
        Assert.Empty(guarded[^1].TunnelLuids);
        Assert.Equal(AppRouteState.Blocked, Assert.Single(coordinator.View.Apps).Route);

        connected.Add(Connected(home));
        coordinator.Step();
        Assert.Equal([7UL], guarded[^1].TunnelLuids);
        Assert.Equal(AppRouteState.Routed, Assert.Single(coordinator.View.Apps).Route);

        rules.SetConnectionLock(false);
        coordinator.Step();
        Assert.True(guarded[^1].IsOff);
        Assert.False(coordinator.View.LockEnforced);
        Assert.Equal(3, guarded.Count);
    }

    [Fact]
    public void Launch_IsRefusedWhenItsHomeIsNotConnectedOrOutsidePerApplicationMode()
    {
        var outside = Assert.Throws<InvalidOperationException>(() => coordinator.RegisterLaunch(10, "Home"));
        Assert.Contains("per-application", outside.Message);

        rules.SetRoutingMode(RoutingMode.PerApplication);
        var error = Assert.Throws<InvalidOperationException>(() => coordinator.RegisterLaunch(10, "home"));
        Assert.Equal("Home is not connected.", error.Message);
        Assert.Throws<ArgumentException>(() => coordinator.RegisterLaunch(10, "Elsewhere"));

        // A snapshot that lists a pid twice still lets the launch through to its route.
        processes.Add(processes[2]);
        connected.Add(Connected(home));
        coordinator.RegisterLaunch(12, "Home");
        Assert.Equal(12, Assert.Single(engine.Plans[^1].Processes).Pid);
    }

    internal static HomeProfile AddHome(ClientStateStore store, string name)
    {
        var id = Guid.NewGuid().ToString("N");
        var profile = new HomeProfile
        {
            Id = id, Name = name, DeviceId = "device", DeviceName = "Laptop", TunnelName = "solvador-" + id[..8],
            Bundle = new ClientBundle
            {
                DeviceName = "Laptop", ClientPublicKey = WireGuardKeyPair.Generate().PublicKey, ClientAddress = "10.50.0.2/24",
                HostTunnelAddress = "10.50.0.1", HostPublicKey = WireGuardKeyPair.Generate().PublicKey, EndpointHost = "127.0.0.1", EndpointPort = 51820,
            },
            ProtectedPrivateKey = "sealed-wireguard-key", ProtectedSigningKey = "sealed-signing-key", ControlHost = "127.0.0.1", ControlPort = 51821,
            CertificatePin = new string('A', 64),
        };
        store.Update(s => s.Homes.Add(profile));
        return profile;
    }

    static ConnectedHome Connected(HomeProfile h) =>
        new(h.Id, h.Name, h.TunnelName, IPAddress.Parse("10.50.0.2"), IPAddress.Parse("10.50.0.1"));

    sealed class Snapshot(List<ProcessInfo> list) : IProcessSnapshotProvider
    {
        public IReadOnlyList<ProcessInfo> Take() => list.ToList();
    }

    sealed class Guard(List<LeakGuardPlan> applied) : ILeakGuard
    {
        public void Apply(LeakGuardPlan plan) => applied.Add(plan);
    }

    sealed class Engine : IAppRoutingEngine
    {
        public List<AppRoutingPlan> Plans { get; } = [];
        public string Name => "test";
        public bool IsAvailable => true;
        public string? UnavailableReason => null;
        public void Apply(AppRoutingPlan plan) => Plans.Add(plan);
        public void Clear() { }
    }
}
