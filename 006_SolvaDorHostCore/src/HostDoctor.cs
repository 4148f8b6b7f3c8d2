/*
 * Runs the host's self-checks in a fixed order and collects one result per check: WireGuard
 * installation, the host service, NAT support, the public IP, a CGNAT assessment and the endpoint
 * DNS check. The public-IP consensus feeds the last two checks, so both are judged against the
 * agreed address, or against null when there is none. The service and NAT queries turn a
 * Win32Exception into a warning instead of letting it escape, and the endpoint check reads the
 * saved host state only when the store exists.
 */
using System.ComponentModel;
using System.Net;
using SolvaDor.Core.Diagnostics;
using SolvaDor.Core.Net;
using SolvaDor.Core.Services;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

/// <summary>
/// The host's self-checks: what must be in place for clients to reach this PC and get through it.
/// Each check becomes one result; a check that cannot run reports why instead of throwing.
/// </summary>
public sealed class HostDoctor(
    WireGuardInstallation installation,
    HostNetworkManager network,
    PublicIpProbe publicIp,
    HostStateStore store)
{
    /// <summary>The Windows service the host runs as.</summary>
    public const string ServiceName = "solvador-host";

    public async Task<IReadOnlyList<CheckResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        List<CheckResult> results =
        [
            installation.IsInstalled
                ? new CheckResult("WireGuard", CheckStatus.Pass, $"WireGuard is installed ({installation.WireGuardPath}).")
                : new CheckResult("WireGuard", CheckStatus.Fail, "WireGuard for Windows is not installed. Install it from wireguard.com, then run the checks again."),
            await ServiceAsync(cancellationToken).ConfigureAwait(false),
            await NatAsync(cancellationToken).ConfigureAwait(false),
        ];

        // The 2 is the agreement the consensus needs; when it is not reached, Address is null, the
        // Public IP check warns, and null still goes on to the CGNAT and endpoint checks.
        var consensus = PublicIpConsensus.Evaluate(await publicIp.QueryAsync(cancellationToken).ConfigureAwait(false), 2);
        IPAddress? address = consensus.Address;
        results.Add(address is null
            ? new CheckResult("Public IP", CheckStatus.Warn, "The public IP could not be confirmed by two services.")
            : new CheckResult("Public IP", CheckStatus.Pass, $"The internet sees this PC as {address}."));
        results.Add(ReachabilityAssessment.AssessCgnat(address, LocalNetwork.Snapshot()));

        // The endpoint check needs the host state; a host not set up yet says so instead.
        if (store.Exists)
        {
            // The state is loaded afresh on every run, so a changed endpoint host is checked
            // without restarting anything.
            var endpoint = store.Load().EndpointHost;
            results.Add(await ReachabilityAssessment.AssessEndpointAsync(endpoint, address, cancellationToken).ConfigureAwait(false));
        }
        else
        {
            results.Add(new CheckResult("Endpoint DNS", CheckStatus.Warn, "The host is not set up yet, so there is no endpoint to check."));
        }
        // The list holds six results in the order added, whichever branches ran.
        return results;
    }

    private async Task<CheckResult> NatAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A script that does not succeed, including on an edition without New-NetNat, is a
            // warning rather than a failure, because the host then falls back to the userspace
            // engine.
            return await network.IsNatSupportedAsync(cancellationToken).ConfigureAwait(false)
                ? new CheckResult("NAT", CheckStatus.Pass, "WinNAT is available; clients' traffic is routed through it.")
                : new CheckResult("NAT", CheckStatus.Warn, "WinNAT is not available on this Windows edition; the userspace network engine is used instead.");
        }
        catch (Win32Exception ex)
        {
            return new CheckResult("NAT", CheckStatus.Warn, $"PowerShell could not be run, so NAT support is unknown: {ex.Message}");
        }
    }

    private static async Task<CheckResult> ServiceAsync(CancellationToken cancellationToken)
    {
        TunnelServiceState state;
        try
        {
            // A new installer is made for each query; the method is static and uses none of the
            // constructor's dependencies.
            state = await new WindowsServiceInstaller().GetStateAsync(ServiceName, cancellationToken).ConfigureAwait(false);
        }
        catch (Win32Exception ex)
        {
            return new CheckResult("Host service", CheckStatus.Warn, $"The service manager could not be asked: {ex.Message}");
        }
        // Running passes, NotInstalled fails, and any other state warns with the state's name in
        // the message.
        return state switch
        {
            TunnelServiceState.Running => new CheckResult("Host service", CheckStatus.Pass, "The solvaDor host service is running."),
            TunnelServiceState.NotInstalled => new CheckResult("Host service", CheckStatus.Fail, "The solvaDor host service is not installed."),
            _ => new CheckResult("Host service", CheckStatus.Warn, $"The solvaDor host service is {state}."),
        };
    }
}
