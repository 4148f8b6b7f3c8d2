using System.Text.RegularExpressions;
using SolvaDor.Core.Processes;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// Adds the split-tunnel driver package to the Windows driver store and installs it, or removes
/// it, through pnputil.exe.
/// </summary>
public static partial class DriverInstaller
{
    /// <summary>pnputil's exit code for "done, but Windows must restart to finish".</summary>
    private const int RestartRequired = 3010;

    /// <summary>
    /// Installs the package unless the driver store already has the driver. Returns null when it
    /// had it, otherwise a hint on what was done.
    /// </summary>
    /// <exception cref="InvalidOperationException">pnputil refused the package.</exception>
    public static string? TryInstallForPackage(string infPath, Action<string> log)
    {
        if (PublishedNames().Count > 0)
        {
            return null;
        }
        log($"Adding {infPath} to the driver store...");
        var result = PnpUtil("/add-driver", infPath, "/install");
        if (!result.Succeeded && result.ExitCode != RestartRequired)
        {
            throw new InvalidOperationException($"pnputil could not install the driver: {result.Output}");
        }
        var published = PublishedName().Match(result.StdOut) is { Success: true } match ? $"Published as {match.Groups[1].Value}." : "Added to the driver store.";
        return result.ExitCode == RestartRequired ? published + " Restart Windows to finish." : published;
    }

    /// <summary>
    /// Uninstalls the driver and deletes every copy of its package from the driver store. With
    /// <paramref name="removeOpenVpnServices"/> the driver's service entry goes too. Returns a hint
    /// when there was nothing to remove.
    /// </summary>
    /// <exception cref="InvalidOperationException">pnputil refused to delete a package.</exception>
    public static string? Remove(bool removeOpenVpnServices)
    {
        var names = PublishedNames();
        foreach (var name in names)
        {
            var result = PnpUtil("/delete-driver", name, "/uninstall", "/force");
            if (!result.Succeeded && result.ExitCode != RestartRequired)
            {
                throw new InvalidOperationException($"pnputil could not delete {name}: {result.Output}");
            }
        }
        if (removeOpenVpnServices)
        {
            var services = new SolvaDor.Core.Services.WindowsServiceInstaller();
            if (services.ExistsAsync(SplitTunnelDriver.ServiceName).GetAwaiter().GetResult())
            {
                services.StopAsync(SplitTunnelDriver.ServiceName).GetAwaiter().GetResult();
                services.UninstallAsync(SplitTunnelDriver.ServiceName).GetAwaiter().GetResult();
            }
        }
        return names.Count == 0 ? $"{SplitTunnelDriver.InfName} was not in the driver store." : null;
    }

    /// <summary>The "Driver Version" pnputil lists for the installed package, or null.</summary>
    public static string? InstalledVersion() => Packages().Select(p => p.Version).FirstOrDefault();

    private static List<string> PublishedNames() => Packages().Select(p => p.PublishedName).ToList();

    /// <summary>The driver store's packages whose original name is the driver's .inf.</summary>
    private static IEnumerable<(string PublishedName, string? Version)> Packages()
    {
        var result = PnpUtil("/enum-drivers");
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"pnputil could not list the driver store: {result.Output}");
        }
        // pnputil prints one block of "Label: value" lines per package, blocks apart by blank lines.
        foreach (var block in result.StdOut.ReplaceLineEndings("\n").Split("\n\n"))
        {
            var fields = block.Split('\n')
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .GroupBy(parts => parts[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (fields.TryGetValue("Original Name", out var original) && string.Equals(original, SplitTunnelDriver.InfName, StringComparison.OrdinalIgnoreCase)
                && fields.TryGetValue("Published Name", out var published))
            {
                yield return (published, fields.GetValueOrDefault("Driver Version"));
            }
        }
    }

    private static ProcessResult PnpUtil(params string[] arguments) =>
        new ProcessRunner().RunAsync("pnputil.exe", arguments).GetAwaiter().GetResult();

    [GeneratedRegex(@"Published Name:\s*(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex PublishedName();
}
