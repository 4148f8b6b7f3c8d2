using System.Runtime.InteropServices;

namespace SolvaDor.Core.Processes;

/// <summary>What the client's diagnostics look for on this PC: the shell and the .NET runtime.</summary>
public static class Platform
{
    /// <summary>
    /// The PowerShell the services run their networking scripts with: the full path of
    /// powershell.exe in the first PATH directory that has it, or null.
    /// </summary>
    public static string? GetShell() =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(directory => Path.Combine(directory, "powershell.exe"))
            .FirstOrDefault(File.Exists);

    /// <summary>The folder of the .NET runtime this program runs on, or null when it is not there.</summary>
    public static string? Get12() =>
        RuntimeEnvironment.GetRuntimeDirectory() is { Length: > 0 } directory && Directory.Exists(directory)
            ? directory.TrimEnd(Path.DirectorySeparatorChar)
            : null;
}
