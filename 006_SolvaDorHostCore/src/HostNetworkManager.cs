using System.Globalization;
using SolvaDor.Core.Net;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

/// <summary>
/// The Windows networking the WinNAT data plane needs, done through PowerShell: a NAT for the tunnel
/// subnet, forwarding on the tunnel adapter, and inbound firewall rules for the WireGuard listen port
/// (UDP) and the control port (TCP).
/// </summary>
public sealed class HostNetworkManager(PowerShell powerShell)
{
    /// <summary>Name of the WinNAT instance this host owns.</summary>
    public const string NatName = "solvaDor";

    /// <summary>Every firewall rule this host adds carries this group, so one call removes them all.</summary>
    public const string FirewallGroup = "solvaDor Host";

    /// <summary>
    /// WinNAT exists on Windows 10/11 Pro and Server with the NetNat module; Home editions without it
    /// fall back to the userspace engine.
    /// </summary>
    public const string NatSupportScript =
        "if (-not (Get-Command New-NetNat -ErrorAction SilentlyContinue)) { exit 1 }; " +
        "Get-NetNat -ErrorAction Stop | Out-Null";

    /// <summary>True when this PC can run the WinNAT data plane.</summary>
    public async Task<bool> IsNatSupportedAsync(CancellationToken cancellationToken = default)
    {
        var result = await powerShell.RunAsync(NatSupportScript, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.Succeeded;
    }

    /// <summary>
    /// Sets up NAT for <paramref name="subnet"/>, forwarding on the tunnel adapter and the firewall
    /// rules. Running it again replaces what an earlier run left.
    /// </summary>
    public Task EnableNatAsync(string tunnelName, Ipv4Network subnet, int listenPort, int controlPort, CancellationToken cancellationToken = default)
        => powerShell.RunCheckedAsync(BuildEnableScript(tunnelName, subnet, listenPort, controlPort),
            "Setting up NAT and the firewall for the tunnel", cancellationToken);

    /// <summary>Removes the NAT and the firewall rules; a missing one is not an error.</summary>
    public Task DisableNatAsync(CancellationToken cancellationToken = default)
        => powerShell.RunCheckedAsync(BuildDisableScript(), "Removing NAT and the firewall rules", cancellationToken);

    internal static string BuildEnableScript(string tunnelName, Ipv4Network subnet, int listenPort, int controlPort)
    {
        ArgumentNullException.ThrowIfNull(subnet);
        // The alias is checked before it is spliced into the script, on top of the quoting done by
        // Literal.
        WireGuardTunnelService.ValidateTunnelName(tunnelName);
        var alias = PowerShell.Literal(tunnelName);
        var nat = PowerShell.Literal(NatName);
        var group = PowerShell.Literal(FirewallGroup);
        var prefix = PowerShell.Literal(subnet.ToString());
        var udp = listenPort.ToString(CultureInfo.InvariantCulture);
        var tcp = controlPort.ToString(CultureInfo.InvariantCulture);
        string[] steps =
        [
            // The tunnel adapter appears a moment after the tunnel service starts.
            "for ($i = 0; $i -lt 40; $i++) { if ((Get-NetAdapter -Name " + alias
                + " -ErrorAction SilentlyContinue).Status -eq 'Up') { break }; Start-Sleep -Milliseconds 500 }",
            // A NAT left with another prefix (the subnet changed) is replaced.
            $"$nat = Get-NetNat -Name {nat} -ErrorAction SilentlyContinue",
            $"if ($nat -and $nat.InternalIPInterfaceAddressPrefix -ne {prefix}) {{ Remove-NetNat -Name {nat} -Confirm:$false; $nat = $null }}",
            $"if (-not $nat) {{ New-NetNat -Name {nat} -InternalIPInterfaceAddressPrefix {prefix} | Out-Null }}",
            $"Set-NetIPInterface -InterfaceAlias {alias} -AddressFamily IPv4 -Forwarding Enabled",
            $"Get-NetFirewallRule -Group {group} -ErrorAction SilentlyContinue | Remove-NetFirewallRule",
            $"New-NetFirewallRule -Group {group} -DisplayName {PowerShell.Literal($"solvaDor WireGuard (UDP {udp})")} -Direction Inbound -Protocol UDP -LocalPort {udp} -Action Allow | Out-Null",
            $"New-NetFirewallRule -Group {group} -DisplayName {PowerShell.Literal($"solvaDor control (TCP {tcp})")} -Direction Inbound -Protocol TCP -LocalPort {tcp} -Action Allow | Out-Null",
            // DNS from the tunnel reaches the forwarder on the host's tunnel address.
            $"New-NetFirewallRule -Group {group} -DisplayName 'solvaDor DNS (UDP 53)' -Direction Inbound -Protocol UDP -LocalPort 53 -RemoteAddress {prefix} -Action Allow | Out-Null",
        ];
        return string.Join("; ", steps);
    }

    internal static string BuildDisableScript()
    {
        var nat = PowerShell.Literal(NatName);
        var group = PowerShell.Literal(FirewallGroup);
        return $"Get-NetNat -Name {nat} -ErrorAction SilentlyContinue | Remove-NetNat -Confirm:$false; "
            + $"Get-NetFirewallRule -Group {group} -ErrorAction SilentlyContinue | Remove-NetFirewallRule";
    }
}
