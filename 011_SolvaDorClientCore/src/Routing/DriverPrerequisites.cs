using System.Runtime.InteropServices;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// Where the split-tunnel driver's source may be, in the order looked in: SOLVADOR_SOURCE_DIR,
/// then the checkout this program runs from. The driver's source is not part of this code; a
/// checkout that has it keeps it in src/Drivers.
/// </summary>
/// <param name="Architecture">The processor the package is for; null when only the source is asked about.</param>
public sealed record DriverPrerequisites(Architecture? Architecture, IReadOnlyList<string> SearchedDirectories)
{
    public const string SourceDirectoryVariable = "SOLVADOR_SOURCE_DIR";

    /// <summary>The first searched directory that exists, or null.</summary>
    public string? SourceDirectory => SearchedDirectories.FirstOrDefault(Directory.Exists);

    /// <summary>
    /// The src/Drivers folders of SOLVADOR_SOURCE_DIR and of the first folder above
    /// <paramref name="startDirectory"/> that holds SolvaDor.slnx (the checkout).
    /// </summary>
    public static DriverPrerequisites Find(Architecture? architecture, string startDirectory)
    {
        var searched = new List<string>();
        if (Environment.GetEnvironmentVariable(SourceDirectoryVariable) is { Length: > 0 } configured)
        {
            searched.Add(Path.Combine(Path.GetFullPath(configured), "src", "Drivers"));
        }
        for (var directory = new DirectoryInfo(startDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "SolvaDor.slnx")))
            {
                searched.Add(Path.Combine(directory.FullName, "src", "Drivers"));
                break;
            }
        }
        return new DriverPrerequisites(architecture, searched);
    }

    /// <summary>Where was looked, for a message.</summary>
    public string Describe() => SearchedDirectories.Count == 0
        ? $"nowhere: {SourceDirectoryVariable} is not set and this program is not inside a checkout"
        : string.Join(", ", SearchedDirectories);
}
