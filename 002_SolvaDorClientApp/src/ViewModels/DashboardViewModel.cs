/*
 * Turns the background service's per-home connection snapshots into display properties for a
 * dashboard with one tab per home. Apply(list) keeps the snapshot, picks which home to show,
 * rebuilds the tabs, then Apply(status) fills phase, status, session, addresses, latency and
 * throughput from that one home's entry. Throughput comes from the byte counters of consecutive
 * calls, so the view model has to be fed snapshots repeatedly. Choosing a tab resets the per-home
 * verdict fields and repaints from the snapshot already held, without asking the service. The
 * verify and connect commands send the selected home id through the client proxy, and a
 * verification result is dropped if the selection changed while it ran.
 */
using System.Collections.ObjectModel;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Connect.Protocol;
using SolvaDor.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolvaDor.Client.App.ViewModels;

/// <summary>
/// The dashboard over the client's homes. Several can be up at once — each on its own home, with its own
/// verdict — and the tabs switch which one the detail pane describes. Controls act on the tab you have open,
/// never on "the" connection singular.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// The proxy is the only route to the service, the clock supplies every timestamp used for
    /// durations and rates, and the two delegates let the page navigate or raise the host window
    /// without knowing how.
    /// </summary>
    IClientProxy client; readonly System.TimeProvider clock; readonly Action<ClientPage> navigateTo; readonly Action openHost;
    /// <summary>
    /// Counters and time from the previous Apply(status), which form the baseline for the next
    /// throughput figure; a null lastSample means there is no baseline yet.
    /// </summary>
    long lastRx, lastTx; DateTimeOffset? lastSample;
    /// <summary>
    /// verifiedThisSession limits AutoVerifyAsync to one automatic check per connection; verifying
    /// stops a second VerifyAsync from starting while one is in flight.
    /// </summary>
    bool verifiedThisSession, verifying;
    /// <summary>
    /// Stays null until the first non-empty snapshot, and while it is null the verify and connect
    /// commands do nothing.
    /// </summary>
    string? selectedHomeId;
    /// <summary>
    /// The latest snapshot, kept so that a tab change and SyncTabs can work without a new call to
    /// the service.
    /// </summary>
    IReadOnlyList<ConnectionStatus> lastStatus = [];

    [ObservableProperty] public partial bool HasSeveralHomes { get; set; }
    [ObservableProperty] public partial string SelectedHomeName { get; set; } = string.Empty;

    public ObservableCollection<HomeTab> Homes { get; } = [];

    /// <summary>A one-line outcome of the last action.</summary>
    [ObservableProperty] public partial string Notice { get; set; } = string.Empty;

    /// <summary>
    /// ConnectButtonText and ShowWaitOption are computed from both Phase and IsConnected, so a
    /// change to either must raise their notifications.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConnectButtonText)), NotifyPropertyChangedFor(nameof(ShowWaitOption))]
    public partial ConnectionPhase Phase { get; set; }

    [ObservableProperty] public partial string StatusTitle { get; set; } = "Not connected";
    [ObservableProperty] public partial string StatusDetail { get; set; } = "Connect to send traffic through your home connection.";
    [ObservableProperty] public partial string StatusKind { get; set; } = "neutral";
    [ObservableProperty] public partial string SessionDetail { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConnectButtonText)), NotifyPropertyChangedFor(nameof(ShowWaitOption))]
    public partial bool IsConnected { get; set; }

    [ObservableProperty] public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial bool IsPaired { get; set; } = true;
    [ObservableProperty] public partial bool WaitIfBusy { get; set; } = true;
    [ObservableProperty] public partial string Subtitle { get; set; } = string.Empty;
    [ObservableProperty] public partial string HomeIp { get; set; } = "—";
    [ObservableProperty] public partial string HomeIpDetail { get; set; } = "Not verified yet";
    [ObservableProperty] public partial string HomeIpKind { get; set; } = "neutral";

    [ObservableProperty] public partial string VpnAddress { get; set; } = "—";
    [ObservableProperty] public partial string GatewayText { get; set; } = string.Empty;
    [ObservableProperty] public partial string Latency { get; set; } = "—";
    [ObservableProperty] public partial string LatencyDetail { get; set; } = string.Empty;
    [ObservableProperty] public partial string Throughput { get; set; } = "—";
    [ObservableProperty] public partial string ThroughputDetail { get; set; } = string.Empty;

    [ObservableProperty] public partial string NormalIp { get; set; } = "—";
    [ObservableProperty] public partial string TunnelIp { get; set; } = "—";
    [ObservableProperty] public partial string ExpectedIp { get; set; } = "—";
    [ObservableProperty] public partial string VerificationText { get; set; } = "Connect, then verify that traffic exits from your home IP.";
    [ObservableProperty] public partial string VerificationKind { get; set; } = "neutral";

    [ObservableProperty] public partial string ModeText { get; set; } = "Full tunnel";
    [ObservableProperty] public partial bool LockOn { get; set; }

    public ObservableCollection<AppSummary> RoutedApps { get; } = [];
    [ObservableProperty] public partial bool HasApps { get; set; }

    public DashboardViewModel(IClientProxy proxy, System.TimeProvider time, Action<ClientPage> navigate,
        Action openHostApp)
    {
        client = proxy; clock = time; navigateTo = navigate; openHost = openHostApp;
    }

    /// <summary>The connect/disconnect control face.</summary>
    public string ConnectButtonText => IsConnected is false &&
        Phase is ConnectionPhase.Connecting or ConnectionPhase.Queued or ConnectionPhase.Reconnecting
        ? "Disconnect" : IsConnected ? "Disconnect" : "Connect";

    /// <summary>The "wait if busy" choice is only offered when a connect is there to be made.</summary>
    public bool ShowWaitOption => IsConnected is false &&
        Phase is ConnectionPhase.Off or ConnectionPhase.Problem;

    /// <summary>
    /// These short labels are used for the tabs; the detail pane uses its own wording, for example
    /// Queued reads "Waiting" here but "Waiting for the host" in Apply(status), and Tunnelled is
    /// "ok" here but "accent" there.
    /// </summary>
    public static (string Text, string Kind) PhaseText(ConnectionPhase phase) => phase switch
    {
        ConnectionPhase.Tunnelled => ("Connected", "ok"),
        ConnectionPhase.Connecting => ("Connecting…", "info"),
        ConnectionPhase.Reconnecting => ("Reconnecting…", "warn"),
        ConnectionPhase.Queued => ("Waiting", "warn"),
        ConnectionPhase.Problem => ("Problem", "danger"),
        _ => ("Off", "neutral"),
    };

    /// <summary>Takes the service's snapshot of every home and shows the one worth looking at first: the selection if
    /// it still exists, else a connected one, else anything that is mid-way. Other homes are reachable by their tabs.</summary>
    public void Apply(IReadOnlyList<ConnectionStatus> homes)
    {
        ArgumentNullException.ThrowIfNull(homes);
        lastStatus = homes;

        // An empty list means no home is paired: the view shows the unpaired state and SyncTabs
        // clears the tabs, while selectedHomeId and the detail fields are left as they were.
        if (homes.Count is 0)
        {
            IsPaired = false;
            Phase = ConnectionPhase.Off;
            IsConnected = false;
            Subtitle = "This PC is not paired with a home host yet";
            SyncTabs();
            return;
        }

        // Example: selection "B" is no longer listed, A is Off and C is Connecting, with none
        // tunnelled, so C is shown; if all were Off, the first home would be.
        var shown = homes.FirstOrDefault(h => h.HomeId == selectedHomeId)
                 ?? homes.FirstOrDefault(h => h.Phase is ConnectionPhase.Tunnelled)
                 ?? homes.FirstOrDefault(h => h.Phase != ConnectionPhase.Off)
                 ?? homes[0];

        // This also runs on the first snapshot, when selectedHomeId is null. It must come before
        // SyncTabs, which marks the selected tab by comparing against selectedHomeId.
        if (shown.HomeId != selectedHomeId) { selectedHomeId = shown.HomeId; ResetSelectionState(); }

        SyncTabs();
        var up = homes.Count(h => h.Phase is ConnectionPhase.Tunnelled);
        HasSeveralHomes = homes.Count > 1;
        // With one home the endpoint is cut at the first ':', so "host:51820" shows as "host";
        // with several homes it reads, for example, "3 homes · none connected".
        Subtitle = homes.Count == 1
            ? $"{shown.DeviceName} · paired with {shown.HomeName} ({shown.HomeEndpoint?.Split(':')[0]})"
            : $"{homes.Count} homes · {(up == 0 ? "none" : up.ToString())} connected";
        Apply(shown);
    }

    [RelayCommand]
    void SelectHome(HomeTab tab)
    {
        // Clicking the tab that is already open does nothing, so it does not wipe that home's
        // verdict.
        if (tab is null || tab.Id == selectedHomeId) return;
        selectedHomeId = tab.Id;
        ResetSelectionState();
        Apply(lastStatus); // repaints this home from the snapshot already in hand
    }

    /// <summary>The verdict and counters below describe one home; when the tab changes they must not carry over from another.</summary>
    void ResetSelectionState()
    {
        // Clearing lastSample makes the next Apply(status) skip the rate calculation, because the
        // stored counters belong to the previously shown home.
        verifiedThisSession = false;
        lastSample = null;
        Notice = string.Empty;
        HomeIp = "—";
        HomeIpDetail = "Not verified yet";
        HomeIpKind = "neutral";
        TunnelIp = "—";
        ExpectedIp = "—";
        VerificationText = "Connect, then verify that traffic exits from that home's IP.";
        VerificationKind = "neutral";
    }

    void SyncTabs()
    {
        var tabs = lastStatus.Select(h =>
        {
            var (text, kind) = PhaseText(h.Phase);
            return new HomeTab(h.HomeId, h.HomeName ?? "Home", text, kind, h.HomeId == selectedHomeId);
        }).ToList();
        // The bound collection is replaced only when the new tabs differ item by item under
        // default equality, so an unchanged snapshot does not clear and refill the tab strip.
        if (!tabs.SequenceEqual(Homes)) { Homes.Clear(); foreach (var t in tabs) Homes.Add(t); }
    }

    void Apply(ConnectionStatus s)
    {
        // One clock reading serves every duration and rate in this pass, so they all agree with
        // one another.
        var now = clock.GetUtcNow();

        Phase = s.Phase;
        IsPaired = true;
        IsConnected = s.Phase is ConnectionPhase.Tunnelled;
        SelectedHomeName = s.HomeName ?? "Home";

        (StatusTitle, StatusKind) = s.Phase switch
        {
            ConnectionPhase.Tunnelled => ("Connected", "accent"),
            ConnectionPhase.Connecting => ("Connecting…", "info"),
            ConnectionPhase.Reconnecting => ("Reconnecting…", "warn"),
            ConnectionPhase.Queued => ("Waiting for the host", "warn"),
            ConnectionPhase.Problem => ("Not connected", "danger"),
            _ => ("Not connected", "neutral"),
        };
        // The connected-for duration is shown only when the home is tunnelled and reports a start
        // time; otherwise the service's own message is shown.
        StatusDetail = s.Phase is ConnectionPhase.Tunnelled && s.ConnectedSinceUtc is { } since
            ? $"Traffic is leaving the internet from {SelectedHomeName} · connected for {Format.Duration(now - since)}"
            : s.Message;
        SessionDetail = s.Phase is ConnectionPhase.Tunnelled
            ? $"Session held by this device · lease renewed {Format.Ago(s.LastHeartbeatUtc is { } hb ? now - hb : null)}"
            : s.ActiveElsewhere is { } who ? $"'{who}' is connected to {SelectedHomeName}" : string.Empty;

        VpnAddress = s.TunnelAddress?.Split('/')[0] ?? "—";
        GatewayText = s.HostTunnelAddress is { } gw ? $"{SelectedHomeName} gateway {gw}" : string.Empty;

        Latency = s.LatencyMs is { } ms ? $"{ms:0} ms" : "—";
        LatencyDetail = $"handshake {Format.Ago(s.LastHandshakeUtc is { } hs ? now - hs : null)}";

        // The rate is computed only while connected, with a baseline, and when neither counter
        // went down. Example: received grows from 1,000,000 to 3,500,000 bytes over 2 s, so
        // 2,500,000 bytes over 2 s goes to Format.Mbps. After a counter drop, the previous text
        // stays and only the baseline moves.
        if (IsConnected && lastSample is { } prev && s.ReceivedBytes >= lastRx && s.SentBytes >= lastTx)
        {
            var seconds = (now - prev).TotalSeconds;
            Throughput = $"↓ {Format.Rate(Format.Mbps(s.ReceivedBytes - lastRx, seconds))}";
            ThroughputDetail = $"↑ {Format.Rate(Format.Mbps(s.SentBytes - lastTx, seconds))} · {Format.Bytes(s.ReceivedBytes + s.SentBytes)} this session";
        }
        else if (IsConnected is false)
        {
            Throughput = "—";
            ThroughputDetail = string.Empty;
        }
        // The baseline is updated on every call, connected or not, so the first sample of a new
        // session only sets it.
        lastRx = s.ReceivedBytes; lastTx = s.SentBytes; lastSample = now;

        NormalIp = s.NormalPublicIp ?? "—";

        // Dropping the connection re-arms AutoVerifyAsync for the next connection.
        if (IsConnected is false) verifiedThisSession = false;
    }

    /// <summary>
    /// Only the phase and status lines change; tabs, addresses and the verdict keep their last
    /// values until the next snapshot.
    /// </summary>
    public void ApplyServiceDown()
    {
        Phase = ConnectionPhase.Problem;
        IsConnected = false;
        StatusTitle = "Service not running";
        StatusKind = "danger";
        StatusDetail = "solvaDor can't connect until its background service is running.";
        SessionDetail = string.Empty;
    }

    public void ApplyApps(AppsView apps)
    {
        ArgumentNullException.ThrowIfNull(apps);
        ModeText = apps.Mode is RoutingMode.PerApplication ? "Per-app routing" : "Full tunnel";
        LockOn = apps.ConnectionLock;

        // Only the first four apps are previewed here; the full list is on the Applications page.
        var summaries = apps.Apps.Take(4).Select(a => new AppSummary(
            a.DisplayName, AppsViewModel.RouteText(a.Route, a.Via), AppsViewModel.RouteKind(a.Route))).ToList();
        if (!summaries.SequenceEqual(RoutedApps)) { RoutedApps.Clear(); foreach (var sm in summaries) RoutedApps.Add(sm); }
        HasApps = RoutedApps.Count > 0;
    }

    public async Task AutoVerifyAsync()
    {
        // The flag is set before awaiting, so calls made during the check do not start another
        // one. It stays set even if the check fails, so a failure is not retried automatically.
        if (IsConnected && verifiedThisSession is false && verifying is false)
        {
            verifiedThisSession = true;
            await VerifyAsync();
        }
    }

    [RelayCommand]
    async Task VerifyAsync()
    {
        // The home id is captured here so the result can be compared with the selection once the
        // await returns.
        if (verifying || selectedHomeId is not { } home) return;
        verifying = true;
        VerificationText = "Checking with independent IP services…";
        VerificationKind = "info";

        try
        {
            var report = await client.VerifyAsync(home);
            // The tab may have changed while the probe was in flight; its result belongs to the home it was run on.
            if (home != selectedHomeId) return;
            NormalIp = report.NormalPublicIp?.ToString() ?? "unknown";
            TunnelIp = report.TunnelPublicIp?.ToString() ?? "not confirmed";
            ExpectedIp = report.ExpectedHomeIps.Count is 0 ? "unknown" : string.Join(", ", report.ExpectedHomeIps.Select(static i => i.ToString()));

            // Counts the services whose observed address matched the tunnel's public IP; the count
            // feeds the "Verified by N services" detail.
            var reachable = report.Observations.Count(o => o.Address is not null && o.Address.Equals(report.TunnelPublicIp));

            (VerificationText, VerificationKind) = report.Outcome switch
            {
                VerificationOutcome.Verified => ($"Verified: tunnel traffic exits from {SelectedHomeName}'s IP", "ok"),
                VerificationOutcome.Unprotected => ($"Unprotected: {report.Explanation}", "danger"),
                _ => ($"Not confirmed: {report.Explanation}", "warn"),
            };

            if (report.Outcome is VerificationOutcome.Verified)
            {
                HomeIp = report.TunnelPublicIp.ToString();
                HomeIpDetail = $"Verified by {reachable} services";
                HomeIpKind = "accent";
            }
            else
            {
                // When not verified, the first expected home IP is shown instead of the observed
                // one, marked warn if the outcome is Inconclusive and danger for any other
                // outcome.
                HomeIp = report.ExpectedHomeIps.Count > 0 ? report.ExpectedHomeIps[0].ToString() : "—";
                HomeIpDetail = "Not verified";
                HomeIpKind = report.Outcome is VerificationOutcome.Inconclusive ? "warn" : "danger";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // As with a result, a failure belongs to the home it was run on.
            if (home != selectedHomeId) return;
            // Only these two exception types are shown as a verdict; any other one leaves this
            // method after finally has cleared verifying.
            VerificationText = $"Could not verify: {ex.Message}";
            VerificationKind = "warn";
        }
        finally { verifying = false; }
    }

    [RelayCommand]
    async Task ToggleConnectionAsync()
    {
        // With no home selected there is nothing to connect, and IsBusy is never raised.
        if (selectedHomeId is not { } home) return;
        IsBusy = true;
        Notice = string.Empty;
        try
        {
            // The control follows the Phase as well as IsConnected: a connect that has begun must be stoppable at once.
            if (ConnectButtonText is "Disconnect") await client.DisconnectAsync(home);
            else Notice = await client.ConnectAsync(home, WaitIfBusy) ?? string.Empty;
        }
        catch (InvalidOperationException ex)
        {
            // A refusal from the service shows in the status card until the next snapshot's
            // Apply(status) overwrites it.
            StatusTitle = "Not connected"; StatusKind = "danger"; StatusDetail = ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Navigation goes through the delegate passed to the constructor.
    /// </summary>
    [RelayCommand] void ManageApps() => navigateTo(ClientPage.Applications);
    [RelayCommand] void GoToPairing() => navigateTo(ClientPage.Device);

    /// <summary>Bring the other half's window forward.</summary>
    [RelayCommand]
    void OpenHostApp() => openHost();
}
