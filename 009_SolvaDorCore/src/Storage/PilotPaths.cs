namespace SolvaDor.Core.Storage;

/// <summary>
/// Where solvaDor keeps its state: %ProgramData%\SolvaDor, or the directory named by
/// SOLVADOR_DATA_DIR when that is set. The host and the client each keep their own folder below it.
/// </summary>
public static class PilotPaths
{
    public const string DataDirectoryVariable = "SOLVADOR_DATA_DIR";

    /// <summary>
    /// Read on every access, so a process that sets the variable before its first use of a store
    /// is pointed at its own directory.
    /// </summary>
    public static string Root =>
        Environment.GetEnvironmentVariable(DataDirectoryVariable) is { Length: > 0 } configured
            ? Path.GetFullPath(configured)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolvaDor");

    public static string HostDirectory => Path.Combine(Root, "host");

    public static string ClientDirectory => Path.Combine(Root, "client");
}
