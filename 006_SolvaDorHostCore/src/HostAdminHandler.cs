/*
 * Dispatches named administrative pipe commands to the host's services and turns each result into
 * a PipeResponse. HandleAsync switches on the command text. Most cases pass their arguments to the
 * device registry, pairing, sessions, the repository or the optional port forwarder, and setting
 * changes are stored through the repository before any refresh or read-back. Status is built from
 * one repository read, the current tunnel state and, only while the tunnel runs, live peer
 * counters from the gate. A missing required argument or a bad data-plane mode surfaces as an
 * ArgumentException; an unknown command gets a failure response.
 */
using SolvaDor.Core.Ipc;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

public sealed class HostAdminHandler
{
    private readonly HostServices _services;
    private readonly WireGuardTunnelService _tunnel;
    private readonly IPeerGate _gate;
    /// <summary>
    /// Optional; when null, "ports" reports a fixed Off status and the port commands do nothing
    /// beyond storing the setting.
    /// </summary>
    private readonly PortForwarder? _ports;

    public HostAdminHandler(HostServices services, WireGuardTunnelService tunnel, IPeerGate gate, PortForwarder? ports = null)
    {
        _services = services;
        _tunnel = tunnel;
        _gate = gate;
        _ports = ports;
    }

    public async Task<PipeResponse> HandleAsync(PipeRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        switch (request.Command)
        {
            case "status":
                return PipeResponse.Success(await StatusAsync(cancellationToken).ConfigureAwait(false));
            case "pair":
                // The name argument is passed through as is, including null when it is absent.
                var created = _services.Pairing.CreateCode(request.Arg("name"));
                return PipeResponse.Success(new { code = created.Code, expiresUtc = created.ExpiresUtc });
            case "devices":
                return PipeResponse.Success(DeviceViews());
            case "rename":
                _services.Devices.Rename(Required(request, "device"), Required(request, "name"));
                return PipeResponse.Success();
            case "disable":
                await _services.Devices.SetStatusAsync(Required(request, "device"), DeviceStatus.Disabled, cancellationToken).ConfigureAwait(false);
                return PipeResponse.Success();
            case "enable":
                await _services.Devices.SetStatusAsync(Required(request, "device"), DeviceStatus.Active, cancellationToken).ConfigureAwait(false);
                return PipeResponse.Success();
            case "revoke":
                await _services.Devices.SetStatusAsync(Required(request, "device"), DeviceStatus.Revoked, cancellationToken).ConfigureAwait(false);
                return PipeResponse.Success();
            case "disconnect":
                return PipeResponse.Success(new
                {
                    disconnected = await _services.Sessions.TerminateAsync(null, "disconnected by host administrator", cancellationToken).ConfigureAwait(false)
                });
            case "ports":
                // Without a forwarder a fixed Off status with a short reason is returned, so the
                // reply always carries a status object.
                return PipeResponse.Success(_ports?.Status
                    ?? new PortForwardStatus(PortForwardState.Off, "Not available."));
            case "ports-auto":
                // Only the exact lowercase text "true" enables it; any other value, or a missing
                // argument, turns it off.
                var on = request.Arg("on") == "true";
                _services.Repository.Update(s => s.AutoPortForwarding = on);
                _ports?.Refresh();
                return PipeResponse.Success();
            case "ports-refresh":
                _ports?.Refresh();
                return PipeResponse.Success();
            case "dataplane":
                var mode = request.Arg("mode");
                // Without a mode the command only reports. With one, the mode is matched
                // case-insensitively ("WinNAT" becomes winnat), and an unknown mode throws before
                // anything is stored.
                if (mode is not null)
                {
                    HostDataPlane parsed = mode.ToLowerInvariant() switch
                    {
                        "auto" => HostDataPlane.Auto,
                        "userspace" => HostDataPlane.Userspace,
                        "winnat" => HostDataPlane.WinNat,
                        _ => throw new ArgumentException("Mode must be auto, userspace or winnat.")
                    };
                    _services.Repository.Update(s => s.DataPlane = parsed);
                }
                // Read back from the repository so the reply reflects what was stored; active is
                // null when the services report no active data plane.
                var configured = _services.Repository.Read(s => s.DataPlane);
                return PipeResponse.Success(new
                {
                    configured = configured.ToString(),
                    active = _services.ActiveDataPlane?.ToString()
                });
            case "history":
                // Example: count=5000 gives 1000, count=0 gives 1, and a missing or non-numeric
                // count gives 50.
                var count = int.TryParse(request.Arg("count"), out var parsedCount) ? Math.Clamp(parsedCount, 1, 1_000) : 50;
                return PipeResponse.Success(_services.Events.ReadRecent(count));
            default:
                return PipeResponse.Failure($"Unknown command '{request.Command}'.");
        }
    }

