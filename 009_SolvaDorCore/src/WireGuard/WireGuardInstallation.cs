namespace SolvaDor.Core.WireGuard;

/// <summary>
/// Where WireGuard for Windows' two programs are: wireguard.exe (tunnel services) and wg.exe
/// (live peers). A path is null when that program was not found.
/// </summary>
public sealed record WireGuardInstallation(string? WireGuardPath, string? WgPath)
{
    public bool IsInstalled => WireGuardPath is not null && WgPath is not null;

    /// <summary>Looks in %ProgramFiles%\WireGuard, then in each directory on PATH.</summary>
    public static WireGuardInstallation Locate() => new(Find("wireguard.exe"), Find("wg.exe"));

    private static string? Find(string fileName)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var directories = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (programFiles.Length > 0)
        {
            directories = [Path.Combine(programFiles, "WireGuard"), .. directories];
        }

        return directories
            .Select(directory => Path.Combine(directory, fileName))
            .FirstOrDefault(File.Exists);
    }
}
