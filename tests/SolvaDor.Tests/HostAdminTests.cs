/*
 * Drives the host's admin commands through HostTestBed.AdminAsync and checks both the replies and
 * the host state behind them. The first test pairs a device and starts its session. It then goes
 * through status, rename, disable and enable, disconnect, revoke, port forwarding, data plane and
 * history, in an order where each step relies on the one before. The second test sends malformed
 * commands and checks that each throws ArgumentException while the data plane setting and pending
 * pairings stay unchanged.
 */
using SolvaDor.Core.Control;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;
using Xunit;

namespace SolvaDor.Tests;

public sealed class HostAdminTests
{
    [Fact]
    public async Task Admin_commands_manage_devices_sessions_and_settings()
    {
        using var host = new HostTestBed();
        var pair = await host.AdminAsync("pair", ("name", "Laptop"));
        Assert.StartsWith("pvpn1:", pair.GetField("code"));
        Assert.NotNull(pair.GetField("expiresUtc"));
        // The code is decoded only for its secret, which is used to finish pairing directly
        // through Services.Pairing, the way a device would.
        var (_, _, _, secret) = HostTestBed.Decode(pair.GetField("code")!);
        var (device, _) = host.Services.Pairing.Complete(HostTestBed.NewDevice(secret, "x", DeviceSigningKey.Generate()), "127.0.0.1");
        await host.Services.Sessions.AcquireAsync(device, "127.0.0.1");
        // Setting the active plane and a running check lets status report Userspace as active
        // while the configured setting is still Auto.
        host.Services.ActiveDataPlane = HostDataPlane.Userspace;
        host.Services.UserspaceRunning = () => true;

        var status = (await host.AdminAsync("status")).DataAs<HostStatusView>()!;
        Assert.Equal((TunnelServiceState.Running, "Laptop", 1, 0, "Userspace", "Auto"),
            (status.Tunnel, status.Session?.DeviceName, status.DeviceCount, status.PendingPairings, status.DataPlane, status.DataPlaneSetting));
        Assert.Equal(("127.0.0.1:51820", host.ControlPort), (status.Endpoint, status.ControlPort));

        await host.AdminAsync("rename", ("device", "Laptop"), ("name", "Desk"));
        var listed = Assert.Single((await host.AdminAsync("devices")).DataAs<List<DeviceView>>()!);
        Assert.Equal(("Desk", DeviceStatus.Active, true), (listed.Name, listed.Status, listed.Active));

        // Disabling the device that holds the session ends that session.
        await host.AdminAsync("disable", ("device", "Desk"));
        Assert.Null(host.Services.Sessions.Current);
        await host.AdminAsync("enable", ("device", device.Id));
        await host.Services.Sessions.AcquireAsync(host.Services.Devices.Find("Desk"), "127.0.0.1");
        // The disconnect reply says whether a session was ended: the first call ends one, the
        // second finds none.
        Assert.Equal("True", (await host.AdminAsync("disconnect")).GetField("disconnected"));
        Assert.Equal("False", (await host.AdminAsync("disconnect")).GetField("disconnected"));
        await host.AdminAsync("revoke", ("device", "Desk"));
        Assert.Equal(DeviceStatus.Revoked, host.Services.Devices.Find(device.Id).Status);
        // Once a device is revoked, enable refuses it with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.AdminAsync("enable", ("device", device.Id)));

        Assert.Equal(PortForwardState.Off, (await host.AdminAsync("ports")).DataAs<PortForwardStatus>()!.State);
        await host.AdminAsync("ports-auto", ("on", "false"));
        Assert.False(host.Services.Repository.Read(s => s.AutoPortForwarding));
        Assert.True((await host.AdminAsync("ports-refresh")).Ok);

        var plane = await host.AdminAsync("dataplane", ("mode", "winnat"));
        Assert.Equal(("WinNat", "Userspace"), (plane.GetField("configured"), plane.GetField("active")));
        // The new mode is read back from a fresh store over the same directory, showing it was
        // written to disk, while the active plane stays Userspace.
        Assert.Equal(HostDataPlane.WinNat, new HostStateStore(host.Directory, false).Load().DataPlane);

        var history = (await host.AdminAsync("history", ("count", "2"))).DataAs<List<HostEvent>>()!;
        // Of the recorded events two are requested, and they are expected to be the session ended
        // by disconnect followed by the revocation.
        Assert.Equal([HostEventType.SessionTerminated, HostEventType.DeviceRevoked], history.Select(e => e.Type));

        var unknown = await host.AdminAsync("bogus");
        Assert.Equal((false, "Unknown command 'bogus'."), (unknown.Ok, unknown.Error));
    }

    [Fact]
    public async Task Missing_or_bad_arguments_throw_before_anything_changes()
    {
        using var host = new HostTestBed();
        await Assert.ThrowsAsync<ArgumentException>(() => host.AdminAsync("rename", ("device", "Laptop")));
        await Assert.ThrowsAsync<ArgumentException>(() => host.AdminAsync("revoke"));
        // A device name containing a slash is rejected before any pairing is created.
        await Assert.ThrowsAsync<ArgumentException>(() => host.AdminAsync("pair", ("name", "no/slashes")));
        await Assert.ThrowsAsync<ArgumentException>(() => host.AdminAsync("dataplane", ("mode", "fast")));
        // These reads confirm that none of the rejected commands changed the setting or left a
        // pending pairing.
        Assert.Equal(HostDataPlane.Auto, host.Services.Repository.Read(s => s.DataPlane));
        Assert.Equal(0, host.Services.Pairing.PendingCount);
    }
}
