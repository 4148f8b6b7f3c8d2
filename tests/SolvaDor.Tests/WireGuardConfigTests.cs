/*
 * Checks that WireGuardConfig.Render writes the wg-quick text form. The Interface section comes
 * first, then each Peer after a blank line, with lists joined by a comma and a space and unset
 * keys left out.
 */
using SolvaDor.Core.WireGuard;
using Xunit;

namespace SolvaDor.Tests;

public class WireGuardConfigTests
{
    [Fact]
    public void Render_WritesInterfaceThenEachPeerInWgQuickForm_LeavingUnsetSettingsOut()
    {
        // The second peer sets only its key, so its section has a single line. The interface sets
        // no ListenPort, so none is written.
        var config = new WireGuardConfig
        {
            Interface = new WireGuardInterface { PrivateKey = "private=", Addresses = ["127.0.0.1/32"], Mtu = 1420, Dns = ["127.0.0.1"] },
            Peers =
            [
                new WireGuardPeer { PublicKey = "first=", AllowedIps = ["127.0.0.1/32", "::1/128"], Endpoint = "127.0.0.1:51820", PersistentKeepalive = 25 },
                new WireGuardPeer { PublicKey = "second=" },
            ],
        };

        Assert.Equal(
            "[Interface]\nPrivateKey = private=\nAddress = 127.0.0.1/32\nMTU = 1420\nDNS = 127.0.0.1\n" +
            "\n[Peer]\nPublicKey = first=\nAllowedIPs = 127.0.0.1/32, ::1/128\nEndpoint = 127.0.0.1:51820\nPersistentKeepalive = 25\n" +
            "\n[Peer]\nPublicKey = second=\n",
            config.Render());
    }
}
