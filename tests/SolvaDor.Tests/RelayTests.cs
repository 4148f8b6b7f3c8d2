/*
 * Sets up a home agent whose relayed requests go to a running control API, and a device agent that
 * reaches the home only through a ConnectServer instance. The tests check that an invite decoded
 * on the device lets it pair and acquire a session over the relay. They check that a malformed
 * body still gets a sealed 400, and that an envelope sealed to another key gets no answer and is
 * logged. They also check that a request to an unconnected device fails with the server's
 * HostOffline error.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;
using SolvaDor.Host.Api;
using SolvaDor.Host.Core;
using SolvaDor.Stubs.ConnectServer;
using Xunit;

namespace SolvaDor.Tests;

/// <summary>
/// A home with its control API and its agent answering relayed requests as HostWorker sets it up,
/// and a device that reaches it only through the stand-in server.
/// </summary>
public sealed class RelayTests : IAsyncLifetime
{
    private readonly HostTestBed host;
    /// <summary>
    /// These fields are assigned in InitializeAsync, which is why they start as null!.
    /// </summary>
    private ConnectServer server = null!;
    private X509Certificate2 certificate = null!;
    private WebApplication app = null!;
    private AgentBed home = null!;
    private AgentBed device = null!;
    private RelayedControlHandler relayed = null!;
    /// <summary>
    /// The home's signing public key, captured in the AgentBed callback so that the invite and
    /// sealing tests can target it.
    /// </summary>
    private string homeKey = null!;

    public RelayTests()
    {
        StubEnvironment.Use();
        host = new HostTestBed();
    }

    public async Task InitializeAsync()
    {
        server = ConnectServer.Start();
        // The certificate is loaded from the host's stored settings and given to the control
        // server for TLS.
        certificate = HostSetup.LoadCertificate(host.Services.Repository.Read(s => s));
        app = ControlServer.Build(host.Services, new ControlServerOptions(IPAddress.Loopback, host.ControlPort, certificate));
        await app.StartAsync();
        // The callback loads or creates the home's key and exports the private key once. It then
        // installs a RelayedControlHandler that answers with that identity and with the control
        // port and certificate pin read from the repository.
        home = new AgentBed(server.Code, DeviceKind.Host, bed =>
        {
            using var key = bed.Settings.LoadOrCreateKey();
            var identity = (key.ExportPrivateKey(), key.PublicKey);
            homeKey = key.PublicKey;
            relayed = new RelayedControlHandler(() => identity,
                () => host.Services.Repository.Read(s => (s.ControlPort, s.TlsCertificatePin)),
                m => { lock (bed.Log) bed.Log.Add(m); });
            bed.Agent.RequestHandler = relayed.HandleAsync;
        });
        device = new AgentBed(server.Code);
        // Both agents must be online before any test sends through the server.
        await home.OnlineAsync();
        await device.OnlineAsync();
    }

    public async Task DisposeAsync()
    {
        // Disposal runs roughly in reverse of setup: agents first, then the handler, the app, the
        // certificate and the host, and the server last.
        device.Dispose();
        home.Dispose();
        relayed.Dispose();
        await app.DisposeAsync();
        certificate.Dispose();
        host.Dispose();
        await server.DisposeAsync();
    }

    [Fact]
    public async Task Invite_pairs_through_the_relay_and_the_signed_acquire_is_granted()
    {
        // As HostWorker.CreateInvite: the server code, the home's key and a pairing code.
        ServerCode.TryParse(home.Settings.Load().ServerCode, out var serverCode);
        // The invite bundles the server code, the home's public key and a fresh pairing code named
        // Phone. Parsing it back yields the host device id and key that the route needs.
        var invite = new InviteCode(serverCode, homeKey, host.Services.Pairing.CreateCode("Phone").Code).Encode();
        Assert.True(InviteCode.TryParse(invite, out var parsed));
        var route = new RelayRoute(parsed!.HostDeviceId, parsed.HostKey);
        // ControlClient sends through the device agent's RequestAsync and uses the agent's clock
        // offset.
        var control = new ControlClient(TimeProvider.System, relay: device.Agent.RequestAsync, clockOffset: () => device.Agent.ClockOffset);
        var key = DeviceSigningKey.Generate();

        Assert.True(PairingCode.TryParse(parsed.PairingCode, out var pairing));

        // Pairing uses only the secret from the pairing code. The name passed here is ignored, and
        // the host keeps Phone, as checked below.
        var paired = await control.PairViaRelayAsync(route, HostTestBed.NewDevice(pairing.Secret, "Ignored", key));
        // The route carries the signed acquire over the relay. The .invalid host name cannot
        // resolve, so no direct connection is made.
        await control.AcquireAsync(new ControlTarget("relay.invalid", 443, "", paired.DeviceId, key, route));

        Assert.Equal(("Phone", paired.DeviceId), (host.Services.Devices.List().Single().Name, host.Services.Sessions.Current?.DeviceId));

        // A body that is not base64 still gets a sealed answer: 400.
        var (envelope, session) = RelaySeal.SealRequest(homeKey, JsonSerializer.SerializeToUtf8Bytes(
            new RelayedHttpRequest("POST", "/v1/session/release", [], "not base64!"), ConnectProtocol.Json));
        using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The home's device id addresses the agent. The envelope goes out as base64, and the
        // answer returns as base64 that only this session's key opens.
        var answer = await device.Agent.RequestAsync(home.Agent.Status.DeviceId!, Convert.ToBase64String(envelope), patience.Token);
        var response = JsonSerializer.Deserialize<RelayedHttpResponse>(
            RelaySeal.OpenResponse(session, Convert.FromBase64String(answer)), ConnectProtocol.Json);
        Assert.Equal(400, response!.Status);
    }

    [Fact]
    public async Task A_request_sealed_for_another_home_is_ignored()
    {
        using var other = DeviceSigningKey.Generate();
        // The envelope is sealed to a key other than the home's, so the home cannot open it.
        var (envelope, _) = RelaySeal.SealRequest(other.PublicKey, "{}"u8);
        using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        // No reply arrives, so the request runs until the one-second token cancels it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            device.Agent.RequestAsync(home.Agent.Status.DeviceId!, Convert.ToBase64String(envelope), patience.Token));

        // The home logs the refusal, and the log is read under its lock.
        await TestHost.WaitForAsync(() => { lock (home.Log) return Task.FromResult(home.Log.Any(m => m.Contains("not sealed for this home"))); });
    }

    [Fact]
    public async Task A_request_for_a_device_that_is_not_connected_fails_with_the_server_error()
    {
        // This id belongs to no connected device, so the server's offline error surfaces as an
        // HttpRequestException.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            device.Agent.RequestAsync(new string('0', 32), "e30=", CancellationToken.None));

        Assert.Contains(ConnectErrors.HostOffline, error.Message);
    }
}
