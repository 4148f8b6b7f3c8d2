using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

/// <summary>
/// Brings the host's tunnel and data plane up at service start and takes them down at stop: the
/// WireGuard tunnel service from the host state, then NAT through WinNAT or the userspace engine,
/// then the peer gate reconciled with the recorded session.
/// </summary>
public sealed class HostRuntime(HostServices services, WireGuardTunnelService tunnel, HostNetworkManager network, Action<string> log) : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);

    private UserspaceEngine? engine;
    private string? tunnelName;

    /// <summary>The data plane that was set up; meaningful after StartAsync.</summary>
    public HostDataPlane Mode { get; private set; } = HostDataPlane.Auto;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var state = services.Repository.Read(s => s);
        var store = services.Repository.Store;
        tunnel.EnsureAvailable();

        // The config is rendered again at every start, so a changed port or subnet takes effect.
        HostSetup.WriteTunnelConfig(store, state);
        tunnelName = state.TunnelName;
        try
        {
            // A tunnel left over from a crash is replaced rather than reused.
            if (await tunnel.GetStateAsync(state.TunnelName, cancellationToken).ConfigureAwait(false) != TunnelServiceState.NotInstalled)
            {
                await tunnel.UninstallAsync(state.TunnelName, cancellationToken).ConfigureAwait(false);
            }
            await tunnel.InstallAsync(store.ConfigPath(state), cancellationToken).ConfigureAwait(false);
            if (!await tunnel.WaitForRunningAsync(state.TunnelName, StartTimeout, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("The WireGuard tunnel service did not start.");
            }
            log($"Tunnel '{state.TunnelName}' is up on UDP {state.ListenPort} ({state.HostAddress}, {state.Subnet}).");

            Mode = state.DataPlane switch
            {
                HostDataPlane.Auto => await network.IsNatSupportedAsync(cancellationToken).ConfigureAwait(false)
                    ? HostDataPlane.WinNat
                    : HostDataPlane.Userspace,
                var configured => configured,
            };

            if (Mode == HostDataPlane.WinNat)
            {
                await network.EnableNatAsync(state.TunnelName, state.SubnetNetwork, state.ListenPort, state.ControlPort, cancellationToken).ConfigureAwait(false);
                log($"WinNAT is set up for {state.Subnet}.");
            }
            else
            {
                engine = new UserspaceEngine(state.TunnelName, state.SubnetNetwork, log);
                engine.Start();
            }
            services.ActiveDataPlane = Mode;
            var running = engine;
            services.UserspaceRunning = running is null ? null : () => running.IsRunning;

            // Only now can the gate list the tunnel's peers and drop any the session store does not
            // know.
            await services.Sessions.RestoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed start leaves no tunnel, NAT or engine behind; the original error is rethrown,
            // and a failure of the cleanup is only logged.
            try
            {
                await TearDownAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or AggregateException)
            {
                log($"Cleaning up after a failed start failed: {ex.Message}");
            }
            throw;
        }

        services.Events.Write(new HostEvent(services.Time.GetUtcNow(), HostEventType.HostStarted, null, null,
            $"{Mode}, tunnel {state.TunnelName}, UDP {state.ListenPort}, control {state.ControlPort}"));
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (tunnelName is null)
        {
            return;
        }
        await TearDownAsync(cancellationToken).ConfigureAwait(false);
        services.Events.Write(new HostEvent(services.Time.GetUtcNow(), HostEventType.HostStopped, null, null, null));
    }

    public void Dispose() => engine?.Dispose();

    private async Task TearDownAsync(CancellationToken cancellationToken)
    {
        services.ActiveDataPlane = null;
        services.UserspaceRunning = null;
        var name = tunnelName!;
        tunnelName = null;

        // Each step runs even when an earlier one failed, so as much as possible is removed; the
        // first failure is reported after all steps ran.
        List<Exception> failures = [];
        if (engine is not null)
        {
            engine.Dispose();
            engine = null;
        }
        else if (Mode == HostDataPlane.WinNat)
        {
            try
            {
                await network.DisableNatAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                failures.Add(ex);
            }
        }

        try
        {
            if (await tunnel.GetStateAsync(name, cancellationToken).ConfigureAwait(false) != TunnelServiceState.NotInstalled)
            {
                await tunnel.UninstallAsync(name, cancellationToken).ConfigureAwait(false);
            }
            log($"Tunnel '{name}' removed.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            failures.Add(ex);
        }

        if (failures.Count > 0)
        {
            throw failures.Count == 1 ? failures[0] : new AggregateException(failures);
        }
    }
}
