using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;
using Xunit;

namespace SolvaDor.Tests;

public sealed class HostDoctorTests
{
    [Fact]
    public async Task TheDoctorChecksAHostWithAndWithoutWireGuard()
    {
        using var host = new TestHost();

        var results = await Doctor(WireGuardInstallation.Locate(), host).RunAsync();

        Assert.Equal(["WireGuard", "Host service", "NAT", "Public IP", "Inbound reachability", "Endpoint DNS"], results.Select(r => r.Name));
        Assert.Equal(CheckStatus.Pass, results[0].Status);
        // The powershell stand-in answers like a PC with WinNAT.
        Assert.Equal(CheckStatus.Pass, results[2].Status);
        // The service is not installed in this host's service manager.
        Assert.Equal(CheckStatus.Fail, results[1].Status);
        // No public-IP service answers on loopback, so the address stays unconfirmed.
        Assert.Equal(CheckStatus.Warn, results[3].Status);
        Assert.Equal(CheckStatus.Info, results[5].Status);

        var without = await Doctor(new WireGuardInstallation(null, null), host).RunAsync();
        Assert.Equal(CheckStatus.Fail, Assert.Single(without, r => r.Name == "WireGuard").Status);
    }

    private static HostDoctor Doctor(WireGuardInstallation installation, TestHost host) =>
        new(installation, new HostNetworkManager(new PowerShell(new ProcessRunner())), new PublicIpProbe(), host.Store);
}
