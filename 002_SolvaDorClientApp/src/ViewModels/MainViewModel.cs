using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.UI;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Client.App.ViewModels;

/// <summary>
/// Dashboard is the first member and so the default value of page, which is why the window opens on
/// it.
/// </summary>
public enum ClientPage
{
    Dashboard,
    Applications,
    Device
}

public sealed partial class MainViewModel : ObservableObject
{
    private readonly IClientProxy proxy;
    private bool refreshing;
    private int tick;
    /// <summary>
    /// A page change also raises change notifications for CurrentPage and the three Is* flags,
    /// which are all derived from it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CurrentPage), nameof(IsDashboard), nameof(IsApplications), nameof(IsDevice))] private ClientPage page;

    [ObservableProperty] private bool isHomeHost;

    [RelayCommand]
    private void OpenHost() => Dashboard.OpenHostAppCommand.Execute(null);

    [ObservableProperty] private bool serviceAvailable = true;

    [ObservableProperty] private string serviceMessage = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUpdate))]
    private string updateText = string.Empty;

    private string updateUrl = "https://vpn-downloads.example/"; // the site to download from

    public MainViewModel(IClientProxy proxy, IDialogService dialogs, TimeProvider? time = null, Action? openHostApp = null)
    {
        this.proxy = proxy;
        var clock = time ?? TimeProvider.System;
        // The dashboard navigates through this callback, which goes through Page and so runs the
        // same refresh as a sidebar click.
        Dashboard = new DashboardViewModel(proxy, clock, page => Page = page, openHostApp ?? OpenHostApp);
        Apps = new AppsViewModel(proxy, dialogs);
        Device = new DeviceViewModel(proxy, dialogs, clock);
    }

    public DashboardViewModel Dashboard { get; }
    public AppsViewModel Apps { get; }
    public DeviceViewModel Device { get; }

    /// <summary>
    /// An empty UpdateText is the only sign that no release is pending, which is why
    /// ApplyUpdate(null) clears it.
    /// </summary>
    public bool HasUpdate => UpdateText.Length > 0;

    public void ApplyUpdate(ReleaseInfo? release)
    {
        UpdateText = release is null ? string.Empty
            : $"solvaDor {release.Version} is available. Install it over this version; your homes and settings are kept.";
        // A release without a URL keeps the previous download address, so the button always has
        // somewhere to go.
        updateUrl = release?.Url ?? updateUrl;
    }

    [RelayCommand]
    private void OpenUpdate()
    {
        // UseShellExecute is needed to hand the URL to the default browser; without it
        // Process.Start treats the text as an executable path.
        Process.Start(new ProcessStartInfo(updateUrl) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Shows an invitation if the given text (a clipboard reading, for instance)
    /// contains one. The visitor still accepts it themselves.
    /// </summary>
    public void OfferInvite(string textWithCode, bool fromLink)
    {
        var code = SolvaDor.Connect.Protocol.InviteLink.FindCode(textWithCode);
        if (code is null)
        {
            return;
        }

        // The page changes only when the device page accepts the offer, so a rejected code leaves
        // the user where they were.
        if (Device.OfferInvite(code, fromLink ? "Invite opened from a link." : "Invite found on the clipboard."))
        {
            Page = ClientPage.Device;
        }
    }

    /// <summary>
    /// What the main window shows.
    /// </summary>
    public object CurrentPage => Page switch
    {
        ClientPage.Applications => Apps,
        ClientPage.Device => Device,
        _ => Dashboard
    };

    // Two-way bound to the sidebar's navigation buttons.
    public bool IsDashboard
    {
        get => Page == ClientPage.Dashboard;
        // Only a true value switches pages; the false that a navigation button receives when
        // another one is chosen is ignored, so it cannot undo the new choice.
        set { if (value) Page = ClientPage.Dashboard; }
    }

    public bool IsApplications
    {
        get => Page == ClientPage.Applications;
        // Same rule as IsDashboard: ignore false.
        set { if (value) Page = ClientPage.Applications; }
    }

    public bool IsDevice
    {
        get => Page == ClientPage.Device;
        // Same rule as IsDashboard: ignore false.
        set { if (value) Page = ClientPage.Device; }
    }

    // When the user opens a page, put fresh data on it; never two fetches at once.
    partial void OnPageChanged(ClientPage value) => _ = RefreshAsync();

    // Keeps the view model current with the service. Connections and the service state are
    // cheap, local and safe to refresh every couple of seconds. What a service listed these
    // apps needs an HTTP call that phones a server on the Internet, and a poison message can
    // make the same server slow every answer; so the app list is fetched only when the
    // Applications page is open or someone asks, and a fetch that fails shows a reason once
    // instead of a blank page every two seconds.
    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (refreshing)
        {
            return;
        }

        // The flag is set before the first await, so a call that arrives while this one is waiting
        // returns at once instead of starting a second fetch.
        refreshing = true;
        try
        {
            ServiceAvailable = await proxy.EnsureReadyAsync();
            // Asked once: whether this PC is a home too, for the sidebar's way to the host app.
            if (tick == 0)
            {
                IsHomeHost = await proxy.IsHomeHostAsync();
            }
            // The service is asked for a reason only when it is unavailable; when it is reachable
            // the message is emptied so an old reason does not linger.
            ServiceMessage = ServiceAvailable ? string.Empty : await DescribeServiceProblemAsync();

            // Every second tick, or at once when the Dashboard was just opened or the
            // service came back; there is no reason to ask once a second.
            if (tick % 2 == 0 || Dashboard.Connections.Count == 0)
            {
                Dashboard.Reload(await proxy.ConnectionsAsync());
            }

            Apps.UpdateService(
                await proxy.ServiceStateAsync() == TunnelServiceState.Running,
                !proxy.IsConnectedToOtherPc);
        }
        finally
        {
            // Cleared in finally so a failed call to the service never leaves every later refresh
            // blocked.
            refreshing = false;
            // unchecked lets the counter wrap from int.MaxValue to int.MinValue instead of
            // throwing; the remainder of a negative count is 0 or -1, so the even/odd alternation
            // keeps going after the wrap.
            tick = unchecked(tick + 1);
        }

        // Outside the gate: a user's own Refresh during a poll now gets the list on the
        // Applications page instead of being ignored behind the timer's refresh.
        if (Page == ClientPage.Applications)
        {
            await Apps.AfterPollAsync();
        }

        // The device page shows the same homes as the dashboard, and the recent history.
        if (Page == ClientPage.Device && ServiceAvailable)
        {
            Device.ApplyStatus(Dashboard.Connections);
            try
            {
                await Device.RefreshHistoryAsync();
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                // The service went away since it answered; the next poll says why.
            }
        }
    }

    /// <summary>
    /// Start the host app next to this exe.
    /// </summary>
    private static void OpenHostApp()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "solvaDor Host.exe");
        if (File.Exists(path))
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
            catch (Win32Exception) { /* the installer puts the two side by side; if not, nothing to start */ }
        }
    }

    // A human reason the background service cannot be reached; asks it once, and says
    // why there is no state yet instead of leaving an empty page.
    private async Task<string> DescribeServiceProblemAsync()
    {
        TunnelServiceState state;
        try
        {
            state = await proxy.ServiceStateAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or TimeoutException)
        {
            // Could not even ask: the pipe is gone or refuses; report it like the rest of
            // the state choices below rather than as a crash.
            state = TunnelServiceState.Unknown;
        }

        // Unknown, including a failed query, and any other state fall through to the generic
        // message.
        return state switch
        {
            TunnelServiceState.NotInstalled =>
                "solvaDor isn't set up on this PC yet: the client service is not installed. Install WireGuard, then run 'solvador-client service install' as administrator (see SETUP.md).",
            TunnelServiceState.StartPending => "The solvaDor client service is starting…",
            TunnelServiceState.Stopped or TunnelServiceState.Stopping =>
                "The solvaDor client service is stopped. Start it with 'solvador-client service start' as administrator.",
            TunnelServiceState.Running =>
                "The solvaDor client service is running but not answering. Try again in a moment, or restart it.",
            _ => "The solvaDor client service can't be reached."
        };
    }
}
