using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolvaDor.Client.Core;
using SolvaDor.Connect.Protocol;
using SolvaDor.UI;

namespace SolvaDor.Client.App.ViewModels;

/// <summary>
/// The client's user-facing state: the status page (DESIGN.md §7.3) and the pairing dialog
/// (§7.4). It talks to the background client only through <see cref="IClientProxy"/> and knows
/// nothing about pipes or the network protocol.
/// </summary>
public sealed partial class DeviceViewModel : ObservableObject
{
    private readonly IClientProxy _proxy;
    private readonly IDialogService _dialogs;
    private readonly TimeProvider _time;

    public ObservableCollection<HomeItemViewModel> Homes { get; } = [];

    /// <summary>Section 2 of the main window: the self-explaining card when there are no homes,
    /// the recessed pairing well once there are (DESIGN.md §6.8).</summary>
    [ObservableProperty]
    private bool hasHomes;

    /// <summary>Page heading; it changes once the first home has been added.</summary>
    public string PairTitle => HasHomes ? "Add another home" : "Add your home";

    public string PairHelp => HasHomes
        ? "Got an invite from another home (a friend's PC, for example)? Click its link, or paste the whole message here."
        : "On the home PC, open solvaDor Host and choose 'Invite a device'. Then click the invite link here, or paste the whole message.";

    [ObservableProperty]
    private string networkIp = "—";

    [ObservableProperty]
    private string pairingCode = string.Empty;

    [ObservableProperty]
    private string newHomeName = string.Empty;

    /// <summary>What this device calls itself at each home it joins (PLAN.md §2.5).</summary>
    [ObservableProperty]
    private string newDeviceName = Environment.MachineName;

    [ObservableProperty]
    private string pairingMessage = string.Empty;

    /// <summary>ok, info, warn, danger or neutral — picks the colour of the pairing message.</summary>
    [ObservableProperty]
    private string pairingKind = "neutral";

    [ObservableProperty]
    private bool pairingBusy;

    /// <summary>Connection history, newest first. The times are shown in the device's own zone.</summary>
    public ObservableCollection<HistoryItem> History { get; } = [];

    /// <summary>What the support Copy button copied, and a chance to say so.</summary>
    [ObservableProperty]
    private string diagnosticsMessage = string.Empty;

    public DeviceViewModel(IClientProxy proxy, IDialogService dialogs, TimeProvider time)
    {
        _proxy = proxy;
        _dialogs = dialogs;
        _time = time;
    }

    partial void OnHasHomesChanged(bool value)
    {
        OnPropertyChanged(nameof(PairTitle));
        OnPropertyChanged(nameof(PairHelp));
    }

    /// <summary>
    /// The main window's decision when it sees a solvador://join link, handed over by the app
    /// instance that did not win tie-breaking. Pilot 2026-06-02 f: clicking the link used to
    /// restart this same instance; the code was dropped in the restart race, and the links
    /// offered to be sent are multi-use. The window carries on as this instance and brings
    /// pairing into view; the code is offered, never enrolled — the user still checks the
    /// names and clicks the button.
    /// </summary>
    public bool OfferInvite(string code, string how)
    {
        // While a pairing is in flight the box must not change under it; returning false tells the
        // caller nothing was offered.
        if (PairingBusy)
        {
            return false;
        }

        // A code equal to the one already in the box is refused, so a repeated link click neither
        // overwrites the user's edits nor resets the message.
        if (string.Equals(InviteLink.FindCode(PairingCode), code, StringComparison.Ordinal))
        {
            return false;
        }

        PairingCode = code;
        PairingMessage = how + " Check the names below, then click 'Add home'.";
        PairingKind = "info";
        return true;
    }

    /// <summary>
    /// Applies a status push: reconciles the home cards without rebuilding them (a rebuild would
    /// collapse a card the user has open), in the supplied order.
    /// </summary>
    public void ApplyStatus(IReadOnlyList<ConnectionStatus> homes)
    {
        ArgumentNullException.ThrowIfNull(homes);

        // One timestamp for the whole push, so every card's relative times are computed against
        // the same instant.
        DateTimeOffset now = _time.GetUtcNow();

        HashSet<string> ids = homes.Select(h => h.HomeId).ToHashSet();
        // Cards whose home is absent from the push are dropped first; ToList copies them so Homes
        // is not modified while being enumerated.
        foreach (HomeItemViewModel removed in Homes.Where(h => !ids.Contains(h.Id)).ToList())
        {
            _ = Homes.Remove(removed);
        }

        int position = 0;
        foreach (ConnectionStatus status in homes)
        {
            // Existing cards are found by id and updated in place; only unknown ids get a new
            // card. A card out of place is moved to its position in the push.
            HomeItemViewModel? home = Homes.FirstOrDefault(h => h.Id == status.HomeId);
            if (home is null)
            {
                home = new HomeItemViewModel(this, status.HomeId);
                Homes.Add(home);
            }

            home.Update(status, now);
            int at = Homes.IndexOf(home);
            if (at != position) Homes.Move(at, position);
            position++;
        }

        HasHomes = Homes.Count > 0;
        // The public address is taken from the first home in the push only; with no homes, or when
        // it has none, the dash placeholder is shown.
        NetworkIp = homes.Count > 0 ? homes[0].NormalPublicIp ?? "—" : "—";
    }

