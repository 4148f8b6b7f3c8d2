/*
 * Runs the host window. HostMainViewModel builds the setup, dashboard and devices child models
 * over one shared proxy and chooses which one is shown. RefreshAsync is the single polling path:
 * it reads configuration and service state, then pushes results into the child models at different
 * rates. Setup's completion callback clears NeedsSetup, switches to the dashboard and refreshes.
 * Any change to Page also starts a refresh. HostSetupViewModel prefills its fields from the proxy,
 * runs the checks, and sets up the host by initializing first and then starting the service.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Core.WireGuard;
using SolvaDor.UI;

namespace SolvaDor.Host.App.ViewModels;

public sealed partial class HostMainViewModel : ObservableObject
{
    private readonly IHostProxy proxy;
    private readonly TimeProvider time;
    /// <summary>
    /// Lets a refresh triggered while another is running return at once instead of overlapping it.
    /// It is reset in finally, so a failed pass never leaves it stuck.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Counts completed refresh passes, which throttles the device and history fetches to every
    /// third pass.
    /// </summary>
    private int tick;
    /// <summary>
    /// Null until the first public IP lookup. It spaces later lookups at least five minutes apart.
    /// </summary>
    private DateTimeOffset? lastPublicIpCheck;

    public HostMainViewModel(IHostProxy proxy, IDialogService dialogs, TimeProvider? time = null)
    {
        this.proxy = proxy;
        this.time = time ?? TimeProvider.System;
        // The dashboard gets callbacks to jump to the Devices page and to request a refresh. The
        // refresh task is discarded, so it runs without being awaited.
        Dashboard = new HostDashboardViewModel(
            proxy,
            this.time,
            () => Page = HostPage.Devices,
            () => _ = RefreshAsync());
        Devices = new HostDevicesViewModel(proxy, dialogs, this.time);
        Setup = new HostSetupViewModel(proxy, () =>
        {
            NeedsSetup = false;
            Page = HostPage.Dashboard;
            _ = RefreshAsync();
        });
    }

    public HostSetupViewModel Setup { get; }

    public HostDashboardViewModel Dashboard { get; }

    public HostDevicesViewModel Devices { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPage))]
    public partial bool NeedsSetup { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPage), nameof(IsDashboard), nameof(IsDevices))]
    public partial HostPage Page { get; set; }

    /// <summary>
    /// Setup takes priority over Page. For example, with NeedsSetup true and Page set to Devices,
    /// Setup is still shown.
    /// </summary>
    public object CurrentPage => NeedsSetup
        ? Setup
        : Page == HostPage.Devices
            ? Devices
            : Dashboard;

    public bool IsDashboard
    {
        get => Page == HostPage.Dashboard;
        // Setting the property to false does nothing, so a toggle-style binding that clears it
        // cannot move the page. Only true switches to the dashboard.
        set
        {
            if (value)
            {
                Page = HostPage.Dashboard;
            }
        }
    }

    public bool IsDevices
    {
        get => Page == HostPage.Devices;
        set
        {
            if (value)
            {
                Page = HostPage.Devices;
            }
        }
    }

    [ObservableProperty]
    public partial bool ServiceRunning { get; set; } = true;

    [ObservableProperty]
    public partial string BannerText { get; set; } = string.Empty;

    /// <summary>
    /// If a refresh is already running, this one returns at once because of the refreshing guard.
    /// </summary>
    partial void OnPageChanged(HostPage value) => _ = RefreshAsync();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (refreshing)
        {
            return;
        }

        refreshing = true;
        try
        {
            // No configuration means the host is not set up yet. Setup is shown and prefilled,
            // service polling is skipped, and tick is not advanced.
            if (proxy.Config() is null)
            {
                NeedsSetup = true;
                BannerText = string.Empty;
                await Setup.PrefillAsync();
                return;
            }

            NeedsSetup = false;
            var service = await proxy.ServiceStateAsync();
            Dashboard.ApplyService(service);
            ServiceRunning = service == TunnelServiceState.Running;
            BannerText = service switch
            {
                TunnelServiceState.NotInstalled =>
                    "The host service is not installed yet. Use 'Start host service' on the dashboard to install and start it.",
                TunnelServiceState.Running => string.Empty,
                _ => "The host service is stopped: no device can connect. Use 'Start host service' on the dashboard.",
            };

            var config = proxy.Config();
            Dashboard.ApplyConfig(config);
            Devices.ApplyConfig(config);

            // For example, if the last lookup was 4 minutes ago it is skipped, and after 6 minutes
            // it runs again. The timestamp is stored before the await, so a lookup that throws
            // still waits five minutes before the next attempt.
            if (lastPublicIpCheck is null || time.GetUtcNow() - lastPublicIpCheck > TimeSpan.FromMinutes(5))
            {
                lastPublicIpCheck = time.GetUtcNow();
                await Dashboard.RefreshPublicIpAsync(config?.EndpointHost);
            }

            if (ServiceRunning)
            {
                Dashboard.ApplyStatus(await proxy.StatusAsync());
                // On the Devices page the list is fetched on every pass. On the dashboard it is
                // fetched only when tick is 0, 3, 6 and so on, which also updates the device
                // count.
                if (Page == HostPage.Devices || tick % 3 == 0)
                {
                    var devices = await proxy.DevicesAsync();
                    Devices.ApplyDevices(devices);
                    Dashboard.ApplyDeviceCount(devices);
                }

                if (Page == HostPage.Dashboard && tick % 3 == 0)
                {
                    Dashboard.ApplyEvents(await proxy.HistoryAsync(50));
                }
            }
            else
            {
                Dashboard.ApplyServiceDown();
            }

            // Reached only after a full pass with configuration present and no caught exception.
            tick++;
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            BannerText = ex.Message;
        }
        finally
        {
            refreshing = false;
        }
    }
}

public sealed partial class HostSetupViewModel : ObservableObject
{
    /// <summary>
    /// The completed callback is invoked once SetUpAsync succeeds.
    /// </summary>
    public HostSetupViewModel(IHostProxy proxy, Action completed)
    {
        this.proxy = proxy;
        this.completed = completed;
        EndpointHost = string.Empty;
        LanAddress = "this PC";
        Message = string.Empty;
        MessageKind = "neutral";
    }

    private readonly IHostProxy proxy;
    private readonly Action completed;
    /// <summary>
    /// Set before the await, so PrefillAsync does its work only once per instance, even if it is
    /// called again while the first call is still running.
    /// </summary>
    private bool prefilled;

    public ObservableCollection<CheckItem> Checks { get; } = new();

    [ObservableProperty]
    public partial string EndpointHost { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RouterHelp))]
    public partial string LanAddress { get; set; }

    [ObservableProperty]
    public partial string Message { get; set; }

    [ObservableProperty]
    public partial string MessageKind { get; set; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    [ObservableProperty]
    public partial bool Checking { get; set; }

    /// <summary>
    /// Raised again whenever LanAddress changes, through NotifyPropertyChangedFor.
    /// </summary>
    public string RouterHelp => "Nothing here is required. solvaDor also asks your router to forward UDP 51820 and TCP 51821 to this PC (" +
        LanAddress + ") automatically (UPnP or NAT-PMP, like games do); that can make some connections more direct. The checks show what this PC and network support.";

    public async Task PrefillAsync()
    {
        if (prefilled)
        {
            return;
        }

        prefilled = true;
        LanAddress = proxy.LanAddress() ?? "this PC";
        // The public IP is filled in only when the field is blank, so a value the user typed is
        // kept. A null result leaves the field empty.
        if (string.IsNullOrWhiteSpace(EndpointHost) && await proxy.PublicIpAsync() is { } address)
        {
            EndpointHost = address.ToString();
        }
    }

    [RelayCommand]
    private async Task RunChecksAsync()
    {
        Checking = true;
        try
        {
            // Earlier results are cleared first. If the call throws, the list stays empty and the
            // error appears in Message.
            Checks.Clear();
            foreach (var result in await proxy.RunChecksAsync())
            {
                // Each status is mapped to a style kind, and its label is the uppercased enum
                // name, so Warn becomes "warn" with the label "WARN".
                Checks.Add(new CheckItem(result.Name, result.Detail, result.Status switch
                {
                    SolvaDor.Core.Diagnostics.CheckStatus.Pass => "ok",
                    SolvaDor.Core.Diagnostics.CheckStatus.Warn => "warn",
                    SolvaDor.Core.Diagnostics.CheckStatus.Fail => "danger",
                    _ => "info",
                }, result.Status.ToString().ToUpperInvariant()));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Show(ex.Message, "danger");
        }
        finally
        {
            Checking = false;
        }
    }

    [RelayCommand]
    private async Task SetUpAsync()
    {
        var host = EndpointHost.Trim();
        if (host.Length == 0 && Endpoints.IsValidHost(LanAddress))
        {
            host = LanAddress;
        }

        if (!Endpoints.IsValidHost(host))
        {
            Show("That address is not valid. Leave your public IP, or enter a DNS name such as myhome.duckdns.org.", "warn");
            return;
        }

        Busy = true;
        try
        {
            Show("Creating keys and configuration…", "info");
            // Initialization must come before the service start. If it throws, the service is not
            // started and completed is not called.
            await proxy.InitializeAsync(host);
            Show("Installing and starting the host service…", "info");
            await proxy.StartServiceAsync();
            Show("Your home host is ready.", "ok");
            completed();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or UnauthorizedAccessException or FileNotFoundException)
        {
            Show(ex.Message, "danger");
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// The kind values match those used elsewhere in this class: "ok", "warn", "danger", "info" and
    /// the initial "neutral".
    /// </summary>
    private void Show(string text, string kind)
    {
        Message = text;
        MessageKind = kind;
    }
}

/// <summary>
/// Dashboard is the first member and so the default, which means Page starts on the dashboard.
/// </summary>
public enum HostPage
{
    Dashboard,
    Devices,
}
