/*
 * Turns host status, configuration, port-forwarding results, device lists and event logs into
 * display strings and colour-kind tags ("accent", "warn", "danger" and so on) for a dashboard. The
 * owner calls the Apply methods with data it has fetched, while the commands call the proxy
 * themselves and then invoke the supplied refresh callback so new state can flow back in through
 * those same methods. ApplyStatus and AddSample share the traffic state: samples, lastBytes,
 * lastSample and sessionDeviceId. ApplyStatus turns successive byte totals into rates, and
 * AddSample redraws the fixed-width bar chart from them.
 */
using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Core.WireGuard;
using SolvaDor.Host.Core;
using SolvaDor.UI;

namespace SolvaDor.Host.App.ViewModels;

/// <summary>
/// What the host can tell the user about itself: the tunnel service, the
/// public address, which device is connected, and how much it has carried.
/// </summary>
public sealed partial class HostDashboardViewModel : ObservableObject
{
    /// <summary>
    /// Traffic always holds this many bars after AddSample. With 3 samples, 27 faint padding bars
    /// come first.
    /// </summary>
    private const int TrafficSamples = 30;

    private readonly IHostProxy proxy;
    private readonly TimeProvider time;
    /// <summary>
    /// Callbacks from the owner. showDevices is used by PairNewDevice, and refresh runs after each
    /// service or disconnect command so the Apply methods can reload state.
    /// </summary>
    private readonly Action showDevices;
    private readonly Action refresh;
    private readonly List<double> samples = [];
    /// <summary>
    /// A value of -1 means there is no byte baseline yet. ApplyStatus then records a total without
    /// computing a rate.
    /// </summary>
    private long lastBytes = -1;
    private DateTimeOffset lastSample;
    /// <summary>
    /// The device that lastBytes and lastSample belong to. A different device only sets a new
    /// baseline, so rates are never computed across two devices' counters.
    /// </summary>
    private string? sessionDeviceId;

    public HostDashboardViewModel(IHostProxy proxy, TimeProvider time, Action showDevices, Action refresh)
    {
        this.proxy = proxy;
        this.time = time;
        this.showDevices = showDevices;
        this.refresh = refresh;
    }

    public ObservableCollection<TrafficBar> Traffic { get; } = [];
    public ObservableCollection<EventItem> Events { get; } = [];

    [ObservableProperty] private string serviceText = "…";
    [ObservableProperty] private string serviceKind = "neutral";
    [ObservableProperty] private string serviceDetail = string.Empty;
    [ObservableProperty] private bool serviceRunning;
    [ObservableProperty] private bool serviceBusy;

    [ObservableProperty] private string homeIp = "—";
    [ObservableProperty] private string homeIpDetail = "Checking…";
    [ObservableProperty] private string homeIpKind = "neutral";
    [ObservableProperty] private string tunnelAddress = "—";
    [ObservableProperty] private string portsText = string.Empty;
    [ObservableProperty] private string availability = "—";
    [ObservableProperty] private string availabilityKind = "neutral";
    [ObservableProperty] private string availabilityDetail = string.Empty;
    [ObservableProperty] private bool hasSession;
    [ObservableProperty] private string activeDevice = string.Empty;
    [ObservableProperty] private string activeDetail = string.Empty;
    [ObservableProperty] private string connectedFor = string.Empty;
    [ObservableProperty] private string leaseText = string.Empty;
    [ObservableProperty] private string trafficText = string.Empty;
    [ObservableProperty] private string currentRate = "—";
    [ObservableProperty] private string deviceSummary = string.Empty;

    [ObservableProperty] private string routerText = "—";
    [ObservableProperty] private string routerKind = "neutral";
    [ObservableProperty] private string routerMessage = string.Empty;
    [ObservableProperty] private bool showRouterProblem;

    public string ServiceButtonText => ServiceRunning ? "Stop host service" : "Start host service";

