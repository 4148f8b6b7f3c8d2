/*
 * Build walks the diagnostics input section by section (header, server, settings, homes,
 * applications, history), appending newline-ended lines to one buffer, and only then runs the
 * whole text through Mask. Masking the finished text means that fields written out as they stand,
 * such as error messages and history entries, still have code-shaped and key-shaped tokens
 * replaced. Age turns time spans into short readable amounts for the timestamps. Each timestamp is
 * printed as an invariant-culture UTC string, so the report reads the same on any machine.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SolvaDor.Client.Core;

/// <summary>
/// The support transcript: what a helper needs to see to tell why a connection does not work,
/// with no key, secret or code in it. Keys are left out field by field, and whatever a free-text
/// line (a message, a history entry) might carry is masked on the way out.
/// </summary>
public static partial class ClientDiagnostics
{
    public static string Build(DiagnosticsInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var text = new StringBuilder();
        // Appends a bare '\n' instead of Environment.NewLine, so every OS produces the same line
        // endings.
        void Line(string line) => text.Append(line).Append('\n');
        // Ages are measured against input.Now, not the live clock, so the whole report is
        // consistent with its header time. For example, a value 90 s before Now prints as "(90 s
        // ago)". A null prints "never".
        string When(DateTimeOffset? utc) => utc is { } value
            ? value.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture) + $" ({Age(input.Now - value)} ago)"
            : "never";

        Line($"solvaDor client {input.Version}, report made {input.Now.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture)}");
        Line($"OS: {Environment.OSVersion}, {(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit");
        Line(string.Empty);

        Line("solvaDor server");
        if (input.Server is { } server)
        {
            Line($"  state: {server.State}{(input.UsingDefaultServer ? " (default server)" : string.Empty)}");
            Line($"  server: {server.Server ?? "-"}, this device seen from {server.ObservedAddress ?? "-"}");
            Line($"  online since: {When(server.OnlineSinceUtc)}");
            if (server.LastError is not null)
            {
                Line($"  last error: {server.LastError}");
            }
        }
        else
        {
            Line("  not set up");
        }
        // Printed in seconds to one decimal with the invariant culture; an offset of 2.04 s shows
        // as "2.0 s".
        Line($"  clock offset: {input.ClockOffset.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s");
        Line(string.Empty);

        var state = input.State;
        Line("Settings");
        Line($"  routing: {state.RoutingMode}, connection lock {(state.ConnectionLock ? "on" : "off")}, DNS {(state.DnsViaHome ? "via home" : "local")}, relay {(state.ForceRelay ? "forced" : "when needed")}");
        Line($"  adapters forwarding with a default route: {(input.ForwardingAdapters.Count == 0 ? "none" : string.Join(", ", input.ForwardingAdapters))}");
        Line(string.Empty);

        Line($"Homes ({state.Homes.Count})");
        foreach (var home in state.Homes)
        {
            var bundle = home.Bundle;
            Line($"  {home.Name} [{home.Id}] as '{home.DeviceName}' (device {home.DeviceId}), paired {When(home.PairedUtc)}");
            Line($"    endpoint {home.Endpoint}, control {home.ControlHost}:{home.ControlPort}, server route {(home.RelayDevice is null ? "none" : "yes")}");
            Line($"    tunnel {home.TunnelName}: address {bundle.ClientAddress}, host {bundle.HostTunnelAddress}, DNS {string.Join(", ", bundle.Dns)}, MTU {bundle.Mtu}");
            // Live status is matched to the stored home by id; a home without a status entry gets
            // no status lines, and with duplicate ids the first entry is used.
            var status = input.Homes.FirstOrDefault(s => s.HomeId == home.Id);
            if (status is not null)
            {
                Line($"    {status.Phase} via {status.Path ?? "-"}: {status.Message}");
                Line($"    connected since {When(status.ConnectedSinceUtc)}, heartbeat {When(status.LastHeartbeatUtc)}, handshake {When(status.LastHandshakeUtc)}");
                Line($"    received {status.ReceivedBytes} B, sent {status.SentBytes} B, normal public IP {status.NormalPublicIp}{(string.IsNullOrEmpty(status.ActiveElsewhere) ? string.Empty : ", in use by " + status.ActiveElsewhere)}");
            }
            // Tunnels are keyed by tunnel name, and a present but null entry is reported the same
            // as a missing one: "tunnel not running".
            if (input.Tunnels.TryGetValue(home.TunnelName, out var tunnel) && tunnel is not null)
            {
                Line($"    WireGuard: listen port {tunnel.ListenPort}, {tunnel.Peers.Count} peer(s)");
                foreach (var peer in tunnel.Peers)
                {
                    Line($"      peer at {peer.Endpoint}, allowed {string.Join(", ", peer.AllowedIps)}, handshake {When(peer.LatestHandshake)}, received {peer.ReceivedBytes} B, sent {peer.SentBytes} B");
                }
            }
            else
            {
                Line("    WireGuard: tunnel not running");
            }
        }
        Line(string.Empty);

        var apps = input.Apps;
        Line($"Applications ({apps.Apps.Count}), engine {apps.Engine} {(apps.EngineAvailable ? "available" : "unavailable: " + apps.EngineUnavailableReason)}");
        Line($"  mode {apps.Mode}, routing {(apps.RoutingActive ? "active" : "inactive")}, lock {(apps.LockEnforced ? "enforced" : "not enforced")}, DNS via {apps.DnsHome ?? "local"}");
        if (apps.LastError is not null)
        {
            Line($"  last error: {apps.LastError}");
        }
        foreach (var app in apps.Apps)
        {
            Line($"  {app.DisplayName}: {app.ExecutablePath}, {app.Route}{(app.Via is null ? string.Empty : " via " + app.Via)}, {app.ProcessIds.Count} process(es), connection {app.ConnectionName ?? "first connected"}");
        }
        Line(string.Empty);

        Line($"History (newest first, {input.History.Count})");
        foreach (var entry in input.History)
        {
            Line($"  {entry.Utc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture)} {entry.Message}");
        }
        // Codes are replaced before keys, on the complete text, so nothing written above escapes
        // masking.
        return Mask(text.ToString());
    }

    /// <summary>Masks pairing, invite and server codes and anything shaped like a 32-byte key.</summary>
    internal static string Mask(string text) =>
        KeyPattern().Replace(CodePattern().Replace(text, "[code removed]"), "[key removed]");

    /// <summary>
    /// Larger spans switch to larger units: under 120 s in seconds, under 2 h in minutes, under 48
    /// h in hours, otherwise in days. For example, 5400 s gives "90 min" and 100000 s gives "28 h".
    /// A negative span, from a timestamp later than Now, shows as "0 s".
    /// </summary>
    private static string Age(TimeSpan age) => age.TotalSeconds switch
    {
        < 0 => "0 s",
        < 120 => $"{age.TotalSeconds:0} s",
        < 7200 => $"{age.TotalMinutes:0} min",
        < 172_800 => $"{age.TotalHours:0} h",
        _ => $"{age.TotalDays:0} d",
    };

    /// <summary>
    /// Matches one of the three prefixes, a colon, then a run of letters, digits, '_' and '-'. The
    /// match stops at the first other character, so trailing punctuation survives.
    /// </summary>
    [GeneratedRegex("(?:pvpn1|pvj1|pvc1):[A-Za-z0-9_-]+", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();

    /// <summary>WireGuard keys are 44 base64 characters ending in '='.</summary>
    [GeneratedRegex("[A-Za-z0-9+/]{43}=", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();
}
