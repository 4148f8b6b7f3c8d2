/*
 * Drives the host's control API end to end inside the test process. A HostTestBed initialises host
 * state in a temporary directory and wires HostServices to a hand-moved clock and an in-memory
 * WireGuard peer set. Each test then starts a ControlServer on loopback over those services. Admin
 * commands go straight to HostAdminHandler as pipe requests, while a ControlClient pairs and holds
 * sessions over HTTPS pinned to the host certificate. Tests check the peer set, session, device
 * records and event log directly, and move the clock or restart the services to reach expiry and
 * restore.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using SolvaDor.Core.Control;
using SolvaDor.Core.Crypto;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Api;
using SolvaDor.Host.Core;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>A clock the tests move by hand.</summary>
internal sealed class HostTestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Every component built on this clock sees only Now, so time stands still between Advance
    /// calls and expiry happens exactly when a test moves it; Now starts at the real time of
    /// construction.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
    public void Advance(TimeSpan by) => Now += by;
}

/// <summary>The WireGuard peer list as a set of keys.</summary>
internal sealed class HostTestGate : IPeerGate
{
    public HashSet<string> Peers { get; } = [];
    /// <summary>
    /// The address is ignored and each operation locks the set; adding a key already present or
    /// removing an absent one leaves the set unchanged.
    /// </summary>
    public Task AllowAsync(string publicKey, string address, CancellationToken cancellationToken = default) { lock (Peers) Peers.Add(publicKey); return Task.CompletedTask; }
    public Task DenyAsync(string publicKey, CancellationToken cancellationToken = default) { lock (Peers) Peers.Remove(publicKey); return Task.CompletedTask; }
    /// <summary>
    /// Returns a copy taken under the lock, so the caller's list does not follow later grants or
    /// denials.
    /// </summary>
    public Task<IReadOnlyList<string>> ListAsync(CancellationToken cancellationToken = default) { lock (Peers) return Task.FromResult<IReadOnlyList<string>>(Peers.ToList()); }
    /// <summary>
    /// Always reports no status for any peer.
    /// </summary>
    public Task<WgPeerStatus?> GetPeerAsync(string publicKey, CancellationToken cancellationToken = default) => Task.FromResult<WgPeerStatus?>(null);
}

/// <summary>An initialised host in its own directory, with its services and admin handler.</summary>
internal sealed class HostTestBed : IDisposable
{
    /// <summary>
    /// A fresh name per test bed, so beds do not share state files.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "solvador-host-" + Guid.NewGuid().ToString("N"));
    public HostTestClock Clock { get; } = new();
    public HostTestGate Gate { get; } = new();
    public HostStateStore Store { get; }
    public HostServices Services { get; private set; }
    public HostAdminHandler Admin { get; private set; }
    public int ControlPort { get; }

    public HostTestBed()
    {
        // The secrets in the state are sealed with keys under the data root.
        StubEnvironment.Use();
        ControlPort = TestHost.FreePort();
        Store = new HostStateStore(Directory, secureDirectory: false);
        HostSetup.Init(Store, new HostInitOptions("127.0.0.1", ControlPort: ControlPort, ClientDns: ["127.0.0.1"]), force: false);
        (Services, Admin) = Open();
    }

    /// <summary>Stops and starts the services over the same files, as a service restart does.</summary>
    public void Restart()
    {
        // Only the in-memory services are rebuilt: Store, Gate and Clock are the same objects, so
        // files, granted peers and the current time survive the restart.
        Services.Dispose();
        (Services, Admin) = Open();
    }

    private (HostServices, HostAdminHandler) Open()
    {
        // The services share the bed's gate and clock, so tests see grants in Gate.Peers and
        // control time through Clock.
        var services = new HostServices(Store, Gate, new HostEventLog(Store.EventLogPath), Clock);
        // An installation with neither path set, so the admin handler has no WireGuard to drive.
        var tunnel = new WireGuardTunnelService(new SolvaDor.Core.Processes.ProcessRunner(), new WireGuardInstallation(null, null));
        return (services, new HostAdminHandler(services, tunnel, Gate));
    }

    /// <summary>
    /// Names become request fields; a name given twice makes ToDictionary throw before the handler
    /// runs.
    /// </summary>
    public async Task<PipeResponse> AdminAsync(string command, params (string Name, string Value)[] args) =>
        await Admin.HandleAsync(new PipeRequest(command, args.ToDictionary(a => a.Name, a => a.Value)), CancellationToken.None);

    /// <summary>The parts of a pvpn1: code a device reads.</summary>
    public static (string Host, int Port, string Pin, string Secret) Decode(string code)
    {
        // Fails the test rather than returning defaults when the code does not parse.
        Assert.True(PairingCode.TryParse(code, out var parsed));
        return (parsed.Host, parsed.Port, parsed.CertificatePin, parsed.Secret);
    }

    /// <summary>
    /// Each call draws a new WireGuard key pair, while the signing key is the caller's so it can
    /// later sign control requests.
    /// </summary>
    public static PairRequest NewDevice(string secret, string name, DeviceSigningKey key) =>
        new(secret, name, WireGuardKeyPair.Generate().PublicKey, key.PublicKey);

    public void Dispose()
    {
        Services.Dispose();
        // Only IOException is swallowed, so a file still held open does not fail cleanup.
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}

/// <summary>
/// xUnit makes a new instance per test, so every test gets its own bed, clock, server and
/// certificate; InitializeAsync runs after the constructor and DisposeAsync after the test.
/// </summary>
public sealed class HostControlTests : IAsyncLifetime
{
    private readonly HostTestBed host = new();
    private readonly ControlClient client;
    private X509Certificate2 certificate = null!;
    private WebApplication app = null!;

    /// <summary>
    /// The client signs with the bed's clock, so request timestamps follow Advance just as the
    /// server's checks do.
    /// </summary>
    public HostControlTests() => client = new ControlClient(host.Clock);

    public async Task InitializeAsync()
    {
        // The certificate comes from a snapshot of the whole host state and must exist before
        // Build, since clients accept the server only if it matches the pin in the pairing code.
        certificate = HostSetup.LoadCertificate(host.Services.Repository.Read(s => s));
        app = ControlServer.Build(host.Services, new ControlServerOptions(IPAddress.Loopback, host.ControlPort, certificate));
        await app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The server stops before the certificate it serves is disposed and before the bed deletes
        // the directory its services write to.
        await app.DisposeAsync();
        certificate.Dispose();
        host.Dispose();
    }

    /// <summary>The admin creates a code on the pipe; the device pairs with it over HTTPS.</summary>
    private async Task<ControlTarget> PairAsync(string? adminName, string deviceName)
    {
        // With no admin name the pair command gets no arguments and the device's own name is kept,
        // which the revoke of Second in the seat test relies on.
        var args = adminName is null ? [] : new[] { ("name", adminName) };
        var code = (await host.AdminAsync("pair", args)).GetField("code")!;
        var (hostName, port, pin, secret) = HostTestBed.Decode(code);
        var key = DeviceSigningKey.Generate();
        var paired = await client.PairAsync(hostName, port, pin, HostTestBed.NewDevice(secret, deviceName, key));
        // Holds everything later calls need: where to connect, the pin, the assigned ID and the
        // key that signs requests.
        return new ControlTarget(hostName, port, pin, paired.DeviceId, key);
    }

    [Fact]
    public async Task Device_pairs_then_acquires_heartbeats_and_releases()
    {
        var code = (await host.AdminAsync("pair", ("name", "Laptop"))).GetField("code")!;
        var (hostName, port, pin, secret) = HostTestBed.Decode(code);
        var key = DeviceSigningKey.Generate();
        // The admin's name wins over the one the device sends; the record checked below is named
        // Laptop.
        var request = HostTestBed.NewDevice(secret, "Ignored", key);

        var paired = await client.PairAsync(hostName, port, pin, request);

        var device = Assert.Single(host.Services.Devices.List());
        Assert.Equal(("Laptop", paired.DeviceId, request.WireGuardPublicKey), (device.Name, device.Id, device.WireGuardPublicKey));
        var state = host.Services.Repository.Read(s => s);
        Assert.Equal(state.PublicKey, paired.Bundle.HostPublicKey);
        // The client address is the device's pool address with the subnet's prefix, so the device
        // sits in the host's subnet but not on the host's own address.
        Assert.Equal($"{device.Address}/{state.SubnetNetwork.PrefixLength}", paired.Bundle.ClientAddress);
        Assert.NotEqual(state.HostAddress.ToString(), device.Address);
        Assert.Contains(host.Services.Events.ReadRecent(10), e => e.Type == HostEventType.DevicePaired && e.DeviceId == device.Id);

        // The code is spent.
        var reused = await Assert.ThrowsAsync<ControlException>(() => client.PairAsync(hostName, port, pin, request));
        // Sending the same request with the same secret again fails, so a code pairs only once.
        Assert.Equal((HttpStatusCode.Forbidden, "pairing_invalid"), (reused.Status, reused.Error.Code));

        var target = new ControlTarget(hostName, port, pin, paired.DeviceId, key);
        var grant = await client.AcquireAsync(target);
        Assert.Contains(request.WireGuardPublicKey, host.Gate.Peers);
        // The connect time equals the clock's value exactly, since the clock does not move during
        // the call.
        Assert.Equal(host.Clock.Now, host.Services.Devices.Find("Laptop").LastConnectedUtc);

        host.Clock.Advance(TimeSpan.FromSeconds(30));
        var renewed = await client.HeartbeatAsync(target, grant.SessionId);
        // The lease runs 60 seconds from the last heartbeat: acquire at T, heartbeat at T+30,
        // expiry at T+90.
        Assert.Equal(host.Clock.Now + TimeSpan.FromSeconds(60), renewed.ExpiresUtc);

        await client.ReleaseAsync(target, grant.SessionId);
        Assert.Null(host.Services.Sessions.Current);
        // Release both ends the session and removes the device's key from the peer list.
        Assert.Empty(host.Gate.Peers);
    }

    [Fact]
    public async Task One_seat_a_reconnect_and_disabled_or_revoked_refused()
    {
        var first = await PairAsync("First", "x");
        var second = await PairAsync(null, "Second");
        var held = await client.AcquireAsync(first);

        var busy = await Assert.ThrowsAsync<ControlException>(() => client.AcquireAsync(second));
        // The refusal names the holder by the admin's name First, not the device's x.
        Assert.Equal((HttpStatusCode.Conflict, "session_busy", "First"), (busy.Status, busy.Error.Code, busy.Error.ActiveDeviceName));

        // The holder reconnecting gets a new session; the old one no longer heartbeats.
        var again = await client.AcquireAsync(first);
        Assert.NotEqual(held.SessionId, again.SessionId);
        var lost = await Assert.ThrowsAsync<ControlException>(() => client.HeartbeatAsync(first, held.SessionId));
        // The replaced session ID gets 410 Gone, not a 403.
        Assert.Equal(HttpStatusCode.Gone, lost.Status);

        await host.AdminAsync("disable", ("device", "First"));
        // Disabling the holder ends its session at once.
        Assert.Null(host.Services.Sessions.Current);
        await host.AdminAsync("revoke", ("device", "Second"));
        foreach (var target in new[] { first, second })
        {
            var refused = await Assert.ThrowsAsync<ControlException>(() => client.AcquireAsync(target));
            // A revoked device is refused with the same code as a disabled one.
            Assert.Equal((HttpStatusCode.Forbidden, "device_disabled"), (refused.Status, refused.Error.Code));
        }
        Assert.Empty(host.Gate.Peers);
    }

    [Fact]
    public async Task Lease_expires_and_a_restart_restores_or_reaps_the_seat()
    {
        var first = await PairAsync("First", "x");
        var second = await PairAsync("Second", "x");
        await client.AcquireAsync(first);

        // No heartbeat for a lease: the seat is reaped and the other device gets it.
        host.Clock.Advance(TimeSpan.FromSeconds(61));
        // The 61 seconds pass the 60-second lease; the sweep here applies the expiry.
        await host.Services.Sessions.CollectExpiredAsync();
        Assert.Null(host.Services.Sessions.Current);
        Assert.Contains(host.Services.Events.ReadRecent(5), e => e.Type == HostEventType.SessionExpired);
        var grant = await client.AcquireAsync(second);

        host.Restart();
        // A stray key stands for a peer left over in WireGuard; after restore only the current
        // holder's key may remain.
        host.Gate.Peers.Add(WireGuardKeyPair.Generate().PublicKey);
        await host.Services.Sessions.RestoreAsync();
        // No time has passed since the grant, so the restored session keeps its ID.
        Assert.Equal(grant.SessionId, host.Services.Sessions.Current?.SessionId);
        Assert.Equal(new[] { host.Services.Devices.Find("Second").WireGuardPublicKey }, host.Gate.Peers);

        // Five minutes is far past the lease, so this restore finds the saved session expired,
        // drops it and clears the peers.
        host.Clock.Advance(TimeSpan.FromMinutes(5));
        host.Restart();
        await host.Services.Sessions.RestoreAsync();
        Assert.Null(host.Services.Sessions.Current);
        Assert.Empty(host.Gate.Peers);
    }

    [Fact]
    public async Task Bad_secrets_replays_and_skewed_clocks_are_refused_and_block_the_address()
    {
        var key = DeviceSigningKey.Generate();
        var code = (await host.AdminAsync("pair")).GetField("code")!;
        var (hostName, port, pin, secret) = HostTestBed.Decode(code);

        // A code older than 15 minutes is refused.
        host.Clock.Advance(PairingService.Lifetime);
        // At exactly PairingService.Lifetime after creation the code already counts as expired.
        var expired = await Assert.ThrowsAsync<ControlException>(() =>
            client.PairAsync(hostName, port, pin, HostTestBed.NewDevice(secret, "Phone", key)));
        Assert.Equal((HttpStatusCode.Forbidden, "pairing_invalid"), (expired.Status, expired.Error.Code));

        await Assert.ThrowsAsync<ControlException>(() =>
            client.PairAsync(hostName, port, pin, HostTestBed.NewDevice("not-the-secret", "Phone", key)));
        // Failed pairings are logged with the remote address.
        Assert.Contains(host.Services.Events.ReadRecent(5), e => e.Type == HostEventType.PairingFailed && e.RemoteAddress == "127.0.0.1");

        // A client on IPv6 is counted under its whole address.
        int v6Port = TestHost.FreePort();
        // A second server on the IPv6 loopback over the same services and certificate, disposed
        // once its one failed attempt is made.
        await using (var v6 = ControlServer.Build(host.Services, new ControlServerOptions(IPAddress.IPv6Loopback, v6Port, certificate)))
        {
            await v6.StartAsync();
            await Assert.ThrowsAsync<ControlException>(() =>
                client.PairAsync("::1", v6Port, pin, HostTestBed.NewDevice("not-the-secret", "Phone", key)));
        }
        Assert.Equal("::1", host.Services.Events.ReadRecent(1).Single().RemoteAddress);

        var target = await PairAsync("Phone", "x");
        // A raw client that trusts the server only if its certificate matches the pin, so the test
        // can resend byte-identical signed requests.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => CertificatePins.Matches(pin, cert!.GetRawCertData()) },
        })
        { BaseAddress = new Uri($"https://127.0.0.1:{port}") };
        byte[] body = Encoding.UTF8.GetBytes("{}");
        // The signature headers are made once, at one fixed time, so both sends below carry the
        // same signature.
        var headers = RequestSigning.CreateHeaders(target.SigningKey, target.DeviceId, "POST", "/v1/session/acquire", body, host.Clock.Now);
        async Task<HttpStatusCode> SendCapturedAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/session/acquire") { Content = new ByteArrayContent(body) };
            foreach (var (name, value) in headers) request.Headers.Add(name, value);
            using var response = await http.SendAsync(request);
            return response.StatusCode;
        }
        Assert.Equal(HttpStatusCode.OK, await SendCapturedAsync());
        // The identical second request is a replay and gets 401 although its signature and time
        // are valid.
        Assert.Equal(HttpStatusCode.Unauthorized, await SendCapturedAsync());

        // This client stamps requests five minutes ahead of the shared clock, outside what the
        // server accepts.
        var skewed = new ControlClient(host.Clock, clockOffset: () => TimeSpan.FromMinutes(5));
        for (int failure = 3; failure < 10; failure++)
        {
            var refused = await Assert.ThrowsAsync<ControlException>(() => skewed.AcquireAsync(target));
            Assert.Equal("unauthorized", refused.Error.Code);
        }

        // Ten failures from one address: even a correct request is turned away now.
        var blocked = await Assert.ThrowsAsync<ControlException>(() => client.AcquireAsync(target));
        // With ten failures recorded, even a correctly signed request from that address is
        // answered 429.
        Assert.Equal((HttpStatusCode.TooManyRequests, "Too many failed attempts. Try again later."), (blocked.Status, blocked.Error.Message));
    }
}
