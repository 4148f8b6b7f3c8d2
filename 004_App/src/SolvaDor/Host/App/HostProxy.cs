using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Ipc;
using SolvaDor.Core.Processes;
using SolvaDor.Core.Services;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SolvaDor.Host.App;

/// <summary>Thin client of the host service.</summary>
public sealed class HostProxy : IHostProxy
{
    /// <summary>
    /// Name used both as the Windows service name and as the name passed to the LAN address lookup;
    /// renaming it orphans an already installed service.
    /// </summary>
    public const string ServiceName = "solvador-host";
    private readonly ProcessRunner runner = new();
    private readonly HostStateStore store = HostStateStore.Default();

    public async Task<HostStatusView> StatusAsync() =>
        (await Send("status")).DataAs<HostStatusView>();

    public async Task<IReadOnlyList<DeviceView>> DevicesAsync() =>
        (await Send("devices")).DataAs<List<DeviceView>>();

    public async Task<IReadOnlyList<HostEvent>> HistoryAsync(int count) =>
        (await Send("history", ("count", count.ToString(System.Globalization.CultureInfo.InvariantCulture))))
        .DataAs<List<HostEvent>>();

    public async Task<(string Code, DateTimeOffset ExpiresUtc)> PairAsync(string deviceName)
    {
        // A blank or whitespace name sends no "name" argument at all, so the service chooses the
        // name; otherwise the trimmed name is sent.
        var args = string.IsNullOrWhiteSpace(deviceName) ? Array.Empty<(string, string)>() : new[] { ("name", deviceName.Trim()) };
        PairView result;
        try
        {
            var response = await Send("invite", args);
            result = response.DataAs<PairView>();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not set up with a solvaDor server", StringComparison.Ordinal))
        {
            // Legacy service: the single-command invite does not exist yet.
            var response = await Send("pair", args);
            result = response.DataAs<PairView>();
        }
        return (result.Invite ?? result.Code, result.ExpiresAt ?? result.ExpiresUtc);
    }

    /// <summary>"pair" replies code and expiresUtc; "invite" replies invite and expiresAt.</summary>
    private sealed record PairView(string Code, DateTimeOffset ExpiresUtc, string? Invite = null, DateTimeOffset? ExpiresAt = null);

    public Task RenameAsync(string deviceId, string newName) =>
        Send("rename", ("device", deviceId), ("name", newName));

    /// <summary>
    /// Any status other than Active or Disabled maps to "revoke", so a new enum value would
    /// silently revoke the device.
    /// </summary>
    public Task SetDeviceStatusAsync(string deviceId, DeviceStatus status) => Send(status switch
    {
        DeviceStatus.Active => "enable", DeviceStatus.Disabled => "disable", _ => "revoke",
    }, ("device", deviceId));

    public async Task<bool> DisconnectAsync()
    {
        var response = await Send("disconnect");
        return response.DataAs<DisconnectView>().Ended;
    }

    private sealed record DisconnectView(bool Ended);

    public Task RefreshPortsAsync() => Send("ports-refresh");

    public Task<TunnelServiceState> ServiceStateAsync()
    {
        var installer = new WindowsServiceInstaller(runner);
        return installer.GetStateAsync(ServiceName);
    }

    public async Task StartServiceAsync()
    {
        var installer = new WindowsServiceInstaller(runner);
        // Installs only when the service is missing; an existing registration is started as is,
        // even if its executable path differs.
        if (!await installer.ExistsAsync(ServiceName))
        {
            await installer.InstallAsync(
                ServiceName,
                "solvaDor Host",
                "solvaDor home gateway: WireGuard server, NAT and single-session control.",
                Path.Combine(AppContext.BaseDirectory, "solvador-host-service.exe"));
        }
        await installer.StartAsync(ServiceName);
    }

    /// <summary>First-run setup, performed by the GUI itself.</summary>
    public Task InitializeAsync(string endpointHost)
    {
        // Runs on a worker thread so the synchronous setup does not block the UI thread; the
        // trailing false and the fixed ports 51820 and 51821 are passed unchanged to
        // HostSetup.Init.
        return Task.Run(() => HostSetup.Init(
            store,
            new HostInitOptions(endpointHost, 51820, 51821, null, null, 1420),
            false));
    }

    public string? LanAddress() =>
        LocalNetwork.PrimaryAddress(LocalNetwork.Snapshot(), ServiceName)?.ToString();

    public Task StopServiceAsync()
    {
        var installer = new WindowsServiceInstaller(runner);
        return installer.StopAsync(ServiceName);
    }

    public async Task<IPAddress?> PublicIpAsync()
    {
        var probe = new PublicIpProbe();
        var observations = await probe.QueryAsync();
        // Requires agreement from at least 2 observations before an address is returned.
        var consensus = PublicIpConsensus.Evaluate(observations, 2);
        return consensus.Address;
    }

    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host)
    {
        // An IP literal is returned as is, even IPv6; names resolve to IPv4 only.
        if (IPAddress.TryParse(host, out var literal))
        {
            return [literal];
        }
        try
        {
            return await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork);
        }
        catch (SocketException)
        {
            // A failed lookup yields an empty list rather than an exception, so callers must
            // handle zero addresses.
            return [];
        }
    }

    public async Task<IReadOnlyList<CheckResult>> RunChecksAsync()
    {
        var installation = WireGuardInstallation.Locate();
        var network = new HostNetworkManager(new SolvaDor.Core.Processes.PowerShell(runner));
        var publicIp = new PublicIpProbe();
        return await new HostDoctor(installation, network, publicIp, store).RunAsync();
    }

    public HostConfigView? Config()
    {
        try
        {
            var state = store.Load();
            return new HostConfigView(
                state.EndpointHost,
                state.ListenPort,
                state.ControlPort,
                state.Subnet,
                state.ClientDns);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Load failures of these four kinds return null despite the non-nullable return type;
            // any other exception propagates.
            return null;
        }
    }

    private static async Task<PipeResponse> Send(string command, params (string Key, string Value)[] args)
    {
        var request = new PipeRequest(command, args.ToDictionary(a => a.Key, a => a.Value));
        var response = await PipeIpc.SendAsync(
            "solvaDor.host.v1", request, TimeSpan.FromSeconds(10)).ConfigureAwait(true);
        if (!response.Ok)
        {
            // Every failed response surfaces as InvalidOperationException carrying the service's
            // error text, which PairAsync matches on.
            throw new InvalidOperationException(response.Error);
        }
        return response;
    }
}
