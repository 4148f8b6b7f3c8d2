/*
 * Tests two ways of pairing a client with a home: a pairing code used directly against an
 * in-process test home, and an invite that first hands the client its server code and then carries
 * the pairing through a relay to the home's control API. The direct test checks the stored home
 * against the home's own device record, keeps the private key out of the plain state file and
 * checks name handling on pairing and rename. The invite test checks which device the relayed
 * request was addressed to and which relay details the paired home keeps.
 */
using System.Security.Cryptography;
using SolvaDor.Client.Core;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;
using SolvaDor.Core.Crypto;
using SolvaDor.Host.Core;
using Xunit;

namespace SolvaDor.Tests;

public class ClientPairingTests
{
    [Fact]
    public async Task PairingCode_PairsDirectlyWithNewKeysKeptProtected()
    {
        await using var home = await ClientTestHome.StartAsync();
        await using var pc = new ClientTestPc();

        // The home name is passed with surrounding spaces, and the stored name asserted below is
        // "Cabin", so pairing trims it.
        var paired = await pc.Pairing.PairAsync(home.NewCode(), "Laptop", " Cabin ");

        var device = home.Services.Devices.Find("Laptop");
        var stored = Assert.Single(pc.Store.Load().Homes);
        Assert.Equal((paired.Id, "Cabin", device.Id), (stored.Id, stored.Name, stored.DeviceId));
        // The stored private key is compared by its derived public half against what the home
        // registered, so only a matching key pair passes.
        Assert.Equal(device.WireGuardPublicKey, WireGuardKeyPair.FromPrivateKey(stored.UnprotectPrivateKey()).PublicKey);
        Assert.Equal(device.SigningPublicKey, stored.SigningKey().PublicKey);
        // The state file's raw text must not hold the unprotected private key, so the key is only
        // ever written in protected form.
        Assert.DoesNotContain(stored.UnprotectPrivateKey(), File.ReadAllText(pc.Store.StatePath));
        Assert.Equal("Cabin (127.0.0.1:51820) as 'Laptop'", ClientPairingService.Describe(stored));

        await Assert.ThrowsAsync<ArgumentException>(() => pc.Pairing.PairAsync("pvc1:not-a-pairing-code", "Laptop", null));
        // The home is looked up as "cabin" while stored as "Cabin", so Rename matches names
        // without regard to case.
        pc.Pairing.Rename("cabin", "Flat");
        Assert.Equal("Flat", pc.Store.Load().RequireHome(paired.Id).Name);
        // A name that is only whitespace is refused after trimming.
        Assert.Throws<ArgumentException>(() => pc.Pairing.Rename("Flat", " "));
    }

    [Fact]
    public async Task Invite_SwitchesToItsServerThenPairsThroughTheRelayWithItsHost()
    {
        await using var home = await ClientTestHome.StartAsync();
        using var hostKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var (hostPrivate, hostPublic) = (Convert.ToBase64String(hostKey.ExportPkcs8PrivateKey()), Convert.ToBase64String(hostKey.ExportSubjectPublicKeyInfo()));
        // Plays the host's end of the relay with the freshly made P-256 key pair, answering from
        // the test home's control API.
        using var relayed = new RelayedControlHandler(() => (hostPrivate, hostPublic), () => home.ControlApi, _ => { });
        var reached = new List<string>();
        // The solvaDor server's part: hand the sealed request to the device it is addressed to.
        RelaySender server = async (device, payload, ct) =>
        {
            reached.Add(device);
            // The handler's reply is used as the relay's answer; the null-forgiving operator
            // assumes the handler returns one for every request.
            return (await relayed.HandleAsync(new RelayRequestMessage("1", device, payload, From: "pc"), ct))!;
        };
        var store = new ClientStateStore(Directory.CreateTempSubdirectory("solvador-client-").FullName);
        var servers = new List<ServerCode>();
        var pairing = new ClientPairingService(store, new ControlClient(TimeProvider.System, relay: server), TimeProvider.System,
            (code, _) => { servers.Add(code); return Task.CompletedTask; });
        var serverCode = new ServerCode("127.0.0.1", 8443, new string('B', 64));
        // The invite bundles the server code, the host's public key and a fresh pairing code from
        // the test home.
        var invite = new InviteCode(serverCode, hostPublic, home.NewCode()).Encode();

        // Pairing gets the share text rather than the bare invite, so PairAsync has to find the
        // invite inside that text.
        var paired = await pairing.PairAsync(InviteLink.ShareText(invite, "Ann"), "Phone", null);

        Assert.Equal(serverCode, Assert.Single(servers));
        // The relay was addressed to a device id derived from the host's public key, and only
        // once.
        Assert.Equal(ConnectProtocol.DeviceIdFor(hostPublic), Assert.Single(reached));
        Assert.Equal((reached[0], hostPublic, "Home"), (paired.RelayDevice, paired.RelayKey, paired.Name));
        Assert.Equal(home.Services.Devices.Find("Phone").Id, paired.DeviceId);
    }
}
