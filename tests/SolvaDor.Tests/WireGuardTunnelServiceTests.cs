/*
 * Runs WireGuardTunnelService against the WireGuard tools that WireGuardInstallation.Locate finds
 * under the test PATH. Two tunnels are installed on one machine: a host listening on 51820 and a
 * client that holds the host as its peer. The host then gets the client as a peer, and ShowAsync
 * must report keys, port, allowed IPs, a handshake and the keepalive. Removing the peer and
 * uninstalling leaves the host NotInstalled with no status. A second test checks the tunnel name
 * rules.
 */
using SolvaDor.Core.Crypto;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;
using Xunit;

namespace SolvaDor.Tests;

public class WireGuardTunnelServiceTests
{
    [Fact]
    public async Task InstalledTunnel_RunsTakesPeersShowsTheirHandshakeAndUninstalls()
    {
        var data = StubEnvironment.Use();
        var installation = WireGuardInstallation.Locate();
        Assert.True(installation.IsInstalled);
        var tunnel = new WireGuardTunnelService(new ProcessRunner(), installation);
        var host = WireGuardKeyPair.Generate();
        var client = WireGuardKeyPair.Generate();
        var hostName = StubEnvironment.UniqueName("host");
        var clientName = StubEnvironment.UniqueName("client");

        await tunnel.InstallAsync(WriteConfig(data, hostName, host.PrivateKey, 51820));
        // Waits up to five seconds for the host's service to run before the client is installed.
        Assert.True(await tunnel.WaitForRunningAsync(hostName, TimeSpan.FromSeconds(5)));
        // The client's tunnel on the same machine holds the host as its peer.
        await tunnel.InstallAsync(WriteConfig(data, clientName, client.PrivateKey, null, new WireGuardPeer
        {
            PublicKey = host.PublicKey, AllowedIps = ["127.0.0.1/32"], Endpoint = "127.0.0.1:51820", PersistentKeepalive = 25,
        }));

        // Adds the client as the host's peer at runtime, after both tunnels exist.
        await tunnel.SetPeerAsync(hostName, client.PublicKey, ["127.0.0.1/32"]);
        var status = await tunnel.ShowAsync(hostName);
        Assert.Equal(host.PublicKey, status!.PublicKey);
        Assert.Equal(51820, status.ListenPort);
        var peer = Assert.Single(status.Peers);
        Assert.Equal((client.PublicKey, "127.0.0.1/32"), (peer.PublicKey, Assert.Single(peer.AllowedIps)));
        Assert.NotNull(peer.LatestHandshake);
        // The client's peer keeps the keepalive of 25 written in its config file.
        Assert.Equal(25, Assert.Single((await tunnel.ShowAsync(clientName))!.Peers).PersistentKeepalive);

        await tunnel.RemovePeerAsync(hostName, client.PublicKey);
        Assert.Empty((await tunnel.ShowAsync(hostName))!.Peers);

        await tunnel.UninstallAsync(hostName);
        await tunnel.UninstallAsync(clientName);
        // After uninstalling, the state is NotInstalled and ShowAsync returns null rather than
        // throwing.
        Assert.Equal(TunnelServiceState.NotInstalled, await tunnel.GetStateAsync(hostName));
        Assert.Null(await tunnel.ShowAsync(hostName));
    }

    [Fact]
    public void ValidateTunnelName_RejectsWhatWireGuardForWindowsRejects()
    {
        // Letters, digits, hyphens and underscores pass, while a space or a 33-character name is
        // refused.
        WireGuardTunnelService.ValidateTunnelName("solvador-home_1");
        Assert.Throws<ArgumentException>(() => WireGuardTunnelService.ValidateTunnelName("home tunnel"));
        Assert.Throws<ArgumentException>(() => WireGuardTunnelService.ValidateTunnelName(new string('a', 33)));
    }

    /// <summary>
    /// Writes a rendered config named after the tunnel into the data directory, and later calls
    /// refer to the tunnel by that name.
    /// </summary>
    private static string WriteConfig(string data, string name, string privateKey, int? listenPort, params WireGuardPeer[] peers)
    {
        var path = Path.Combine(data, name + ".conf");
        // A null listenPort leaves ListenPort unset, as for the client tunnel.
        File.WriteAllText(path, new WireGuardConfig
        {
            Interface = new WireGuardInterface { PrivateKey = privateKey, Addresses = ["127.0.0.1/32"], ListenPort = listenPort },
            Peers = peers,
        }.Render());
        return path;
    }
}
