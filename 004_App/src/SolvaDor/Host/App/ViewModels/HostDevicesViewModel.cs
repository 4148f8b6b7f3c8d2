/*
 * View model for a host's device management screen. It mirrors the device list and host
 * configuration from an IHostProxy into bindable properties, creates one-use invite codes, runs
 * host checks, and applies rename, enable/disable and revoke actions. The rename, toggle and
 * revoke methods each take a DeviceItemViewModel and go through Run. Run calls the proxy, reloads
 * the whole device list through ApplyDevices, and reports the outcome via Message and MessageKind.
 * Caught exception types become a "danger" message instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Host.Core;
using SolvaDor.UI;

namespace SolvaDor.Host.App.ViewModels;

public sealed partial class HostDevicesViewModel : ObservableObject
{
    readonly IHostProxy proxy;
    readonly IDialogService dialogs;
    /// <summary>
    /// Supplies the single UTC timestamp that ApplyDevices passes to every item's Update in one
    /// pass.
    /// </summary>
    readonly TimeProvider time;

    [ObservableProperty] string summary = string.Empty;
    [ObservableProperty] string newDeviceName = string.Empty;
    [ObservableProperty] string code = string.Empty;
    [ObservableProperty] string codeExpiry = string.Empty;
    [ObservableProperty] bool hasCode;
    [ObservableProperty] string message = string.Empty;
    /// <summary>
    /// Kinds set by this class are "neutral" initially, then "ok" or "danger" through Show.
    /// </summary>
    [ObservableProperty] string messageKind = "neutral";
    [ObservableProperty] bool checking;
    /// <summary>
    /// The config fields show a dash until ApplyConfig receives a non-null config.
    /// </summary>
    [ObservableProperty] string endpoint = "—";
    [ObservableProperty] string listenPort = "—";
    [ObservableProperty] string controlPort = "—";
    [ObservableProperty] string subnet = "—";
    [ObservableProperty] string dns = "—";

    public HostDevicesViewModel(IHostProxy proxy, IDialogService dialogs, TimeProvider time)
    {
        this.proxy = proxy;
        this.dialogs = dialogs;
        this.time = time;
    }

    public ObservableCollection<DeviceItemViewModel> Items { get; } = [];
    public ObservableCollection<CheckItem> Checks { get; } = [];

    /// <summary>
    /// Defaults to the OS account name and is embedded in the invite text that CopyCode shares.
    /// </summary>
    public string HomeName { get; set; } = Environment.UserName;

    public bool HasChecks => Checks.Count > 0;

    public void ApplyConfig(HostConfigView? config)
    {
        // A null config leaves the previous values, or the dash placeholders, unchanged.
        if (config is null)
        {
            return;
        }
        Endpoint = config.EndpointHost;
        ListenPort = config.ListenPort.ToString(CultureInfo.InvariantCulture);
        ControlPort = config.ControlPort.ToString(CultureInfo.InvariantCulture);
        Subnet = config.Subnet;
        // A list with entries A and B displays as "A, B"; an empty list gives an empty string.
        Dns = string.Join(", ", config.Dns);
    }

    /// <summary>
    /// Reconciles Items in place rather than rebuilding it. Existing items keep their position; the
    /// ordering below only decides the order of updates and appends.
    /// </summary>
    public void ApplyDevices(IReadOnlyList<DeviceView> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var now = time.GetUtcNow();
        var ids = devices.Select(d => d.Id).ToHashSet();
        // ToList takes a snapshot first, because removing from Items while enumerating it would
        // throw.
        foreach (var gone in Items.Where(i => !ids.Contains(i.Id)).ToList())
        {
            Items.Remove(gone);
        }
        // Active first, then by name; revoked last.
        foreach (var device in devices
                     .OrderBy(d => d.Status == DeviceStatus.Revoked)
                     .ThenByDescending(d => d.Active)
                     .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            var item = Items.FirstOrDefault(i => i.Id == device.Id);
            if (item is null)
            {
                // The item holds this view model so its actions can reach the proxy-backed methods
                // below.
                item = new DeviceItemViewModel(this, device.Id);
                Items.Add(item);
            }
            item.Update(device, now);
        }
        // Counts every non-revoked device, including disabled ones. For example, three devices
        // with one revoked and one connected give "2 devices · 1 connected".
        var active = devices.Count(d => d.Status != DeviceStatus.Revoked);
        Summary = $"{active} device{(active == 1 ? string.Empty : "s")} · {devices.Count(d => d.Active)} connected";
    }

    [RelayCommand]
    async Task CreateCodeAsync()
    {
        try
        {
            var (code, expiry) = await proxy.PairAsync(NewDeviceName);
            // Keeps the unformatted code for CopyCode, while Code holds the web-link form for
            // display.
            rawCode = code;
            Code = InviteLink.ToWebLink(code);
            // The wording depends only on the pvj1: prefix. Expiry is shown as local hours and
            // minutes.
            CodeExpiry = code.StartsWith("pvj1:", StringComparison.Ordinal)
                ? $"Works from anywhere, no router setup · one use · expires {expiry.ToLocalTime():HH:mm} · send it only to the person you are inviting"
                : $"One use · expires {expiry.ToLocalTime():HH:mm} · needs port forwarding on this router (no solvaDor server set) · treat like a password";
            HasCode = true;
            // Clears any earlier error once a code is issued.
            Message = string.Empty;
        }
        catch (InvalidOperationException ex)
        {
            Show(ex.Message, "danger");
        }
    }

    string rawCode = string.Empty;

    [RelayCommand]
    void CopyCode()
    {
        // HasCode is set only after a successful PairAsync, so nothing is copied before the first
        // code exists.
        if (HasCode)
        {
            dialogs.CopyToClipboard(InviteLink.ShareText(rawCode, HomeName));
            Show("Invite copied. Paste it into a message to the other person (email, WhatsApp, Discord…).", "ok");
        }
    }

    [RelayCommand]
    async Task RunChecksAsync()
    {
        Checking = true;
        try
        {
            var results = await proxy.RunChecksAsync();
            // Cleared only after results arrive, so a failed run keeps the previous list.
            Checks.Clear();
            foreach (var result in results)
            {
                // For example, a Warn result gets kind "warn" and label "WARN"; unlisted statuses
                // fall back to "info".
                Checks.Add(new CheckItem(result.Name, result.Detail,
                    result.Status switch
                    {
                        CheckStatus.Pass => "ok",
                        CheckStatus.Warn => "warn",
                        CheckStatus.Fail => "danger",
                        _ => "info",
                    },
                    result.Status.ToString().ToUpperInvariant()));
            }
            // HasChecks is computed, so bindings need this explicit notification after the
            // collection changes.
            OnPropertyChanged(nameof(HasChecks));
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

    internal async Task RenameAsync(DeviceItemViewModel item)
    {
        var name = dialogs.Prompt("Rename device", $"New name for '{item.Name}':", item.Name);
        // A cancelled, blank or unchanged name makes no call. The name is trimmed before sending.
        if (!string.IsNullOrWhiteSpace(name) && name != item.Name)
        {
            await Run(() => proxy.RenameAsync(item.Id, name.Trim()), $"Renamed to '{name.Trim()}'.");
        }
    }

    internal async Task ToggleAsync(DeviceItemViewModel item)
    {
        // Only a Disabled device is re-enabled; any other state targets Disabled.
        var target = item.State == DeviceStatus.Disabled ? DeviceStatus.Active : DeviceStatus.Disabled;
        // Confirm only when taking access away — disabling a device boots its live session.
        if (target == DeviceStatus.Disabled && !dialogs.Confirm("Disable device",
                $"Block '{item.Name}'? If it is connected, its session ends now. You can enable it again later.",
                "Disable"))
        {
            return;
        }
        await Run(() => proxy.SetDeviceStatusAsync(item.Id, target),
            target == DeviceStatus.Disabled ? $"'{item.Name}' disabled." : $"'{item.Name}' enabled.");
    }

    internal async Task RevokeAsync(DeviceItemViewModel item)
    {
        if (dialogs.Confirm("Revoke device",
                $"Permanently block '{item.Name}'? Its keys can never pair again; it would need a fresh pairing as a new device. This cannot be undone.",
                "Revoke"))
        {
            await Run(() => proxy.SetDeviceStatusAsync(item.Id, DeviceStatus.Revoked), $"'{item.Name}' revoked.");
        }
    }

    /// <summary>
    /// If the refresh after a successful action throws, the success message is replaced by the
    /// error.
    /// </summary>
    async Task Run(Func<Task> action, string success)
    {
        try
        {
            await action();
            ApplyDevices(await proxy.DevicesAsync());
            Show(success, "ok");
        }
        catch (InvalidOperationException ex)
        {
            Show(ex.Message, "danger");
        }
    }

    void Show(string text, string kind)
    {
        Message = text;
        MessageKind = kind;
    }
}