    /// <summary>
    /// ServiceButtonText is computed, so without this notification a bound button would keep its
    /// old label when ServiceRunning changes.
    /// </summary>
    partial void OnServiceRunningChanged(bool value) => OnPropertyChanged(nameof(ServiceButtonText));

    public void ApplyService(TunnelServiceState state)
    {
        ServiceRunning = state == TunnelServiceState.Running;
        (ServiceText, ServiceKind, ServiceDetail) = state switch
        {
            TunnelServiceState.Running => ("Running", "accent", "Starts with Windows"),
            TunnelServiceState.StartPending => ("Starting…", "info", "Setting up the tunnel and NAT"),
            TunnelServiceState.Stopping => ("Stopping…", "warn", string.Empty),
            TunnelServiceState.NotInstalled => ("Not installed", "danger", "See SETUP.md"),
            _ => ("Stopped", "danger", "No device can connect"),
        };
    }

    public void ApplyConfig(HostConfigView? config)
    {
        // A null config leaves the previously shown address and ports untouched.
        if (config is null) return;
        TunnelAddress = AddressFromSubnet(config.Subnet);
        PortsText = $"UDP {config.ListenPort} · TCP {config.ControlPort}";
    }

    public void ApplyPorts(PortForwardStatus? p)
    {
        if (p is null)
        {
            RouterText = "—";
            RouterKind = "neutral";
            RouterMessage = string.Empty;
            ShowRouterProblem = false;
            return;
        }
        (RouterText, RouterKind) = p.State switch
        {
            PortForwardState.Open => ("Open", "accent"),
            PortForwardState.Partial => ("Partly open", "warn"),
            PortForwardState.Failed => ("Not open", "danger"),
            PortForwardState.Checking => ("Checking…", "info"),
            _ => ("Manual", "neutral"),
        };
        RouterMessage = p.Message;
        ShowRouterProblem = p.State is PortForwardState.Failed or PortForwardState.Partial;
        // Only a fully open result with at least one opened entry replaces the "UDP … · TCP …"
        // text from ApplyConfig. Other states leave PortsText as it was.
        if (p.State == PortForwardState.Open && p.Opened is { Count: > 0 })
            PortsText = string.Join(" · ", p.Opened) + " · " + p.Method;
    }

    [RelayCommand]
    private async Task RetryPortsAsync()
    {
        // This is set before any await so the panel shows the check at once.
        RouterText = "Checking…";
        RouterKind = "info";
        try
        {
            await proxy.RefreshPortsAsync();
            // There is a fixed four-second wait after requesting the refresh. If the status is
            // still Checking at that point, ApplyPorts keeps showing "Checking…".
            await Task.Delay(TimeSpan.FromSeconds(4));
            ApplyPorts((await proxy.StatusAsync()).Ports);
        }
        catch (Exception e) when (e is System.InvalidOperationException or TimeoutException)
        {
            // The check did not run, so the panel leaves "Checking…" for the neutral state.
            ApplyPorts(null);
            // This must follow ApplyPorts(null), which clears RouterMessage, or the error text
            // would be wiped.
            RouterMessage = e.Message;
        }
    }

    /// <summary>
    /// Where the host answers from right now. Works out when DDNS has not yet
    /// caught up, which is the commonest reason a remote device cannot reach.
    /// </summary>
    public async Task RefreshPublicIpAsync(string? endpointHost)
    {
        var ip = await proxy.PublicIpAsync();
        HomeIp = ip?.ToString() ?? "unknown";
        if (ip is null)
        {
            HomeIpDetail = "Could not be confirmed";
            HomeIpKind = "warn";
            return;
        }
        if (endpointHost is null)
        {
            HomeIpDetail = string.Empty;
            HomeIpKind = "neutral";
            return;
        }
        var resolved = await proxy.ResolveAsync(endpointHost);
        // A mismatch is flagged only when none of the resolved addresses equals the public
        // address, so a name resolving to several addresses passes if any one matches.
        if (!resolved.Contains(ip))
        {
            HomeIpDetail = $"{endpointHost} points elsewhere – update your DDNS";
            HomeIpKind = "danger";
        }
        else
        {
            HomeIpDetail = $"{endpointHost} is up to date";
            HomeIpKind = "neutral";
        }
    }

