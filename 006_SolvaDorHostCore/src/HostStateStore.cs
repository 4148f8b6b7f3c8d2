/*
 * Maps one directory to the host's state, session, event-log and tunnel-config paths, and reads
 * and writes the state and the config there. Load refuses a state that cannot be read or whose
 * schema version differs from the current one. Save and WriteConfig create the directory first,
 * through SecureDirectory unless the store was built with secureDirectory false.
 */
using SolvaDor.Core.Security;
using SolvaDor.Core.Storage;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

public sealed class HostStateStore
{
    private readonly bool _secureDirectory;

    public HostStateStore(string directory, bool secureDirectory = true)
    {
        _secureDirectory = secureDirectory;
        Directory = directory;
    }

    public string Directory { get; }
    public string StatePath => Path.Combine(Directory, "state.json");
    public string SessionPath => Path.Combine(Directory, "session.json");
    public string EventLogPath => Path.Combine(Directory, "events.jsonl");

    /// <summary>Rendered .conf for the WireGuard tunnel service.</summary>
    public string ConfigPath(HostState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Named after the state's tunnel name, for example solvador-host.conf by default.
        return Path.Combine(Directory, $"{state.TunnelName}.conf");
    }

    public static HostStateStore Default() => new(PilotPaths.HostDirectory);
    public bool Exists => File.Exists(StatePath);

    public HostState Load()
    {
        // A null result from reading the state file is reported as an uninitialised host.
        HostState state = JsonFile.Read<HostState>(StatePath)
            ?? throw new InvalidOperationException("The host is not initialised. Run 'solvador-host init' first.");
        // Any other version, older or newer, is refused rather than migrated.
        if (state.SchemaVersion != HostState.CurrentSchemaVersion)
        {
            throw new System.IO.InvalidDataException($"Host data is schema v{state.SchemaVersion}; this version needs v{HostState.CurrentSchemaVersion}. Run 'solvador-host init --force' and pair devices again.");
        }
        return state;
    }

    public void Save(HostState state)
    {
        EnsureDirectory();
        JsonFile.Write(StatePath, state);
    }

    public void WriteConfig(HostState state, string configText)
    {
        EnsureDirectory();
        JsonFile.WriteText(ConfigPath(state), configText);
    }

    public void EnsureDirectory()
    {
        if (_secureDirectory)
        {
            SecureDirectory.Ensure(Directory);
        }
        else
        {
            System.IO.Directory.CreateDirectory(Directory);
        }
    }
}
