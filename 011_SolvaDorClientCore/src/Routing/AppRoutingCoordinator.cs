using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using SolvaDor.Core.Windows;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// The whole per-app routing story in one place: which executables the users
/// named, which homes are connected, which processes currently run what, and —
/// from those — the exclusions plus the DNS rule the platform applies.
/// Every step is idempotent: plans are equatable, and
/// both engines skip work when the plan did not change.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AppRoutingCoordinator
{
    private readonly ClientStateStore store;
    private readonly IProcessSnapshotProvider processes;
    private readonly ILeakGuard guard;
    private readonly IAppRoutingEngine engine;
    private readonly Func<IReadOnlyList<ConnectedHome>> connected;
    private readonly Func<string, ulong?> tunnelLuid;
    private readonly Action<string> log;
    private readonly Func<IPAddress?, Task>? setDns;
    private readonly bool launchHelperInstalled;
    private readonly object gate = new();
    private readonly Dictionary<int, LaunchRegistration> launches = new();
    private LeakGuardPlan? applied;
    private AppRoutingPlan? routedPlan;
    private bool routingCleared;
    private bool dnsKnown;
    private IPAddress? dnsApplied;
    private AppsView view;

    public AppRoutingCoordinator(
        ClientStateStore store, IProcessSnapshotProvider processes, ILeakGuard guard, IAppRoutingEngine engine,
        Func<IReadOnlyList<ConnectedHome>> connected, Func<string, ulong?> tunnelLuid, Action<string> log,
        Func<IPAddress?, Task>? setDns = null, bool launchHelperInstalled = false)
    {
        this.store = store;
        this.processes = processes;
        this.guard = guard;
        this.engine = engine;
        this.connected = connected;
        this.tunnelLuid = tunnelLuid;
        this.log = log;
        this.setDns = setDns;
        this.launchHelperInstalled = launchHelperInstalled;
        view = new AppsView(
            ConnectionLock: false, LockEnforced: false, engine.Name, engine.IsAvailable, engine.UnavailableReason,
            Array.Empty<AppStatusView>(), LastError: null);
    }

    /// <summary>Whether per-launch starts go through the elevated launch helper instead.</summary>
    public bool UsesLaunchHelper => launchHelperInstalled && !engine.IsAvailable;

    /// <summary>
    /// The address a helper-started process must be bound to instead of the
    /// physical adapter, or null for "as usual, no special binding".
    /// </summary>
    public IPAddress? LaunchTarget(string? homeIdOrName)
    {
        lock (gate)
        {
            var state = store.Load();
            if (state.RoutingMode != RoutingMode.PerApplication)
            {
                throw new InvalidOperationException("Choosing a connection per launch needs per-application mode.");
            }
            if (homeIdOrName is null)
            {
                if (state.ConnectionLock)
                {
                    throw new InvalidOperationException("The connection lock is on: apps cannot be launched without solvaDor.");
                }
                return null;
            }
            // The same checks as RegisterLaunch run here, so a launch that is refused here would
            // also be refused at registration.
            var home = state.RequireHome(homeIdOrName);
            var up = connected().FirstOrDefault(c => c.HomeId == home.Id)
                ?? throw new InvalidOperationException($"{home.Name} is not connected.");
            // A working engine route needs no binding.
            if (engine.IsAvailable)
            {
                return null;
            }
            // Without a working engine, a per-launch home is served only by binding the helper's
            // process to the tunnel address. Otherwise the engine's reason is raised.
            return launchHelperInstalled ? up.TunnelAddress : throw new InvalidOperationException(engine.UnavailableReason);
        }
    }

    /// <summary>What a UI should show (read under the gate).</summary>
    public AppsView View
    {
        get { lock (gate) { return view; } }
    }

    /// <summary>
    /// Remembers that a process was started per launch. In per-application mode
    /// the next step gives it routes through the chosen home.
    /// </summary>
    public void RegisterLaunch(int pid, string? homeIdOrName, bool viaHelper = false)
    {
        lock (gate)
        {
            var state = store.Load();
            if (state.RoutingMode != RoutingMode.PerApplication)
            {
                throw new InvalidOperationException("Choosing a connection per launch needs per-application mode.");
            }
            string? homeId = null;
            if (homeIdOrName is null)
            {
                if (state.ConnectionLock)
                {
                    throw new InvalidOperationException("The connection lock is on: apps cannot be launched without solvaDor.");
                }
            }
            else
            {
                var home = state.RequireHome(homeIdOrName);
                if (!connected().Any(c => c.HomeId == home.Id))
                {
                    throw new InvalidOperationException($"{home.Name} is not connected.");
                }
                homeId = home.Id;
            }
            var process = processes.Take().FirstOrDefault(p => p.Pid == pid)
                ?? throw new InvalidOperationException($"Process {pid} does not exist.");
            // A registration records the creation time next to the pid, so a later process that
            // reuses the same pid is not treated as this launch. The helper flag is kept only when
            // a home was chosen.
            launches[pid] = new LaunchRegistration(pid, process.CreationTime, homeId, true,
                viaHelper && homeId is not null);
            StepLocked();
            // Helper launches are routed by binding in the helper, so the engine plan is not
            // expected to contain them.
            if (viaHelper)
            {
                return;
            }
            // After a pass, a launch with a home must show up in the applied plan. If it does not,
            // the registration is removed so a failed launch leaves no orphan entry, and the
            // engine's last error is reported.
            if (homeId is not null
                && (routedPlan is null || !routedPlan.Processes.Any(p => p.Pid == pid)))
            {
                launches.Remove(pid);
                throw new InvalidOperationException("Per-app routing could not be applied: "
                    + (view.LastError ?? "unknown error"));
            }
            // An unrouted launch is checked only when the engine works and a plan exists. Without
            // a plan there is nothing that could tag it, so nothing is thrown.
            if (homeId is null && engine.IsAvailable && routedPlan is not null
                && routedPlan.Processes.All(p => p.Pid != pid))
            {
                launches.Remove(pid);
                throw new InvalidOperationException("Could not keep the app on the local network: "
                    + (view.LastError ?? "unknown error"));
            }
        }
    }

    /// <summary>
    /// One reconciliation pass: refresh process knowledge and launch
    /// registrations, recompute the lock and per-app routes, apply what changed.
    /// Engine or OS hiccups are logged and surfaced; the next pass retries.
    /// </summary>
    public void Step()
    {
        lock (gate)
        {
            StepLocked();
        }
    }

    /// <summary>
    /// Undoes the DNS rule.
    /// </summary>
    public async Task ShutdownAsync()
    {
        if (setDns is not null)
        {
            await setDns(null).ConfigureAwait(false);
        }
    }

    private void StepLocked()
    {
        var state = store.Load();
        var rules = state.AppRules;
        var up = connected();
        var snapshot = processes.Take();
        var matches = rules.Count == 0 ? Array.Empty<AppMatch>() : AppMatcher.Match(rules, snapshot);
        // A lock with no enabled rule has nothing to restrict, so it counts as off.
        var lockOn = state.ConnectionLock && rules.Any(r => r.Enabled);
        var mode = state.RoutingMode;
        string? error = null;

        // A launch survives only while a live process has both its pid and its creation time. A
        // pid reused by a new process drops the stale registration before routes are worked out.
        // The snapshot may list a pid more than once; the first entry counts, as elsewhere here.
        var alive = snapshot.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First().CreationTime);
        foreach (var dead in launches.Values.Where(l => !alive.TryGetValue(l.Pid, out var c) || c != l.CreationTime).ToList())
        {
            launches.Remove(dead.Pid);
        }

        var homeOf = ResolveHomes(up, matches, snapshot);
        if (mode == RoutingMode.PerApplication)
        {
            error = StepRouting(state, up, matches, homeOf);
        }
        else
        {
            // Leaving per-app mode drops the routes — it is the one "off" for all
            // binding-like help, including the per-launch pins.
            error = ClearRouting();
        }
        // A DNS failure takes priority as the reported error. A routing error is shown only when
        // DNS succeeded.
        error = StepDns(state, up) ?? error;

        // The lock is on only when it is requested and at least one rule is enabled. With no
        // connected tunnels the list of LUIDs is empty, and the log reads that as the apps being
        // blocked entirely. Tunnels whose LUID is unknown are left out.
        var plan = lockOn
            ? new LeakGuardPlan(
                matches.SelectMany(m => m.ExecutablePaths).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                up.Select(h => tunnelLuid(h.TunnelName)).OfType<ulong>().ToList())
            : LeakGuardPlan.Off;
        // The guard is called again only when the plan differs. After a failure applied is null,
        // so the next pass reapplies even an unchanged plan.
        if (applied is null || !plan.SameAs(applied))
        {
            try
            {
                guard.Apply(plan);
                applied = plan;
                log(plan.IsOff
                    ? "Connection lock off."
                    : plan.TunnelLuids.Count == 0
                        ? $"Connection lock: {plan.ExecutablePaths.Count} app(s) blocked while no home is connected."
                        : $"Connection lock: {plan.ExecutablePaths.Count} app(s) restricted to solvaDor tunnels.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                // Clearing the applied plan makes the status show the lock as not active and
                // forces a retry next pass.
                applied = null;
                error = ex.Message;
                log("Applying the connection lock failed: " + ex.Message);
            }
        }

        var routingActive = routedPlan is not null;
        // The helper's own children are routed too; the status panel mirrors that.
        var helperHomes = HelperHomes(up, snapshot);
        var byRule = matches.ToDictionary(m => m.Rule.Id);
        var names = state.Homes.ToDictionary(h => h.Id, h => h.Name);
        var statuses = rules.Select(rule =>
        {
            byRule.TryGetValue(rule.Id, out var match);
            var pids = match?.Processes.Select(p => p.Pid).ToList() ?? new List<int>();
            var exe = match?.ExecutablePaths.Where(p => !AppPaths.SamePath(p, rule.ExecutablePath)).ToList()
                      ?? new List<string>();
            // Outside per-app mode every running app is shown as going through the first connected
            // home.
            var connection = mode == RoutingMode.PerApplication
                ? (routingActive
                    ? pids.Select(p => homeOf.GetValueOrDefault(p)).FirstOrDefault(h => h is not null)
                    : pids.Select(p => helperHomes.GetValueOrDefault(p)).FirstOrDefault(h => h is not null))?.Name
                : up.Count > 0 ? up[0].Name : null;
            var routeState = mode switch
            {
                _ when !rule.Enabled => AppRouteState.Disabled,
                _ when pids.Count == 0 => AppRouteState.NotRunning,
                _ when connection is null
                    => lockOn && applied is not null && !applied.IsOff ? AppRouteState.Blocked : AppRouteState.Unrouted,
                _ => AppRouteState.Routed,
            };
            return new AppStatusView(rule.Id, rule.DisplayName, rule.ExecutablePath, rule.Enabled,
                rule.IncludeChildProcesses, pids, exe, routeState, connection, rule.Connection,
                rule.Connection is null ? null : names.GetValueOrDefault(rule.Connection));
        }).ToList();
        view = new AppsView(
            state.ConnectionLock,
            LockEnforced: applied is not null && !applied.IsOff,
            Engine: UsesLaunchHelper ? "launch helper" : engine.Name,
            EngineAvailable: engine.IsAvailable,
            EngineUnavailableReason: engine.UnavailableReason,
            statuses,
            LastError: error,
            Mode: mode,
            // The status says "routed" whether the process was routed from here or
            // by the helper.
            RoutingActive: routingActive || helperHomes.Count > 0,
            DnsViaHome: state.DnsViaHome,
            DnsHome: dnsApplied is null ? null : up.FirstOrDefault(h => h.HostTunnelAddress.Equals(dnsApplied))?.Name,
            LaunchHelper: UsesLaunchHelper);
    }

    /// <summary>
    /// Processes started through the helper and their children, resolved against
    /// the live snapshot (a parent counts only if it is not younger than its child).
    /// </summary>
    private Dictionary<int, ConnectedHome> HelperHomes(IReadOnlyList<ConnectedHome> up, IReadOnlyList<ProcessInfo> snapshot)
    {
        var result = new Dictionary<int, ConnectedHome>();
        var roots = launches.Values.Where(l => l.ViaHelper).ToList();
        if (roots.Count == 0)
        {
            return result;
        }
        // The snapshot may list a pid more than once. Grouping keeps the first entry, so
        // ToDictionary cannot throw on a duplicate.
        var byPid = snapshot.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        var children = snapshot
            .Where(p => p.ParentPid != p.Pid
                        && byPid.TryGetValue(p.ParentPid, out var parent)
                        && parent.CreationTime != 0
                        && parent.CreationTime <= p.CreationTime)
            .ToLookup(p => p.ParentPid);
        foreach (var launch in roots)
        {
            var home = up.FirstOrDefault(h => h.HomeId == launch.HomeId);
            if (home is null)
            {
                continue;
            }
            var queue = new Queue<int>(new[] { launch.Pid });
            while (queue.Count > 0)
            {
                var pid = queue.Dequeue();
                if (!result.TryAdd(pid, home))
                {
                    continue;
                }
                foreach (var child in children[pid])
                {
                    queue.Enqueue(child.Pid);
                }
            }
        }
        return result;
    }

    private Dictionary<int, ConnectedHome> ResolveHomes(IReadOnlyList<ConnectedHome> up, IReadOnlyList<AppMatch> matches, IReadOnlyList<ProcessInfo> snapshot)
    {
        var result = new Dictionary<int, ConnectedHome>();
        if (launches.Count > 0)
        {
            var byPid = snapshot.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
            // Parent/child links treated as the same identity check as everywhere
            // else: a parent that is itself gone cannot own anything.
            var children = snapshot
                .Where(p => p.ParentPid != p.Pid
                            && byPid.TryGetValue(p.ParentPid, out var parent)
                            && parent.CreationTime != 0
                            && parent.CreationTime <= p.CreationTime)
                .ToLookup(p => p.ParentPid);
            foreach (var launch in launches.Values)
            {
                // A launch whose home is no longer connected stays in the map
                // but gets no route.
                var home = launch.HomeId is null ? null : up.FirstOrDefault(h => h.HomeId == launch.HomeId);
                var queue = new Queue<int>(new[] { launch.Pid });
                while (queue.Count > 0)
                {
                    var pid = queue.Dequeue();
                    // The first claim on a pid wins. Launches are walked before rule matches, so a
                    // per-launch choice beats a rule's home, and a pid shared by two trees keeps
                    // the home of the tree seen first. The TryAdd also stops the walk from looping
                    // on a cycle.
                    if (!result.TryAdd(pid, home))
                    {
                        continue;
                    }
                    foreach (var child in children[pid])
                    {
                        queue.Enqueue(child.Pid);
                    }
                }
            }
        }
        foreach (var match in matches)
        {
            var fixedHome = match.Rule.Connection;
            var home = fixedHome is not null ? up.FirstOrDefault(h => h.HomeId == fixedHome)
                : up.Count > 0 ? up[0] : null;
            foreach (var process in match.Processes)
            {
                // A matched process that already has a home from a launch keeps it. Without a
                // pinned connection a rule falls back to the first connected home, or to null when
                // nothing is connected.
                result.TryAdd(process.Pid, home);
            }
        }
        return result;
    }

    private string? StepRouting(
        ClientState state, IReadOnlyList<ConnectedHome> up, IReadOnlyList<AppMatch> matches,
        Dictionary<int, ConnectedHome> homeOf)
    {
        var enabled = state.AppRules.Where(r => r.Enabled).ToList();
        // With no connected home, or nothing to route, everything is cleared instead of applying
        // an empty plan.
        if (up.Count == 0 || (enabled.Count == 0 && launches.Count == 0))
        {
            return ClearRouting();
        }
        var apps = enabled
            .Select(r =>
            {
                // A rule-level pin wins; otherwise route through the first connected
                // home.
                var home = r.Connection is null
                    ? up[0]
                    : up.FirstOrDefault(h => h.HomeId == r.Connection);
                return (r, home);
            })
            .Where(x => x.home is not null)
            .Select(x => new AppRouteTarget(x.r.ExecutablePath, x.r.IncludeChildProcesses, x.home!.TunnelAddress))
            .ToList();
        // A tagged root's spawned processes are tagged too unless every rule
        // matching it says otherwise.
        var includeChildren = matches
            .SelectMany(m => m.Processes.Select(p => (p.Pid, m.Rule.IncludeChildProcesses)))
            .GroupBy(x => x.Pid)
            .ToDictionary(g => g.Key, g => g.Any(x => x.IncludeChildProcesses));
        // Every pid in homeOf becomes a process route, including launches whose home has gone.
        // Those get a null tunnel, which the log does not count as routed. A pid with no matching
        // rule inherits to its children by default.
        var processRoutes = homeOf
            .Select(kv => new ProcessRoute(
                kv.Key,
                IncludeChildren: includeChildren.GetValueOrDefault(kv.Key, true),
                Tunnel: kv.Value?.TunnelAddress))
            .ToList();
        var plan = new AppRoutingPlan(apps, processRoutes);
        // An equal plan skips the engine call. The skip happens before the availability check, so
        // a plan that is already applied stays in place.
        if (routedPlan is not null && plan.SameAs(routedPlan))
        {
            return null;
        }
        if (!engine.IsAvailable)
        {
            // routedPlan is reset so that, once the engine becomes available, the next pass
            // applies the plan instead of matching a stale one.
            routedPlan = null;
            // With the helper installed the route lives in the helper's process
            // tree (LaunchTarget binds sockets per launch).
            return launchHelperInstalled ? null : engine.UnavailableReason;
        }
        try
        {
            engine.Apply(plan);
            // The activation message is logged only on the move from no plan to a plan, not on
            // every update.
            if (routedPlan is null)
            {
                log($"Per-app routing active: {plan.Apps.Count} app(s), {plan.Processes.Count(p => p.Tunnel is not null)} running process(es) via {up.Count} home(s).");
            }
            routedPlan = plan;
            // After a successful apply the cleared flag is reset, so the next ClearRouting really
            // calls the engine.
            routingCleared = false;
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            routedPlan = null;
            log("Per-app routing failed: " + ex.Message);
            return ex.Message;
        }
    }

    private string? ClearRouting()
    {
        routedPlan = null;
        // Clear is called once per transition. A failed Clear leaves the flag false, so the next
        // pass tries again.
        if (routingCleared)
        {
            return null;
        }
        try
        {
            engine.Clear();
            routingCleared = true;
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            return "Could not stop per-app routing: " + ex.Message;
        }
    }

    private string? StepDns(ClientState state, IReadOnlyList<ConnectedHome> up)
    {
        if (setDns is null)
        {
            return null;
        }
        // A home's resolver is its HOST address, and there is exactly one: this
        // is where the single-home pin matters.
        var want = state.RoutingMode == RoutingMode.PerApplication && state.DnsViaHome && up.Count == 1
            ? up[0].HostTunnelAddress : null;
        // dnsKnown distinguishes "never set" from "set to null", so the first pass always pushes
        // the normal-DNS state.
        if (dnsKnown && Equals(want, dnsApplied))
        {
            return null;
        }
        try
        {
            // The async setter is waited on synchronously because StepLocked runs under the lock.
            setDns(want).GetAwaiter().GetResult();
            dnsKnown = true;
            dnsApplied = want;
            log(want is null
                ? "DNS: using this PC's normal DNS."
                : $"DNS: lookups go via {up[0].Name}.");
            return null;
        }
        catch (InvalidOperationException ex)
        {
            // A failed change is retried at the next pass.
            dnsKnown = false;
            return "Changing the DNS rule failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs the reconciliation loop until cancelled.
    /// </summary>
    public async Task RunAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(interval);
        // The first pass runs right away, before any tick. The listed exceptions are logged and
        // the loop goes on, while cancellation ends it through WaitForNextTickAsync.
        do
        {
            try
            {
                Step();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
                or System.ComponentModel.Win32Exception)
            {
                log("App monitor error: " + ex.Message);
            }
        }
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
    }
}
