using System.Globalization;
using System.Text.RegularExpressions;
using SolvaDor.Core.Processes;
using SolvaDor.Core.Services;

namespace SolvaDor.Core.WireGuard;

/// <summary>
/// Drives WireGuard for Windows: a tunnel is a Windows service (WireGuardTunnel$&lt;name&gt;)
/// installed from a .conf file by wireguard.exe, and its live peers are read and changed with wg.exe.
/// </summary>
public sealed partial class WireGuardTunnelService(ProcessRunner runner, WireGuardInstallation installation)
{
    private readonly WindowsServiceInstaller services = new(runner);

    /// <summary>
    /// Throws unless <paramref name="name"/> is a name WireGuard for Windows accepts: 1 to 32 letters,
    /// digits and _ = + . -
    /// </summary>
    /// <exception cref="ArgumentException">The name is not a valid tunnel name.</exception>
    public static void ValidateTunnelName(string name)
    {
        if (name is null || !TunnelName().IsMatch(name))
        {
            throw new ArgumentException(
                $"'{name}' is not a valid tunnel name (1 to 32 of letters, digits and _=+.-).", nameof(name));
        }
    }

    /// <summary>Throws when WireGuard for Windows is not installed.</summary>
    /// <exception cref="InvalidOperationException">wireguard.exe or wg.exe was not found.</exception>
    public void EnsureAvailable()
    {
        if (!installation.IsInstalled)
        {
            throw new InvalidOperationException(
                "WireGuard for Windows is not installed (wireguard.exe and wg.exe were not found in %ProgramFiles%\\WireGuard or on PATH).");
        }
    }

    /// <summary>
    /// Installs and starts the tunnel service for the .conf file at <paramref name="configPath"/>; the
    /// tunnel is named after the file.
    /// </summary>
    public Task InstallAsync(string configPath, CancellationToken cancellationToken = default)
    {
        var name = Path.GetFileNameWithoutExtension(configPath);
        ValidateTunnelName(name);
        return RunCheckedAsync(WireGuardExe, ["/installtunnelservice", configPath], $"Installing tunnel {name}", cancellationToken);
    }

    /// <summary>Stops and removes the tunnel service.</summary>
    public Task UninstallAsync(string tunnelName, CancellationToken cancellationToken = default)
    {
        ValidateTunnelName(tunnelName);
        return RunCheckedAsync(WireGuardExe, ["/uninstalltunnelservice", tunnelName], $"Removing tunnel {tunnelName}", cancellationToken);
    }

    /// <summary>The state of the tunnel's service; NotInstalled when there is no such tunnel.</summary>
    public Task<TunnelServiceState> GetStateAsync(string tunnelName, CancellationToken cancellationToken = default)
    {
        ValidateTunnelName(tunnelName);
        return services.GetStateAsync("WireGuardTunnel$" + tunnelName, cancellationToken);
    }

