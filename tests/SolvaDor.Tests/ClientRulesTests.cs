/*
 * Unit tests, with no processes, of three client rules: how IP verification weighs its evidence,
 * what the diagnostics report leaves out, and when an update check offers a release. Seen builds
 * one observation per address, named service0, service1 and so on, where a null address stands for
 * a service that gave no answer.
 */
using System.Net;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.WireGuard;
using Xunit;

namespace SolvaDor.Tests;

public class ClientRulesTests
{
    static readonly IPAddress Home = IPAddress.Loopback;
    static readonly TimeSpan Fresh = TimeSpan.FromSeconds(5);

    static PublicIpObservation[] Seen(params IPAddress?[] addresses) =>
        addresses.Select((a, i) => new PublicIpObservation("service" + i, a)).ToArray();

    [Fact]
    public void IpVerification_DecidesByHandshakeThenConsensusThenHomeIpThenNormalIp()
    {
        var other = IPAddress.IPv6Loopback;
        // The arguments are the handshake age, the services' observations, the home's addresses
        // and this PC's own address without the tunnel; a fresh handshake, agreeing services and
        // an own address that differs give Verified.
        Assert.Equal(VerificationOutcome.Verified, IpVerification.Evaluate(Fresh, Seen(Home, Home), [Home], other).Outcome);
        // A stale handshake outweighs agreeing services.
        Assert.Equal(VerificationOutcome.Unprotected, IpVerification.Evaluate(TimeSpan.FromMinutes(4), Seen(Home, Home), [Home], other).Outcome);
        // One service gave no answer, so there is no agreement and the result is Inconclusive even
        // though the other service saw the home.
        Assert.Equal(VerificationOutcome.Inconclusive, IpVerification.Evaluate(Fresh, Seen(Home, null), [Home], other).Outcome);
        // With an empty list of home addresses there is nothing to match the observations against.
        Assert.Equal(VerificationOutcome.Inconclusive, IpVerification.Evaluate(Fresh, Seen(Home, Home), [], other).Outcome);
        var elsewhere = IpVerification.Evaluate(Fresh, Seen(other, other), [Home], Home);
        // The services agree on an address that is not the home's, so the tunnel is Unprotected
        // and the agreed address is reported as the tunnel's public IP.
        Assert.Equal((VerificationOutcome.Unprotected, other), (elsewhere.Outcome, elsewhere.TunnelPublicIp));
        // On the home network itself the match proves nothing.
        Assert.Equal(VerificationOutcome.Inconclusive, IpVerification.Evaluate(Fresh, Seen(Home, Home), [Home], Home).Outcome);
    }

    [Fact]
    public void Diagnostics_ShowTheStateButNoKeySecretOrCode()
    {
        var store = new ClientStateStore(Directory.CreateTempSubdirectory("solvador-client-").FullName);
        var home = AppRoutingTests.AddHome(store, "Cabin");
        var code = new PairingCode("127.0.0.1", 51821, new string('A', 64), PairingCode.NewSecret()).Encode();
        var server = new ServerCode("127.0.0.1", 8443, new string('B', 64)).Encode();
        var peer = new WgPeerStatus(home.Bundle.HostPublicKey, "127.0.0.1:51820", ["0.0.0.0/0"], DateTimeOffset.UtcNow, 10, 20, 25);
        var apps = new AppsView(false, false, "none", false, "no driver", [], null);

        // The report is built from a saved home shown offline, a WireGuard interface status
        // carrying its peer, and one history entry whose text holds both encoded codes.
        string text = ClientDiagnostics.Build(new DiagnosticsInput("1.2.3", DateTimeOffset.UtcNow, null, false, TimeSpan.Zero,
            store.Load(), apps, [ClientPairingService.OfflineStatus(home, null)],
            new Dictionary<string, WgInterfaceStatus> { [home.TunnelName] = new(home.Bundle.ClientPublicKey, 0, [peer]) },
            [], [new ClientHistoryEntry(DateTimeOffset.UtcNow, $"Pairing with {code} on {server}")]));

        Assert.Contains("Cabin", text);
        Assert.Contains("10.50.0.2/24", text);
        // Codes inside history messages are replaced by a placeholder rather than dropped, so the
        // rest of the message stays readable.
        Assert.Contains("[code removed] on [code removed]", text);
        // Both public keys, both protected keys, both encoded codes and the two code prefixes must
        // all be absent from the report.
        foreach (var secret in new[] { home.Bundle.HostPublicKey, home.Bundle.ClientPublicKey, home.ProtectedPrivateKey, home.ProtectedSigningKey, code, server, "pvpn1:", "pvc1:" })
        {
            Assert.DoesNotContain(secret, text);
        }
    }

    [Fact]
    public void UpdateCheck_OffersOnlyANewerReadableRelease()
    {
        const string Latest = """{"version":"1.3.0","url":"https://updates.example/solvador-1.3.0.msi","sha256":"ab"}""";
        Assert.Equal(new ReleaseInfo("1.3.0", "https://updates.example/solvador-1.3.0.msi", "ab"), UpdateCheck.Newer(Latest, new Version(1, 2, 9, 0)));
        // Running 1.3 gets nothing for 1.3.0, so a release equal to the running version is not
        // offered.
        Assert.Null(UpdateCheck.Newer(Latest, new Version(1, 3)));
        // A body that is not the expected JSON yields null rather than an error, even against
        // version 0.0.
        Assert.Null(UpdateCheck.Newer("<html>not found</html>", new Version(0, 0)));
    }
}
