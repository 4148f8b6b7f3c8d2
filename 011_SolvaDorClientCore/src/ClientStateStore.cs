using SolvaDor.Core.Security;
using SolvaDor.Core.Storage;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Client.Core;

/// <summary>
/// The client's state file and the tunnel configurations, side by side in one directory. Every
/// change is a read-modify-write under one lock.
/// </summary>
public sealed class ClientStateStore(string directory)
{
    private readonly object gate = new();

    public string Directory { get; } = directory;
    public string StatePath => Path.Combine(Directory, "state.json");

    public static ClientStateStore Default() => new(PilotPaths.ClientDirectory);

    /// <summary>A missing state file is a client with nothing paired yet.</summary>
    public ClientState Load()
    {
        lock (gate)
        {
            return JsonFile.Read<ClientState>(StatePath) ?? new ClientState();
        }
    }

    /// <summary>Applies <paramref name="change"/> to the stored state and saves it.</summary>
    public ClientState Update(Action<ClientState> change)
    {
        lock (gate)
        {
            var state = Load();
            change(state);
            SecureDirectory.Ensure(Directory);
            JsonFile.Write(StatePath, state);
            return state;
        }
    }

    /// <summary>
    /// Saves a changed home over the stored one with its id. A home forgotten meanwhile stays
    /// forgotten.
    /// </summary>
    public void Persist(HomeProfile home) => Update(state =>
    {
        var index = state.Homes.FindIndex(h => h.Id == home.Id);
        if (index >= 0)
        {
            state.Homes[index] = home;
        }
    });

    /// <summary>The .conf file the tunnel service of <paramref name="tunnelName"/> is created from.</summary>
    public string ConfigPath(string tunnelName)
    {
        WireGuardTunnelService.ValidateTunnelName(tunnelName);
        return Path.Combine(Directory, tunnelName + ".conf");
    }

    public void WriteConfig(string tunnelName, WireGuardConfig config)
    {
        SecureDirectory.Ensure(Directory);
        JsonFile.WriteText(ConfigPath(tunnelName), config.Render());
    }

    public void DeleteConfig(string tunnelName) => File.Delete(ConfigPath(tunnelName));
}