    /// <summary>Waits until the tunnel's service runs. False when <paramref name="timeout"/> passes first.</summary>
    public async Task<bool> WaitForRunningAsync(string tunnelName, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            if (await GetStateAsync(tunnelName, cancellationToken).ConfigureAwait(false) == TunnelServiceState.Running)
            {
                return true;
            }
            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adds the peer, or replaces the allowed IPs of an existing one, on the running tunnel.
    /// </summary>
    public Task SetPeerAsync(string tunnelName, string publicKey, IEnumerable<string> allowedIps, CancellationToken cancellationToken = default)
    {
        ValidateTunnelName(tunnelName);
        return RunCheckedAsync(
            WgExe,
            ["set", tunnelName, "peer", publicKey, "allowed-ips", string.Join(",", allowedIps)],
            $"Adding peer {publicKey} to {tunnelName}",
            cancellationToken);
    }

    public Task RemovePeerAsync(string tunnelName, string publicKey, CancellationToken cancellationToken = default)
    {
        ValidateTunnelName(tunnelName);
        return RunCheckedAsync(
            WgExe,
            ["set", tunnelName, "peer", publicKey, "remove"],
            $"Removing peer {publicKey} from {tunnelName}",
            cancellationToken);
    }

    /// <summary>
    /// Points the peer at <paramref name="endpoint"/> ("host:port"). A null
    /// <paramref name="persistentKeepalive"/> or <paramref name="allowedIps"/> leaves that setting as it is.
    /// </summary>
    public Task SetPeerEndpointAsync(
        string tunnelName,
        string publicKey,
        string endpoint,
        int? persistentKeepalive,
        IEnumerable<string>? allowedIps,
        CancellationToken cancellationToken = default)
    {
        ValidateTunnelName(tunnelName);
        List<string> arguments = ["set", tunnelName, "peer", publicKey, "endpoint", endpoint];
        if (persistentKeepalive is { } seconds)
        {
            arguments.AddRange(["persistent-keepalive", seconds.ToString(CultureInfo.InvariantCulture)]);
        }
        if (allowedIps is not null)
        {
            arguments.AddRange(["allowed-ips", string.Join(",", allowedIps)]);
        }
        return RunCheckedAsync(WgExe, arguments, $"Setting the endpoint of peer {publicKey} on {tunnelName}", cancellationToken);
    }

    /// <summary>
    /// The tunnel's live interface and peers from <c>wg show &lt;name&gt; dump</c>, or null when the
    /// tunnel is not running.
    /// </summary>
    public async Task<WgInterfaceStatus?> ShowAsync(string tunnelName, CancellationToken cancellationToken = default)
    {
        ValidateTunnelName(tunnelName);
        var result = await runner.RunAsync(WgExe, ["show", tunnelName, "dump"], cancellationToken).ConfigureAwait(false);
        return result.Succeeded ? ParseDump(result.StdOut) : null;
    }

    /// <summary>
    /// Reads the dump: the first line is the interface (private key, public key, listen port,
    /// fwmark), each further line a peer (public key, preshared key, endpoint, allowed IPs, latest
    /// handshake in Unix seconds, received bytes, sent bytes, persistent keepalive), tab-separated,
    /// with "(none)", "0" and "off" for what is not set.
    /// </summary>
    private static WgInterfaceStatus? ParseDump(string dump)
    {
        var lines = dump.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            return null;
        }

        var header = lines[0].Split('\t');
        var peers = new List<WgPeerStatus>();
        foreach (var line in lines.Skip(1))
        {
            var field = line.Split('\t');
            var handshake = long.Parse(field[4], CultureInfo.InvariantCulture);
            peers.Add(new WgPeerStatus(
                PublicKey: field[0],
                Endpoint: field[2] == "(none)" ? string.Empty : field[2],
                AllowedIps: field[3] == "(none)" ? [] : field[3].Split(','),
                LatestHandshake: handshake == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(handshake),
                ReceivedBytes: long.Parse(field[5], CultureInfo.InvariantCulture),
                SentBytes: long.Parse(field[6], CultureInfo.InvariantCulture),
                PersistentKeepalive: field[7] == "off" ? null : int.Parse(field[7], CultureInfo.InvariantCulture)));
        }

        return new WgInterfaceStatus(header[1], int.Parse(header[2], CultureInfo.InvariantCulture), peers);
    }

    private string WireGuardExe
    {
        get
        {
            EnsureAvailable();
            return installation.WireGuardPath!;
        }
    }

    private string WgExe
    {
        get
        {
            EnsureAvailable();
            return installation.WgPath!;
        }
    }

    private async Task RunCheckedAsync(string fileName, IEnumerable<string> arguments, string activity, CancellationToken cancellationToken)
    {
        var result = await runner.RunAsync(fileName, arguments, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"{activity} failed: {result.Output}");
        }
    }

    [GeneratedRegex(@"^[a-zA-Z0-9_=+.-]{1,32}\z")]
    private static partial Regex TunnelName();
}
