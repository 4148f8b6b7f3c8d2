/*
 * View model for a single home in the device view. Update copies a ConnectionStatus snapshot into
 * observable properties for binding, putting placeholder text in place of missing values. The
 * rename and remove commands pass this item back to the owning DeviceViewModel, which does the
 * work.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Client.Core;
using SolvaDor.UI;

namespace SolvaDor.Client.App.ViewModels;

public sealed partial class HomeItemViewModel : ObservableObject
{
    private readonly DeviceViewModel _owner;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string endpoint = "—";

    [ObservableProperty]
    private string deviceName = "—";

    [ObservableProperty]
    private string vpnAddress = "—";

    [ObservableProperty]
    private string state = string.Empty;

    [ObservableProperty]
    private string kind = "neutral";

    [ObservableProperty]
    private string session = string.Empty;

    public HomeItemViewModel(DeviceViewModel owner, string id)
    {
        _owner = owner;
        Id = id;
    }

    public string Id { get; }

    internal void Update(ConnectionStatus s, DateTimeOffset now)
    {
        Name = s.HomeName ?? "Home";
        Endpoint = s.HomeEndpoint ?? "—";
        DeviceName = s.DeviceName ?? "—";
        VpnAddress = s.TunnelAddress?.Split('/')[0] ?? "—";
        (State, Kind) = DashboardViewModel.PhaseText(s.Phase);
        // Picks one of three messages: tunnelled on this PC with its start time, in use by another
        // named device, or the default one-device notice.
        Session = s.Phase == ConnectionPhase.Tunnelled
            ? "This PC holds " + Name + "'s connection · since " +
              (s.ConnectedSinceUtc is { } since ? Format.LocalTime(since, now) : "—")
            : s.ActiveElsewhere is not null
                ? "'" + s.ActiveElsewhere + "' is using " + Name
                : "Only one device can use a home at a time";
    }

    [RelayCommand]
    private Task RenameAsync() => _owner.RenameAsync(this);

    [RelayCommand]
    private Task RemoveAsync() => _owner.RemoveAsync(this);
}