    public void ApplyStatus(HostStatusView s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // The time is read once so that the duration, lease and rate calculations below all use
        // the same instant.
        var now = time.GetUtcNow();
        ApplyPorts(s.Ports);
        if (s.Session is { } session)
        {
            HasSession = true;
            Availability = "In use";
            AvailabilityKind = "warn";
            AvailabilityDetail = "Other devices are told to wait";
            ActiveDevice = session.DeviceName;
            ActiveDetail = $"{session.Address} · from {session.RemoteAddress ?? "unknown"}";
            ConnectedFor = Format.Duration(now - session.GrantedUtc);
            // The remaining lease is truncated and floored at zero. 12.9 s left shows "12 s", and
            // an expiry 5 s ago shows "0 s".
            LeaseText = $"{Math.Max(0, (int)(session.ExpiresUtc - now).TotalSeconds)} s · "
                + $"{Format.Ago(session.LastHandshakeUtc is { } hs ? now - hs : null)}";
            TrafficText = "↓ " + Format.Bytes(session.ReceivedBytes) + " ↑ " + Format.Bytes(session.SentBytes);
            var total = session.ReceivedBytes + session.SentBytes;
            // A rate needs the same device, an existing baseline and a total that did not shrink.
            // For example, going from 1,000,000 to 3,500,000 bytes over 5 s passes 2,500,000 bytes
            // and 5 seconds to Format.Mbps.
            if (sessionDeviceId == session.DeviceId && lastBytes >= 0 && total >= lastBytes)
                AddSample(Format.Mbps(total - lastBytes, (now - lastSample).TotalSeconds));
            // The baseline moves forward even when no sample was added, so the next poll measures
            // from here.
            sessionDeviceId = session.DeviceId;
            lastBytes = total;
            lastSample = now;
        }
        else
        {
            HasSession = false;
            Availability = "Available";
            AvailabilityKind = "accent";
            AvailabilityDetail = "The next device to connect gets it";
            sessionDeviceId = null;
            lastBytes = -1;
            // Idle polls still push a zero so the chart keeps scrolling while no device is
            // connected.
            AddSample(0);
        }
    }

    /// <summary>Shown when the service cannot be reached at all.</summary>
    public void ApplyServiceDown()
    {
        // Only the availability fields change here. The active-device and traffic texts keep their
        // last values.
        HasSession = false;
        Availability = "Unavailable";
        AvailabilityKind = "danger";
        AvailabilityDetail = "Start the host service first";
    }

    public void ApplyDeviceCount(IReadOnlyList<DeviceView> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Every device whose status is not Disabled counts. Two such devices give "2 registered
        // devices", and one gives "1 registered device".
        int active = devices.Count(d => d.Status != DeviceStatus.Disabled);
        DeviceSummary = $"{active} registered device{(active == 1 ? string.Empty : "s")}";
    }

    public void ApplyEvents(IReadOnlyList<HostEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        var now = time.GetUtcNow();
        // This reverses the order of the incoming list before formatting each entry.
        var items = events.Reverse().Select(e => new EventItem(
            Format.LocalTime(e.Utc, now),
            Describe(e.Type),
            Detail(e),
            KindOf(e.Type))).ToList();
        // The bound collection is rebuilt only when the new items differ under EventItem's
        // equality, so unchanged polls leave the list alone.
        if (!items.SequenceEqual(Events))
        {
            Events.Clear();
            foreach (var item in items) Events.Add(item);
        }
    }

