using SolvaDor.Client.Core.Routing;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Client.Core;

/// <summary>
/// The client's adapter over the Core WireGuard machinery, under the name the rest of the client uses.
/// </summary>
public interface ITunnelDriver
{
    string TunnelName { get; }

    Task<bool> IsInstalledAsync(CancellationToken cancellationToken = default);

    Task InstallAsync(WireGuardConfig config, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the tunnel down and removes its adapter.
    /// </summary>
    Task UninstallAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The home host's peer with its live handshake and transfer counters, or null when the tunnel
    /// is down. This is what distinguishes "tunnel is up" from "traffic actually exits through home".
    /// </summary>
    Task<WgPeerStatus?> GetHostPeerAsync(string hostPublicKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the machine-wide routing that <paramref name="mode"/> requires. Called once after the
    /// tunnel connects.
    /// </summary>
    Task PrepareRoutingAsync(RoutingMode mode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Points one installed peer at a new endpoint without touching its AllowedIPs, so routing is
    /// unchanged.
    /// </summary>
    public Task SetPeerEndpointAsync(string publicKey, string endpoint, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// The adapters currently carrying the default route with forwarding enabled, excluding the tunnel
    /// itself.
    /// </summary>
    public Task<IReadOnlyList<string>> ForwardingAdaptersAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}

/// <summary>
/// The Windows implementation. It owns only driver concerns, service lifecycle and configuration
/// writing.
/// </summary>
public sealed class WireGuardTunnelDriver(
    string tunnelName,
    WireGuardTunnelService tunnel,
    ClientStateStore store,
    PowerShell powerShell) : ITunnelDriver
{
    public string TunnelName { get; } = tunnelName;

    /// <summary>
    /// What <see cref="ITunnelDriver.PrepareRoutingAsync"/> does for per-application mode: put the
    /// tunnel on the default route at an explicit metric.
    /// </summary>
    internal static string BuildPerAppRouteScript(string alias)
    {
        // The alias is checked before being spliced into the script, on top of the quoting done by
        // Literal.
        WireGuardTunnelService.ValidateTunnelName(alias);
        var literal = PowerShell.Literal(alias);
        // Invariant culture keeps the number free of group separators, so PowerShell receives the
        // plain 9000.
        var metric = 9000.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string[] steps =
        [
            // Wait for the adapter to come up.
            "for ($i = 0; $i -lt 40; $i++) { if ((Get-NetAdapter -Name " + literal
                + " -ErrorAction SilentlyContinue).Status -eq 'Up') { break }; Start-Sleep -Milliseconds 500 }",
            "Set-NetIPInterface -InterfaceAlias " + literal + " -AddressFamily IPv4 -InterfaceMetric " + metric,
            // Add the default route through the tunnel when it is missing.
            "if (-not (Get-NetRoute -InterfaceAlias " + literal + $" -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue)) {{ New-NetRoute -InterfaceAlias {literal} -DestinationPrefix '0.0.0.0/0' -RouteMetric {metric} -PolicyStore ActiveStore | Out-Null }}",
        ];
        // The steps are joined with ';' into one command line and run in order.
        return string.Join("; ", steps);
    }

    public async Task<bool> IsInstalledAsync(CancellationToken cancellationToken = default)
        => await tunnel.GetStateAsync(TunnelName, cancellationToken).ConfigureAwait(false) != TunnelServiceState.NotInstalled;

    /// <summary>
    /// The adapters currently carrying an IPv4 default route with forwarding enabled.
    /// </summary>
    /// <remarks>
    /// The IPv4 gate is mandatory, not a detail. Get-NetIPInterface without -AddressFamily emits an
    /// IPv4 and an IPv6 row per adapter, so the same alias would pass once per address family.
    /// </remarks>
    public const string ForwardingAdaptersScript =
        "Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | " +
        "Where-Object { $_.InterfaceAlias -notlike 'solvador*' } | " +
        "ForEach-Object { Get-NetIPInterface -InterfaceIndex $_.InterfaceIndex -AddressFamily IPv4 -ErrorAction SilentlyContinue } | " +
        "Where-Object { $_.Forwarding -eq 'Enabled' } | " +
        "Select-Object -ExpandProperty InterfaceAlias -Unique";

    public async Task<IReadOnlyList<string>> ForwardingAdaptersAsync(CancellationToken cancellationToken = default)
    {
        var lines = await powerShell.RunAsync(ForwardingAdaptersScript, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // A failed script gives an empty list, the same as having no forwarding adapters.
        return lines.Succeeded
            ? lines.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();
    }

    public Task SetPeerEndpointAsync(string publicKey, string endpoint, CancellationToken cancellationToken = default)
        => tunnel.SetPeerEndpointAsync(TunnelName, publicKey, endpoint, 25, null, cancellationToken);

    /// <summary>
    /// Other modes need no extra route here and complete at once.
    /// </summary>
    public Task PrepareRoutingAsync(RoutingMode mode, CancellationToken cancellationToken = default)
        => mode == RoutingMode.PerApplication
            ? powerShell.RunCheckedAsync(BuildPerAppRouteScript(TunnelName), "Adding the per-app tunnel route", cancellationToken)
            : Task.CompletedTask;

    public async Task InstallAsync(WireGuardConfig config, CancellationToken cancellationToken = default)
    {
        tunnel.EnsureAvailable();
        // The config must be written before install, because the service is created from the file
        // at ConfigPath.
        store.WriteConfig(TunnelName, config);

        try
        {
            await tunnel.InstallAsync(store.ConfigPath(TunnelName), cancellationToken).ConfigureAwait(false);

            if (!await tunnel.WaitForRunningAsync(TunnelName, TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false))
            {
                // This throw goes into the catch below, so a service that never starts is
                // uninstalled as well.
                throw new InvalidOperationException("The WireGuard tunnel service did not start.");
            }
        }
        catch
        {
            // Never leave a half-created service behind after a failed install.
            await UninstallAsync(CancellationToken.None).ConfigureAwait(false);
            // The original exception is rethrown after cleanup, so callers still see why install
            // failed.
            throw;
        }
    }

    public async Task UninstallAsync(CancellationToken cancellationToken = default)
    {
        if (await tunnel.GetStateAsync(TunnelName, cancellationToken).ConfigureAwait(false) != TunnelServiceState.NotInstalled)
        {
            await tunnel.UninstallAsync(TunnelName, cancellationToken).ConfigureAwait(false);

            // Wait until the service is actually gone.
            for (var i = 0; i < 40 && await tunnel.GetStateAsync(TunnelName, cancellationToken).ConfigureAwait(false) != TunnelServiceState.NotInstalled; i++)
            {
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
        }

        // The config is deleted even when no service was installed, so the method also clears a
        // leftover file.
        store.DeleteConfig(TunnelName);
    }

    public async Task<WgPeerStatus?> GetHostPeerAsync(string hostPublicKey, CancellationToken cancellationToken = default)
    {
        if (await tunnel.GetStateAsync(TunnelName, cancellationToken).ConfigureAwait(false) != TunnelServiceState.Running)
        {
            // Any state other than Running, including an installed but stopped tunnel, counts as
            // down.
            return null;
        }

        var status = await tunnel.ShowAsync(TunnelName, cancellationToken).ConfigureAwait(false);
        // Null if the host's key is not among the peers, which is the same as the tunnel being
        // down.
        return status?.Peers.FirstOrDefault(p => p.PublicKey == hostPublicKey);
    }
}
