/*
 * Declares the operations the host app's view models use to read status, devices, history and
 * configuration, to pair, rename and change device status, to control the tunnel service, and to
 * run checks and address lookups. Config and LanAddress answer synchronously, while every other
 * member returns a task.
 */
using System.Net;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;

namespace SolvaDor.Host.App;

public interface IHostProxy
{
    Task<HostStatusView> StatusAsync();
    Task<IReadOnlyList<DeviceView>> DevicesAsync();
    Task<IReadOnlyList<HostEvent>> HistoryAsync(int count);
    Task<(string Code, DateTimeOffset ExpiresUtc)> PairAsync(string deviceName);
    Task RenameAsync(string deviceId, string newName);
    Task SetDeviceStatusAsync(string deviceId, DeviceStatus status);
    Task<bool> DisconnectAsync();
    Task RefreshPortsAsync();
    Task<TunnelServiceState> ServiceStateAsync();
    Task StartServiceAsync();
    Task StopServiceAsync();
    Task<IPAddress?> PublicIpAsync();
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host);
    Task<IReadOnlyList<CheckResult>> RunChecksAsync();
    HostConfigView? Config();
    Task InitializeAsync(string endpointHost);
    string? LanAddress();
}
