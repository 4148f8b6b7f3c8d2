using SolvaDor.Core.Windows;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// Edits the application rules and the routing settings in the client state. Rules are found by
/// id or by display name (any case).
/// </summary>
public sealed class AppRuleService(ClientStateStore store, TimeProvider time)
{
    /// <summary>Adds a rule for an executable; the name defaults to the file name.</summary>
    public AppRule Add(string executablePath, string? displayName, bool includeChildProcesses)
    {
        var path = executablePath?.Trim().Trim('"') ?? string.Empty;
        if (path.Length == 0 || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Give the full path of the application's .exe file.");
        }
        var name = string.IsNullOrWhiteSpace(displayName)
            ? Path.GetFileNameWithoutExtension(path.Replace('\\', '/'))
            : displayName.Trim();
        var rule = new AppRule
        {
            Id = Guid.NewGuid().ToString("N"),
            DisplayName = name,
            ExecutablePath = path,
            IncludeChildProcesses = includeChildProcesses,
            AddedUtc = time.GetUtcNow(),
        };
        store.Update(state =>
        {
            if (state.AppRules.Any(r => AppPaths.SamePath(r.ExecutablePath, path)))
            {
                throw new InvalidOperationException($"{path} is already in the list.");
            }
            state.AppRules.Add(rule);
        });
        return rule;
    }

    public void Remove(string idOrName) => store.Update(state => state.AppRules.Remove(Find(state, idOrName)));

    public void SetEnabled(string idOrName, bool enabled) => store.Update(state => Find(state, idOrName).Enabled = enabled);

    /// <summary>Pins the rule to one home, or with null lets it use the first connected home.</summary>
    public void SetConnection(string idOrName, string? homeIdOrName) => store.Update(state =>
        Find(state, idOrName).Connection = homeIdOrName is null ? null : state.RequireHome(homeIdOrName).Id);

    /// <summary>Keeps <paramref name="icon"/> (a PNG data URL) with the rule.</summary>
    public void SetIcon(string idOrName, string icon) => store.Update(state => Find(state, idOrName).Icon = icon);

    public void SetConnectionLock(bool on) => store.Update(state => state.ConnectionLock = on);

    public void SetDnsViaHome(bool viaHome) => store.Update(state => state.DnsViaHome = viaHome);

    public void SetRoutingMode(RoutingMode mode) => store.Update(state => state.RoutingMode = mode);

    private static AppRule Find(ClientState state, string idOrName) =>
        state.AppRules.FirstOrDefault(r => r.Id == idOrName)
        ?? state.AppRules.FirstOrDefault(r => string.Equals(r.DisplayName, idOrName, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"No application called '{idOrName}'.");
}