    internal void AddSample(double mbps)
    {
        // Samples are appended, and the oldest are dropped once there are more than
        // TrafficSamples.
        samples.Add(mbps);
        while (samples.Count > TrafficSamples) samples.RemoveAt(0);
        // The floor of 0.001 keeps the division below defined when every sample is zero.
        var max = Math.Max(samples.Max(), 0.001);
        Traffic.Clear();
        // Newest on the right, and the bar is at least barely visible when idle.
        for (int i = 0; i < TrafficSamples - samples.Count; i++)
            Traffic.Add(new TrafficBar(2, 0.25));
        // Heights scale so the largest sample reaches 140, with a minimum of 2. Samples [1, 4]
        // give heights 35 and 140. The newest bar is fully opaque, older ones 0.55 and padding
        // 0.25.
        for (int i = 0; i < samples.Count; i++)
            Traffic.Add(new TrafficBar(Math.Max(2, samples[i] / max * 140), i == samples.Count - 1 ? 1 : 0.55));
        CurrentRate = Format.Rate(mbps);
    }

    /// <summary>
    /// Event types not listed here fall back to the enum member's name.
    /// </summary>
    internal static string Describe(HostEventType type) => type switch
    {
        HostEventType.SessionGranted => "Session granted",
        HostEventType.SessionRejected => "Rejected",
        HostEventType.SessionReleased => "Session released",
        HostEventType.SessionExpired => "Session expired",
        HostEventType.SessionTerminated => "Disconnected by host",
        HostEventType.DevicePaired => "Device paired",
        HostEventType.PairingFailed => "Pairing failed",
        HostEventType.PairingCodeCreated => "Pairing code created",
        HostEventType.AuthenticationFailed => "Auth failed",
        HostEventType.DeviceDisabled => "Device disabled",
        HostEventType.DeviceEnabled => "Device enabled",
        HostEventType.DeviceRevoked => "Device revoked",
        HostEventType.DeviceRenamed => "Device renamed",
        HostEventType.HostStarted => "Host started",
        HostEventType.HostStopped => "Host stopped",
        _ => type.ToString(),
    };

    /// <summary>
    /// Any type not named here, such as SessionReleased or DeviceDisabled, is shown as "neutral".
    /// </summary>
    internal static string KindOf(HostEventType type) => type switch
    {
        HostEventType.DevicePaired or HostEventType.SessionGranted or HostEventType.HostStarted => "ok",
        HostEventType.SessionRejected or HostEventType.SessionExpired => "warn",
        HostEventType.PairingFailed or HostEventType.AuthenticationFailed or HostEventType.DeviceRevoked => "danger",
        _ => "neutral",
    };

    private static string Detail(HostEvent e) => string.Join(" · ",
        new[] { e.DeviceName, e.Detail, e.RemoteAddress is null ? null : $"[{e.RemoteAddress}]" }
            .Where(s => !string.IsNullOrEmpty(s)));

    private static string AddressFromSubnet(string subnet)
    {
        // Only the part before "/" is parsed, and the fourth byte is incremented to get the
        // address shown. Text that does not parse is returned unchanged.
        if (IPAddress.TryParse(subnet.Split('/')[0], out var ip))
        {
            var bytes = ip.GetAddressBytes();
            bytes[3]++;
            return new IPAddress(bytes).ToString();
        }
        return subnet;
    }

    [RelayCommand]
    private async Task ToggleServiceAsync()
    {
        // ServiceBusy stays true for the whole call, and the finally block clears it and refreshes
        // even when the call throws.
        ServiceBusy = true;
        try
        {
            // Whether to stop or start is decided from the last state passed to ApplyService, not
            // from a fresh query.
            if (ServiceRunning) await proxy.StopServiceAsync();
            else await proxy.StartServiceAsync();
        }
        catch (InvalidOperationException e)
        {
            ServiceDetail = e.Message;
        }
        finally
        {
            ServiceBusy = false;
            refresh();
        }
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // Only InvalidOperationException is caught and shown. The refresh runs after a success or
        // a caught failure.
        try { await proxy.DisconnectAsync(); }
        catch (InvalidOperationException e) { AvailabilityDetail = e.Message; }
        refresh();
    }

    [RelayCommand]
    private void PairNewDevice() => showDevices();
}
