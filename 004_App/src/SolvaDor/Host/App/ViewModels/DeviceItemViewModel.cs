/*
 * Holds the display state of one device row. Update copies a DeviceView into observable properties
 * and derives a status label, a style kind and a toggle label from it. The three commands pass
 * this row to the owning HostDevicesViewModel's matching methods.
 */
using SolvaDor.Host.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SolvaDor.Host.App.ViewModels;

public sealed partial class DeviceItemViewModel : ObservableObject
{
    private readonly HostDevicesViewModel _owner;

    public DeviceItemViewModel(HostDevicesViewModel owner, string id)
    {
        _owner = owner;
        Id = id;
        _name = string.Empty;
        _detail = string.Empty;
        _status = string.Empty;
        // The neutral kind and the Disable label apply until the first Update replaces them.
        _kind = "neutral";
        _toggleLabel = "Disable";
    }

    public string Id { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _detail;
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _kind;
    [ObservableProperty] private string _toggleLabel;
    [ObservableProperty] private bool _isRevoked;

    /// <summary>
    /// Raw status set by Update, without raising change notifications, unlike the generated
    /// properties.
    /// </summary>
    internal DeviceStatus State { get; private set; }

    internal void Update(DeviceView d, DateTimeOffset now)
    {
        Name = d.Name;
        State = d.Status;
        IsRevoked = d.Status == DeviceStatus.Revoked;
        // If LastConnectedUtc is missing, the text reads "never" instead of a formatted local
        // time.
        Detail = $"{d.Address} · key {d.KeyFingerprint} · last connected {(d.LastConnectedUtc is { } t ? UI.Format.LocalTime(t, now) : "never")}";
        (Status, Kind) = d.Status switch
        {
            DeviceStatus.Disabled => ("Disabled", "warn"),
            DeviceStatus.Revoked => ("Revoked", "danger"),
            _ => d.Active ? ("Connected", "ok") : ("Active", "info"),
        };
        // Only a Disabled device offers Enable; every other status, Revoked included, shows
        // Disable.
        ToggleLabel = d.Status == DeviceStatus.Disabled ? "Enable" : "Disable";
    }

    [RelayCommand] private Task RenameAsync() => _owner.RenameAsync(this);
    [RelayCommand] private Task ToggleAsync() => _owner.ToggleAsync(this);
    [RelayCommand] private Task RevokeAsync() => _owner.RevokeAsync(this);
}
