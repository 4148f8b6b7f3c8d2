/*
 * Turns each named-pipe request into an action on the client's services and a PipeResponse.
 * HandleAsync dispatches on the command string and reads arguments through request.Arg. Bad or
 * impossible requests throw ArgumentException or InvalidOperationException, while an unknown
 * command returns a failure response. Commands that change pairings, app rules or routing call
 * coordinator.Step before replying, and several then return coordinator.View. ControlAsync routes
 * device-level control calls to one home's connection manager. UseServerAsync is the callback
 * pairing uses to adopt or confirm the connect server before it waits for the agent to come
 * online.
 */
using SolvaDor.Client.Core;
using SolvaDor.Client.Core.Routing;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Control;
using SolvaDor.Core.Ipc;

namespace SolvaDor.Client.Service;

/// <summary>The pipe command handler and the server switch used when pairing.</summary>
partial class ClientWorker
{
    /// <summary>
    /// Only a null 'home' argument fails here, and it fails with an ArgumentException.
    /// </summary>
    private static string RequireHomeArg(PipeRequest request) =>
        request.Arg("home") ?? throw new ArgumentException("Missing 'home'.");

    /// <summary>
    /// Adopts the invite's server when no server is stored, or when the default server is in use
    /// and the pins differ. It refuses any other mismatch, and in every accepted case it waits for
    /// the agent to report Online.
    /// </summary>
    private static async Task UseServerAsync(ConnectSettingsStore settings, ConnectAgent agent, ServerCode server, CancellationToken cancellationToken)
    {
        // First run (or "the default server"): switch to the server the invite came from.
        ConnectSettings current = settings.Load();
        string? mine = current.ServerCode;
        ServerCode? theirs = null;
        // Servers are matched by pin alone. If the stored code does not parse, sameServer is false
        // and theirs stays null, so the refusal message shows an empty host.
        bool sameServer = mine is not null && ServerCode.TryParse(mine, out theirs) && theirs!.Pin == server.Pin;
        // Example: stored pin A with UsingDefaultServer true and invite pin B switches and
        // restarts. The same settings with UsingDefaultServer false throw below. Matching pins
        // change nothing and go straight to the wait.
        if (mine is null || (current.UsingDefaultServer && !sameServer))
        {
            settings.SetServer(server.Encode());
            // The restart makes the agent reconnect under the new setting, which is why the loop
            // below polls its state.
            agent.Restart();
        }
        else if (!sameServer)
        {
            throw new InvalidOperationException($"This PC already uses a different solvaDor server ({theirs?.Host}). Invites only work from the same server.");
        }
        // At most 60 polls of 250 ms, about 15 seconds, ending early once Online. Cancellation
        // surfaces as OperationCanceledException from Task.Delay.
        for (int attempt = 0; attempt < 60 && agent.Status.State != ConnectState.Online; attempt++)
        {
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
        if (agent.Status.State != ConnectState.Online)
        {
            // Reports LastError when there is one, otherwise the state name.
            throw new InvalidOperationException(
                $"Could not reach the solvaDor server {server.Host} ({agent.Status.LastError ?? agent.Status.State.ToString()}). Check this PC's internet connection and try again.");
        }
    }

    /// <summary>
    /// A signed control call about this device to the home named by 'home', or to the only home;
    /// the home's refusal or absence becomes the failure's message.
    /// </summary>
    private static async Task<T> ControlAsync<T>(ConnectionSupervisor supervisor, ClientStateStore store, PipeRequest request, Func<IControlClient, ControlTarget, Task<T>> call)
    {
        ClientState state = store.Load();
        // A non-empty 'home' must resolve through RequireHome. Otherwise exactly one paired home
        // is used, and zero or several homes fail, the latter listing their names.
        string id = request.Arg("home") is { Length: > 0 } named ? state.RequireHome(named).Id
            : state.Homes.Count == 1 ? state.Homes[0].Id
            : throw new ArgumentException(state.Homes.Count == 0 ? "This PC is not paired with a home." : $"Which home? ({string.Join(", ", state.Homes.Select(h => h.Name))})");
        try
        {
            // A null manager for a stored home is reported as the service still starting.
            return await (supervisor.Manager(id) ?? throw new InvalidOperationException("The client service is still starting.")).ControlAsync(call).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ControlException or HttpRequestException)
        {
            // Only control refusals and HTTP failures are rewrapped. Their message is kept and the
            // original is attached as the inner exception.
            throw new InvalidOperationException($"The home did not do it: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Every command is answered from arguments already present in the request. Missing required
    /// arguments throw, and the pipe layer turns the exception into the reply.
    /// </summary>
    private static async Task<PipeResponse> HandleAsync(ConnectionSupervisor supervisor, AppRuleService apps, AppRoutingCoordinator coordinator,
        ClientPairingService pairing, ClientHistory history, ClientStateStore store, PipeRequest request, CancellationToken cancellationToken)
    {
        switch (request.Command)
        {
            case "history":
                // Count defaults to 50 when absent or not a number. Parsed values clamp to 1..200,
                // so "0" gives 1 and "500" gives 200.
                return PipeResponse.Success(history.Recent(int.TryParse(request.Arg("count"), out int count) ? Math.Clamp(count, 1, 200) : 50));

            case "pair":
            {
                // Code and device name are required. A blank or whitespace 'home' is passed as
                // null.
                HomeProfile home = await pairing.PairAsync(request.Arg("code") ?? throw new ArgumentException("Missing pairing code."), request.Arg("name") ?? throw new ArgumentException("Missing device name."), string.IsNullOrWhiteSpace(request.Arg("home")) ? null : request.Arg("home"), cancellationToken).ConfigureAwait(false);
                history.Add(DateTimeOffset.UtcNow, $"Added {ClientPairingService.Describe(home)}");
                // The supervisor is updated before the coordinator steps, the same order unpair
                // keeps with ForgetAsync.
                supervisor.Sync();
                coordinator.Step();
                return PipeResponse.Success(new { home.Id, home.Name, home.Endpoint, Description = ClientPairingService.Describe(home) });
            }
            case "unpair":
            {
                string removed = await supervisor.ForgetAsync(RequireHomeArg(request), cancellationToken).ConfigureAwait(false);
                coordinator.Step();
                return PipeResponse.Success(new { Removed = removed });
            }
            case "rename":
                pairing.Rename(RequireHomeArg(request), request.Arg("name") ?? throw new ArgumentException("Missing 'name'."));
                coordinator.Step();
                return PipeResponse.Success();

            case "status":
                return PipeResponse.Success(await supervisor.GetStatusAsync(cancellationToken).ConfigureAwait(false));

            case "connect":
                // Waiting is requested only by the exact string "true".
                return PipeResponse.Success(new { Note = await supervisor.ConnectAsync(RequireHomeArg(request), request.Arg("wait") == "true", cancellationToken).ConfigureAwait(false) });

            case "disconnect":
            {
                string? id = request.Arg("home");
                // Without a 'home' argument, every home is disconnected.
                await (id is null ? supervisor.DisconnectAllAsync(cancellationToken) : supervisor.DisconnectAsync(id, cancellationToken)).ConfigureAwait(false);
                return PipeResponse.Success();
            }
            case "verify":
            {
                // The argument is resolved to the stored home's Id before the manager lookup.
                string id = store.Load().RequireHome(RequireHomeArg(request)).Id;
                return PipeResponse.Success(await (supervisor.Manager(id) ?? throw new InvalidOperationException("The client service is still starting.")).VerifyAsync(cancellationToken).ConfigureAwait(false));
            }
            case "launch":
                if (!int.TryParse(request.Arg("pid"), out int pid))
                {
                    throw new ArgumentException("Missing 'pid'.");
                }
                // An empty 'home' becomes null, and the helper flag is set only by the exact
                // string "true".
                coordinator.RegisterLaunch(pid, string.IsNullOrEmpty(request.Arg("home")) ? null : request.Arg("home"), request.Arg("helper") == "true");
                return PipeResponse.Success();

            case "launch-target":
                // A null target yields a view holding a null string.
                return PipeResponse.Success(new LaunchTargetView(coordinator.LaunchTarget(string.IsNullOrEmpty(request.Arg("home")) ? null : request.Arg("home"))?.ToString()));

            case "apps":
                coordinator.Step();
                return PipeResponse.Success(coordinator.View);

            case "apps-add":
            {
                // Children default to included; only the exact string "false" excludes them.
                AppRule rule = apps.Add(request.Arg("path") ?? throw new ArgumentException("Missing 'path'."), request.Arg("name"), request.Arg("children") != "false");
                coordinator.Step();
                return PipeResponse.Success(rule);
            }
            case "apps-remove":
                apps.Remove(request.Arg("app") ?? throw new ArgumentException("Missing 'app'."));
                coordinator.Step();
                return PipeResponse.Success();

            case "apps-icon":
                // Unlike the other app-rule commands, no Step follows an icon change.
                apps.SetIcon(request.Arg("app") ?? throw new ArgumentException("Missing 'app'."), request.Arg("icon") ?? throw new ArgumentException("Missing 'icon'."));
                return PipeResponse.Success();

            case "device-rename":
                return PipeResponse.Success(await ControlAsync(supervisor, store, request, (control, target) => control.RenameDeviceAsync(target, request.Arg("name") ?? throw new ArgumentException("Missing 'name'."), cancellationToken)).ConfigureAwait(false));

            case "notes":
                // "-" clears the note, as the command line offers.
                return PipeResponse.Success(await ControlAsync(supervisor, store, request, (control, target) => control.SetDeviceNoteAsync(target, request.Arg("note") is "-" ? null : request.Arg("note"), cancellationToken)).ConfigureAwait(false));

            case "audit":
            {
                // Defaults to 80 lines when absent or unparsable; the value is not clamped here.
                List<DeviceEventView> events = await ControlAsync(supervisor, store, request, (control, target) => control.DeviceEventsAsync(target, int.TryParse(request.Arg("lines"), out int lines) ? lines : 80, cancellationToken)).ConfigureAwait(false);
                // One text line per event: local time, the type padded to 20 characters, the
                // device name, and the detail after two spaces when present.
                return PipeResponse.Success(new { Log = string.Concat(events.Select(e => $"{e.Utc.ToLocalTime():yyyy-MM-dd HH:mm:ss}  {e.Type,-20} {e.DeviceName}{(e.Detail is null ? string.Empty : "  " + e.Detail)}\n")) });
            }
            case "apps-enable":
            case "apps-disable":
                // Both commands share this branch; enabled is true only for apps-enable.
                apps.SetEnabled(request.Arg("app") ?? throw new ArgumentException("Missing 'app'."), request.Command == "apps-enable");
                coordinator.Step();
                return PipeResponse.Success();

            case "apps-connection":
                apps.SetConnection(request.Arg("app") ?? throw new ArgumentException("Missing 'app'."), string.IsNullOrEmpty(request.Arg("home")) ? null : request.Arg("home"));
                coordinator.Step();
                return PipeResponse.Success(coordinator.View);

            case "lock":
                // Only "true" turns the lock on; any other value or absence turns it off.
                apps.SetConnectionLock(request.Arg("on") == "true");
                coordinator.Step();
                return PipeResponse.Success(coordinator.View);

            case "dns":
                // Only "home" routes DNS through the home; anything else turns it off.
                apps.SetDnsViaHome(request.Arg("via") == "home");
                coordinator.Step();
                return PipeResponse.Success(coordinator.View);

            case "relay":
            {
                string? force = request.Arg("force");
                if (force is not null)
                {
                    // Without 'force' the value is only read. "true" sets it and any other value
                    // clears it.
                    store.Update(s => s.ForceRelay = force == "true");
                }
                return PipeResponse.Success(store.Load().ForceRelay);
            }
            case "mode":
            {
                // Only these two spellings are accepted; anything else, including absence, throws.
                RoutingMode mode = request.Arg("mode") switch
                {
                    "full" => RoutingMode.FullTunnel,
                    "per-app" => RoutingMode.PerApplication,
                    _ => throw new ArgumentException("Mode must be 'full' or 'per-app'."),
                };
                apps.SetRoutingMode(mode);
                coordinator.Step();
                return PipeResponse.Success(coordinator.View);
            }
            default:
                // Unknown commands are answered with a failure instead of an exception.
                return PipeResponse.Failure($"Unknown command '{request.Command}'.");
        }
    }
}
