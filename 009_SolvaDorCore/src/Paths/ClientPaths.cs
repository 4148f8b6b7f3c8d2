using SolvaDor.Core.Storage;

namespace SolvaDor.Core.Paths;

/// <summary>Where the client command line finds the data root and its own settings file.</summary>
public static class ClientPaths
{
    /// <summary>The data root (PilotPaths.Root): %ProgramData%\SolvaDor or SOLVADOR_DATA_DIR.</summary>
    public static string DataRoot => PilotPaths.Root;

    /// <summary>
    /// The command line's settings, in the data root beside the service folders: the services'
    /// own folders are readable by administrators and services only.
    /// </summary>
    public static FileInfo ConfigFile => new(Path.Combine(DataRoot, "client-config.json"));
}