    private async Task<HostStatusView> StatusAsync(CancellationToken cancellationToken)
    {
        var state = _services.Repository.Read(m => m);
        // When the userspace data plane is active and a running check is supplied, that check
        // decides Running or Stopped. Otherwise, including userspace with no check, the WireGuard
        // tunnel service is asked for the named tunnel's state.
        TunnelServiceState tunnelState = _services.ActiveDataPlane == HostDataPlane.Userspace && _services.UserspaceRunning is not null
            ? _services.UserspaceRunning() ? TunnelServiceState.Running : TunnelServiceState.Stopped
            : await _tunnel.GetStateAsync(state.TunnelName, cancellationToken).ConfigureAwait(false);

        // Handshake / byte counters only exist while the tunnel is running. A client
        // that is authenticated but whose tunnel was stopped underneath it must not
        // be reported as connected.
        SessionView? session = null;
        if (_services.Sessions.Current is { } current)
        {
            // With the tunnel not running the peer lookup is skipped, so the view shows no
            // handshake and zero byte counts.
            WgPeerStatus? peer = tunnelState == TunnelServiceState.Running
                ? await _gate.GetPeerAsync(current.WireGuardPublicKey, cancellationToken).ConfigureAwait(false)
                : null;
            session = new SessionView(
                current.DeviceId, current.DeviceName, current.Address, current.GrantedUtc, current.ExpiresUtc,
                current.RemoteAddress, peer?.LatestHandshake, peer?.ReceivedBytes ?? 0, peer?.SentBytes ?? 0);
        }

        // Revoked devices are left out of DeviceCount. DataPlane shows the active data plane when
        // there is one and falls back to the configured setting.
        return new HostStatusView(
            Endpoint: Endpoints.Format(state.EndpointHost, state.ListenPort),
            ControlPort: state.ControlPort,
            TunnelAddress: state.HostAddress.ToString(),
            Subnet: state.Subnet,
            Tunnel: tunnelState,
            Session: session,
            DeviceCount: state.Devices.Count(d => d.Status != DeviceStatus.Revoked),
            PendingPairings: _services.Pairing.PendingCount,
            Ports: _ports?.Status,
            DataPlane: _services.ActiveDataPlane?.ToString() ?? state.DataPlane.ToString(),
            DataPlaneSetting: state.DataPlane.ToString());
    }

    private List<DeviceView> DeviceViews()
    {
        // Null with no session, so no device is flagged as the active one.
        string? activeId = _services.Sessions.Current?.DeviceId;
        // Each WireGuard public key is shown only as a fingerprint, and the device whose id
        // matches the current session is flagged as connected.
        return _services.Devices.List().Select(d => new DeviceView(
            d.Id, d.Name, d.Address, d.Status,
            SolvaDor.Core.Crypto.WireGuardKeys.Fingerprint(d.WireGuardPublicKey),
            d.CreatedUtc, d.LastConnectedUtc, d.Id == activeId, d.Note)).ToList();
    }

    /// <summary>
    /// Throws an ArgumentException naming the missing argument, and HandleAsync lets it propagate.
    /// </summary>
    private static string Required(PipeRequest request, string name)
        => request.Arg(name) ?? throw new ArgumentException($"Missing '{name}'.");
}
