/*
 * Backs the application-routing tab. It copies a service snapshot (AppsView) into bindable flags
 * and a list of per-app items, and it sends user edits back through the client proxy. Apply and
 * ApplyHomes set the applying flag while they change state themselves, so the generated change
 * handlers and SetConnectionAsync do not send those values back as user edits. Every edit passes
 * through RunAsync, which clears Error, calls the proxy and reloads the snapshot through Apply.
 * LaunchAsync uses the home list from ApplyHomes to decide which connection a launched app gets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.UI;

namespace SolvaDor.Client.App.ViewModels;

public sealed partial class AppsViewModel : ObservableObject
{
    private readonly IClientProxy proxy;
    private readonly IDialogService dialogs;
    /// <summary>
    /// True while this class is setting properties itself. The On…Changed handlers and
    /// SetConnectionAsync do nothing while it is set, so a snapshot being displayed is not sent
    /// back to the service.
    /// </summary>
    private bool applying;
    /// <summary>
    /// The latest home status from ApplyHomes, which LaunchAsync searches. It is empty until the
    /// first call, so until then no home counts as connected.
    /// </summary>
    private IReadOnlyList<ConnectionStatus> homes = Array.Empty<ConnectionStatus>();

    public AppsViewModel(IClientProxy proxy, IDialogService dialogs)
    {
        this.proxy = proxy;
        this.dialogs = dialogs;
        driverText = string.Empty;
        driverKind = "neutral";
        error = string.Empty;
    }

    public ObservableCollection<AppItemViewModel> Items { get; } = new();

    /// <summary>Explains the selected routing mode.</summary>
    public string ModeHelp =>
        PerApp ? "Only the apps below go via a home; several homes at once" :
                 "Everything on this PC goes via one home";

    /// <summary>
    /// PerApp and FullTunnel form a radio pair. Apply sets them as opposites, and only the one that
    /// becomes true sends a mode change.
    /// </summary>
    [ObservableProperty]
    private bool perApp;

    [ObservableProperty]
    private bool fullTunnel = true;

    /// <summary>
    /// DnsViaHome and DnsLocal form a second radio pair, handled the same way as the mode pair.
    /// </summary>
    [ObservableProperty]
    private bool dnsViaHome;

    [ObservableProperty]
    private bool dnsLocal = true;

    [ObservableProperty]
    private bool lockOn;

    /// <summary>"Off" or "On – fail-closed" for the fail-closed toggle.</summary>
    public string LockTitle => LockOn ? "On – fail-closed" : "Off";

    public string LockHelp => LockOn
        ? "Selected apps are blocked when their home is not connected"
        : "Selected apps use this network when their home is not connected";

    /// <summary>True while every home is disconnected or failed (the mode can be changed).</summary>
    [ObservableProperty]
    private bool canChangeMode = true;

    public string ModeLockedHint => CanChangeMode
        ? string.Empty
        : "Disconnect every home to change the routing mode.";

    [ObservableProperty]
    private string driverText;

    [ObservableProperty]
    private string driverKind;

    [ObservableProperty]
    private string error;

    [ObservableProperty]
    private bool hasItems;

    /// <summary>Choices for an app; launch mode always comes first.</summary>
    public ObservableCollection<ConnectionOption> ConnectionOptions { get; } =
        new() { new ConnectionOption(string.Empty, "Choose at launch") };

    /// <summary>
    /// The homes may be added or removed while this tab is open, so the per-app
    /// menus are rebuilt to match (keeping any selections that still apply).
    /// </summary>
    public void ApplyHomes(IReadOnlyList<ConnectionStatus> status)
    {
        ArgumentNullException.ThrowIfNull(status);
        homes = status;
        // All returns true for an empty list, so with no homes at all the mode can be changed.
        CanChangeMode = status.All(h =>
            h.Phase is ConnectionPhase.Off or ConnectionPhase.Problem);
        // ModeLockedHint is computed from CanChangeMode, so its change has to be raised by hand.
        OnPropertyChanged(nameof(ModeLockedHint));

        // The new menu keeps the existing launch entry first, followed by one entry per home in
        // status order.
        var options = status.Select(h => new ConnectionOption(h.HomeId, $"Always via {h.HomeName}"))
            .Prepend(ConnectionOptions[0])
            .ToList();
        // If the menu is unchanged, nothing is rebuilt, so the apps' selections are left as they
        // are.
        if (options.SequenceEqual(ConnectionOptions))
        {
            return;
        }

        // Remember each app's selection, rebuild the menu, and restore as far as
        // the (possibly changed) homes allow.
        var selections = Items.ToDictionary(i => i.Id, i => i.Connection);
        // The selections dictionary above needs unique item Ids. The flag stays set while the menu
        // is rebuilt and selections are restored, so the resulting changes are not sent to the
        // service through SetConnectionAsync.
        applying = true;
        ConnectionOptions.Clear();
        foreach (var option in options)
        {
            ConnectionOptions.Add(option);
        }
        foreach (var item in Items)
        {
            // Each item gets back the selection it had before the menu was cleared.
            item.Restore(selections[item.Id]);
        }
        applying = false;
    }

    /// <summary>
    /// Starts the app now through whichever connection it is set to use; in
    /// "choose at launch" mode the user picks one (or this PC's own, when the
    /// lock allows it).
    /// </summary>
    internal async Task LaunchAsync(AppItemViewModel item)
    {
        Error = string.Empty;
        try
        {
            // In full-tunnel mode the app is launched with no home id and false as the third
            // argument.
            if (!PerApp)
            {
                await proxy.LaunchAsync(item.Path, null, false);
            }
            else
            {
                List<ConnectionStatus> connected = homes
                    .Where(h => h.Phase == ConnectionPhase.Tunnelled)
                    .ToList();

                // An empty Connection is the "Choose at launch" entry. Any other value is the id
                // of a fixed home.
                if (item.Connection.Length > 0)
                {
                    ConnectionStatus? fixedHome = homes.FirstOrDefault(h => h.HomeId == item.Connection);
                    // This matches both a home that is no longer in the list (null) and a home
                    // that exists but is not tunnelled. The message then names the home, or says
                    // "a removed home".
                    if (fixedHome is not { Phase: ConnectionPhase.Tunnelled })
                    {
                        Error = $"{item.Name} always uses {fixedHome?.HomeName ?? "a removed home"}, " +
                                "which is not connected. Connect it on the Dashboard, or set the app to " +
                                "'Choose at launch'.";
                        return;
                    }

                    await proxy.LaunchAsync(item.Path, fixedHome.HomeId, true);
                    return;
                }

                // Each choice pairs a menu label with a home id. A null id launches without a
                // home.
                var choices = connected.Select(h => ($"Via {h.HomeName}", (string?)h.HomeId)).ToList();
                if (!LockOn)
                {
                    // The direct option is added last and only when the lock is off. For example,
                    // with two tunnelled homes and the lock off there are three choices, and
                    // picking index 2 passes null.
                    choices.Add(("Without solvaDor (this PC's own internet)", null));
                }
                // The list can only be empty when the lock is on and no home is tunnelled.
                if (choices.Count == 0)
                {
                    Error = "The connection lock is on and no home is connected. " +
                            "Connect a home on the Dashboard first.";
                    return;
                }

                string hint = connected.Count == 0
                    ? $"No home is connected, so {item.Name} can only use this PC's own internet."
                    : $"Which connection should {item.Name} use? Its child processes use the same one.";
                // Choose preselects entry 0. A null result leaves the app unlaunched.
                int? choice = dialogs.Choose($"Launch {item.Name}", hint,
                    choices.Select(c => c.Item1).ToList(), 0, "Launch");
                if (choice is int index)
                {
                    await proxy.LaunchAsync(item.Path, choices[index].Item2, true);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException
            or TimeoutException or System.ComponentModel.Win32Exception)
        {
            // Only the four listed exception types are shown in Error. Any other exception
            // propagates to the caller.
            Error = ex.Message;
        }
    }

    public void Apply(AppsView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The flag covers only the property copies. It is cleared before the item list is
        // reconciled.
        applying = true;
        PerApp = view.Mode == RoutingMode.PerApplication;
        FullTunnel = !PerApp;
        DnsViaHome = view.DnsViaHome;
        DnsLocal = !view.DnsViaHome;
        LockOn = view.ConnectionLock;

        // The driver line has three cases: launch helper without an engine ("ok"), no engine and
        // no helper ("neutral"), and an engine present, either active or merely loaded ("ok").
        if (!view.EngineAvailable)
        {
            if (view.LaunchHelper)
            {
                DriverText = "No driver needed: apps you launch from solvaDor use the chosen home "
                             + "(apps started elsewhere use this PC's internet)";
                DriverKind = "ok";
            }
            else
            {
                DriverText = "Split-tunnel driver not installed – per-app mode unavailable";
                DriverKind = "neutral";
            }
        }
        else
        {
            string label = view.RoutingActive ? "Split-tunnel driver active" : "Split-tunnel driver loaded";
            DriverText = label;
            DriverKind = "ok";
        }

        Error = view.LastError ?? string.Empty;
        applying = false;

        // Items are reconciled by Id, not rebuilt, so existing item instances survive a refresh.
        var ids = view.Apps.Select(a => a.Id).ToHashSet();
        // ToList takes a copy first, because removing from the ObservableCollection while the
        // Where query enumerates it would throw.
        foreach (var removed in Items.Where(i => !ids.Contains(i.Id)).ToList())
        {
            Items.Remove(removed);
        }
        foreach (var entry in view.Apps)
        {
            // New entries are appended at the end, so the item order can differ from view.Apps
            // after a refresh.
            var item = Items.FirstOrDefault(i => i.Id == entry.Id);
            if (item is null)
            {
                item = new AppItemViewModel(this, entry.Id);
                Items.Add(item);
            }

            item.Update(entry);
        }

        HasItems = Items.Count > 0;
        // These computed texts depend on PerApp and LockOn, which were set above, so their changes
        // are raised here.
        OnPropertyChanged(nameof(ModeHelp));
        OnPropertyChanged(nameof(LockTitle));
        OnPropertyChanged(nameof(LockHelp));
    }

    /// <summary>A short text for a route.</summary>
    public static string RouteText(AppRouteState route, string? via = null) => route switch
    {
        AppRouteState.Routed => via is null ? "Via home" : "Via " + via,
        AppRouteState.Blocked => "Blocked",
        AppRouteState.Unrouted => "Direct",
        AppRouteState.NotRunning => "Not running",
        _ => "Off",
    };

    /// <summary>The badge kind for a route.</summary>
    public static string RouteKind(AppRouteState route) => route switch
    {
        AppRouteState.Routed => "ok",
        AppRouteState.Blocked => "warn",
        AppRouteState.Unrouted => "info",
        _ => "neutral",
    };

    /// <summary>
    /// Does nothing if the picker returns null.
    /// </summary>
    [RelayCommand]
    private async Task AddAsync()
    {
        string? path = dialogs.PickExecutable();
        if (path is not null)
        {
            await RunAsync(() => proxy.AddAppAsync(path, true));
        }
    }

    internal Task SetEnabledAsync(AppItemViewModel item, bool enabled) =>
        RunAsync(() => proxy.SetAppEnabledAsync(item.Id, enabled));

    /// <summary>
    /// Ignored while the menu is being rebuilt. The empty launch-choice id is sent as null.
    /// </summary>
    internal Task SetConnectionAsync(AppItemViewModel item, string homeId) =>
        applying
            ? Task.CompletedTask
            : RunAsync(() => proxy.SetAppConnectionAsync(item.Id, homeId.Length == 0 ? null : homeId));

    internal async Task RemoveAsync(AppItemViewModel item)
    {
        // The app is removed only if the user confirms.
        if (dialogs.Confirm("Remove application",
            $"Stop routing '{item.Name}' through solvaDor?", "Remove"))
        {
            await RunAsync(() => proxy.RemoveAppAsync(item.Id));
        }
    }

    /// <summary>
    /// Only InvalidOperationException is caught here. Any other exception from the action or the
    /// reload propagates.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            Error = string.Empty;
            await action();
            // Reloading after success makes the tab show the state the service actually reports,
            // not the value the user set.
            Apply(await proxy.AppsAsync());
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            // After a failure the snapshot is reloaded once more, so the controls return to the
            // service's state.
            try
            {
                Apply(await proxy.AppsAsync());
            }
            catch (InvalidOperationException)
            {
                // The service is not reachable; keep the cached snapshot.
            }
        }
    }

    /// <summary>
    /// The discarded task cannot fault with InvalidOperationException, because RunAsync catches it.
    /// </summary>
    partial void OnPerAppChanged(bool value)
    {
        if (!applying && value)
        {
            _ = RunAsync(() => proxy.SetModeAsync(RoutingMode.PerApplication));
        }
    }

    partial void OnFullTunnelChanged(bool value)
    {
        if (!applying && value)
        {
            _ = RunAsync(() => proxy.SetModeAsync(RoutingMode.FullTunnel));
        }
    }

    partial void OnDnsViaHomeChanged(bool value)
    {
        if (!applying && value)
        {
            _ = RunAsync(() => proxy.SetDnsViaHomeAsync(true));
        }
    }

    partial void OnDnsLocalChanged(bool value)
    {
        if (!applying && value)
        {
            _ = RunAsync(() => proxy.SetDnsViaHomeAsync(false));
        }
    }

    /// <summary>
    /// Unlike the radio pairs, the lock sends both on and off to the service.
    /// </summary>
    partial void OnLockOnChanged(bool value)
    {
        if (!applying)
        {
            _ = RunAsync(() => proxy.SetLockAsync(value));
        }
    }
}
