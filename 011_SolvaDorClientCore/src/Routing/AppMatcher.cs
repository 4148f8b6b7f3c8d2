using SolvaDor.Core.Windows;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// An enabled rule with the processes it covers right now: those running its executable and,
/// when the rule includes child processes, their descendants. ExecutablePaths starts with the
/// rule's own executable, so a lock covers the app before it starts.
/// </summary>
public sealed record AppMatch(AppRule Rule, IReadOnlyList<ProcessInfo> Processes, IReadOnlyList<string> ExecutablePaths);

public static class AppMatcher
{
    /// <summary>One match per enabled rule, in rule order; disabled rules match nothing.</summary>
    public static IReadOnlyList<AppMatch> Match(IReadOnlyList<AppRule> rules, IReadOnlyList<ProcessInfo> snapshot)
    {
        var byPid = snapshot.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        // A parent counts only when it is not younger than its child, so a reused pid adopts
        // nothing.
        var children = snapshot
            .Where(p => p.ParentPid != p.Pid
                        && byPid.TryGetValue(p.ParentPid, out var parent)
                        && parent.CreationTime != 0
                        && parent.CreationTime <= p.CreationTime)
            .ToLookup(p => p.ParentPid);
        var result = new List<AppMatch>();
        foreach (var rule in rules.Where(r => r.Enabled))
        {
            var found = new Dictionary<int, ProcessInfo>();
            var queue = new Queue<ProcessInfo>(byPid.Values.Where(p =>
                p.ExecutablePath is not null && AppPaths.SamePath(p.ExecutablePath, rule.ExecutablePath)));
            while (queue.Count > 0)
            {
                var process = queue.Dequeue();
                if (!found.TryAdd(process.Pid, process) || !rule.IncludeChildProcesses)
                {
                    continue;
                }
                foreach (var child in children[process.Pid])
                {
                    queue.Enqueue(child);
                }
            }
            var paths = new List<string> { rule.ExecutablePath };
            foreach (var path in found.Values.Select(p => p.ExecutablePath).OfType<string>())
            {
                if (!paths.Any(p => AppPaths.SamePath(p, path)))
                {
                    paths.Add(path);
                }
            }
            result.Add(new AppMatch(rule, found.Values.OrderBy(p => p.Pid).ToList(), paths));
        }
        return result;
    }
}
