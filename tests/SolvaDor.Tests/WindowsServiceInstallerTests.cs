/*
 * Takes a uniquely named service through its life with WindowsServiceInstaller under the test
 * PATH. The service starts out not installed, is installed and stopped, is started twice without
 * error, is stopped, and is then removed. The binary path contains a space.
 */
using SolvaDor.Core.Services;
using SolvaDor.Core.WireGuard;
using Xunit;

namespace SolvaDor.Tests;

public class WindowsServiceInstallerTests
{
    [Fact]
    public async Task InstalledService_StartsStopsAndIsRemoved()
    {
        StubEnvironment.Use();
        var installer = new WindowsServiceInstaller();
        var name = StubEnvironment.UniqueName("service");

        // An unknown name reports NotInstalled rather than throwing.
        Assert.Equal(TunnelServiceState.NotInstalled, await installer.GetStateAsync(name));
        await installer.InstallAsync(name, "Test Service", "A service of the tests.", "/opt/solva dor/service.exe");
        Assert.True(await installer.ExistsAsync(name));
        // A fresh install leaves the service stopped.
        Assert.Equal(TunnelServiceState.Stopped, await installer.GetStateAsync(name));

        await installer.StartAsync(name);
        // Starting a running service counts as started.
        await installer.StartAsync(name);
        Assert.Equal(TunnelServiceState.Running, await installer.GetStateAsync(name));

        await installer.StopAsync(name);
        Assert.Equal(TunnelServiceState.Stopped, await installer.GetStateAsync(name));

        await installer.UninstallAsync(name);
        Assert.False(await installer.ExistsAsync(name));
    }
}