    /// <summary>
    /// Fetches the recent connection history and replaces the list only when something changed,
    /// so a half-open entry does not flicker. The times are shown in the device's own zone.
    /// </summary>
    public async Task RefreshHistoryAsync()
    {
        IReadOnlyList<ClientHistoryEntry> entries = await _proxy.HistoryAsync(50).ConfigureAwait(true);
        DateTimeOffset now = _time.GetUtcNow();

        List<HistoryItem> items =
        [
            .. entries.Select(e => new HistoryItem(
                Format.LocalTime(e.Utc, now),
                e.Message,
                Classify(e.Message))),
        ];

        // HistoryItem is compared element by element, so an identical fetch leaves the bound list
        // untouched and the view does not redraw.
        if (!items.SequenceEqual(History))
        {
            History.Clear();
            foreach (HistoryItem item in items)
            {
                History.Add(item);
            }
        }
    }

    /// <summary>
    /// Order matters: the first matching arm wins, so "Connected after reconnect" is ok rather than
    /// warn, and "Waiting… failed" is warn rather than danger.
    /// </summary>
    internal static string Classify(string message) => message switch
    {
        _ when message.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) ||
               message.StartsWith("Added", StringComparison.OrdinalIgnoreCase) => "ok",
        _ when message.Contains("Waiting", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("reconnect", StringComparison.OrdinalIgnoreCase) => "warn",
        _ when message.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("no longer", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("disabled", StringComparison.OrdinalIgnoreCase) => "danger",
        _ => "neutral",
    };

    // An invite link may arrive as a solvador://join/… link or as the whole invite message:
    // FindCode pulls the code out or returns null.
    [RelayCommand]
    private async Task PairAsync()
    {
        string? code = InviteLink.FindCode(PairingCode);
        if (code is null)
        {
            PairingMessage = "Paste the invite you were sent (a solvador://join/… link or the whole " +
                "message). The home PC creates it with 'Invite a device' in solvaDor Host.";
            PairingKind = "warn";
            return;
        }

        PairingBusy = true;
        // InviteCode.IsInvite picks the wording only; both kinds of code go through the same
        // PairAsync call.
        PairingMessage = InviteCode.IsInvite(code)
            ? "Contacting the home PC through the solvaDor server…"
            : "Contacting the home host…";
        PairingKind = "info";
        try
        {
            PairingMessage = await _proxy
                .PairAsync(code, NewDeviceName.Trim(), string.IsNullOrWhiteSpace(NewHomeName) ? null : NewHomeName.Trim())
                .ConfigureAwait(true);
            PairingKind = "ok";
            // The box and the name are cleared only on success, so after a failure the user can
            // retry without pasting again.
            PairingCode = string.Empty;
            NewHomeName = string.Empty;
            // History is refreshed so the new "Added" entry appears without waiting for the next
            // poll; if that fails, the poll fetches it and the pairing still reads as done.
            try { await RefreshHistoryAsync().ConfigureAwait(true); }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { }
        }
        catch (InvalidOperationException error)
        {
            PairingMessage = error.Message;
            PairingKind = "danger";
        }
        catch (TimeoutException error)
        {
            PairingMessage = error.Message;
            PairingKind = "danger";
        }
        finally
        {
            PairingBusy = false;
        }
    }

    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        // Set before the await so the user sees progress while the proxy gathers diagnostics.
        DiagnosticsMessage = "Gathering…";
        try
        {
            _dialogs.CopyToClipboard(await _proxy.DiagnosticsAsync().ConfigureAwait(true));
            DiagnosticsMessage = "Copied. Paste it into a message to whoever is helping you. It " +
                "contains no keys or invite codes.";
        }
        catch (InvalidOperationException error)
        {
            DiagnosticsMessage = "Could not gather diagnostics: " + error.Message;
        }
        catch (TimeoutException error)
        {
            DiagnosticsMessage = "Could not gather diagnostics: " + error.Message;
        }
    }

    internal async Task RenameAsync(HomeItemViewModel home)
    {
        string? name = _dialogs.Prompt("Rename home", "The name shown in solvaDor and when launching apps.", home.Name);
        // A cancelled prompt, a blank name or an unchanged name makes no call to the proxy.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == home.Name)
        {
            return;
        }

        try
        {
            await _proxy.RenameHomeAsync(home.Id, name.Trim()).ConfigureAwait(true);
            // The card is renamed only after the proxy accepts it.
            home.Name = name.Trim();
        }
        catch (InvalidOperationException error)
        {
            PairingMessage = error.Message;
            PairingKind = "danger";
        }
        catch (TimeoutException error)
        {
            PairingMessage = error.Message;
            PairingKind = "danger";
        }
    }

    internal async Task RemoveAsync(HomeItemViewModel home)
    {
        if (!_dialogs.Confirm(
            "Remove " + home.Name,
            "Disconnect from " + home.Name + " and delete this PC's keys for it? You will need a new " +
            "pairing code to use it again. Ask its owner to revoke this device too.",
            "Remove"))
        {
            return;
        }

        try
        {
            await _proxy.UnpairAsync(home.Id).ConfigureAwait(true);
            // The card is removed locally rather than waiting for the next status push; HasHomes
            // is recomputed so the pairing heading and help switch back when the last home goes.
            _ = Homes.Remove(home);
            HasHomes = Homes.Count > 0;
            // home.Name is still readable after removal from the collection, so the message can
            // name the home.
            PairingMessage = home.Name + " was removed from this PC.";
            PairingKind = "neutral";
        }
        catch (InvalidOperationException error)
        {
            PairingMessage = error.Message;
            PairingKind = "danger";
        }
        catch (TimeoutException error)
        {
            PairingMessage = error.Message;
            PairingKind = "danger";
        }
    }
}
