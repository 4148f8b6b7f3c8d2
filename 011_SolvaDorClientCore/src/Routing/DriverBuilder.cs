using System.Runtime.InteropServices;
using SolvaDor.Core.Processes;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// Finds or builds the split-tunnel driver package (its .inf with the .sys and, when signed, the
/// .cat beside it) from the driver's source, which is not part of this code.
/// </summary>
public static class DriverBuilder
{
    /// <summary>
    /// <paramref name="packagePath"/> when given, else a built package (a file named
    /// <see cref="SplitTunnelDriver.InfName"/>) below the source folder, or null. With
    /// <paramref name="preferSigned"/> a signed package (.cat beside it) goes before an unsigned one.
    /// </summary>
    public static string? ResolveExistingPackage(DriverPrerequisites prerequisites, bool preferSigned, string? packagePath)
    {
        if (packagePath is not null)
        {
            return File.Exists(packagePath) ? Path.GetFullPath(packagePath) : null;
        }
        if (prerequisites.SourceDirectory is not { } source)
        {
            return null;
        }
        var architecture = prerequisites.Architecture?.ToString().ToLowerInvariant();
        return Directory.EnumerateFiles(source, SplitTunnelDriver.InfName, SearchOption.AllDirectories)
            .Where(inf => architecture is null || inf.Replace('\\', '/').Split('/').Any(part => string.Equals(part, architecture, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(inf => preferSigned && IsSigned(inf) ? 0 : 1)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds the package for <paramref name="architecture"/> with msbuild.exe (the Windows Driver
    /// Kit's) from the driver project in the source folder and returns its .inf. An unsigned result
    /// is refused unless <paramref name="allowUnsignedIfNotReal"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">No source, no driver project, no msbuild, or the build failed.</exception>
    public static string BuildPackage(Architecture architecture, DriverPrerequisites prerequisites, bool allowUnsignedIfNotReal, Action<string> log)
    {
        var source = prerequisites.SourceDirectory
            ?? throw new InvalidOperationException($"The split-tunnel driver's source is not part of this code. Looked in: {prerequisites.Describe()}. Set {DriverPrerequisites.SourceDirectoryVariable} to a checkout that has src/Drivers.");
        var project = Directory.EnumerateFiles(source, "*.vcxproj", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InvalidOperationException($"{source} has no driver project (.vcxproj) to build.");
        var platform = architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "ARM64",
            _ => throw new InvalidOperationException($"The split-tunnel driver is not built for {architecture}."),
        };
        log($"Building {project} for {platform}...");
        ProcessResult result;
        try
        {
            result = new ProcessRunner().RunAsync("msbuild.exe", [project, "/p:Configuration=Release", "/p:Platform=" + platform, "/nologo"])
                .GetAwaiter().GetResult();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new InvalidOperationException("Building the driver needs msbuild.exe with the Windows Driver Kit on PATH.");
        }
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"Building the driver failed: {result.Output}");
        }
        var package = ResolveExistingPackage(prerequisites with { Architecture = architecture }, true, null)
            ?? throw new InvalidOperationException($"The build finished but left no {SplitTunnelDriver.InfName} below {source}.");
        if (!IsSigned(package) && !allowUnsignedIfNotReal)
        {
            throw new InvalidOperationException($"{package} is not signed, so Windows will not load it. Sign it, or pass --allow-unsigned for a test-signing PC.");
        }
        return package;
    }

    private static bool IsSigned(string inf) => Directory.EnumerateFiles(Path.GetDirectoryName(inf)!, "*.cat").Any();
}
