using System.Diagnostics;

namespace SolvaDor.Client.Core.Routing;

/// <summary>Starts an app for a per-app launch and has the service register it.</summary>
public static class AppLauncher
{
    /// <summary>
    /// Starts <paramref name="executablePath"/> (through the launch helper, bound to
    /// <paramref name="bind"/>, when the service gave an address) and passes the started process's
    /// pid to <paramref name="register"/>. A launch the service refuses is ended again.
    /// </summary>
    public static async Task LaunchAsync(string executablePath, string? arguments, Func<int, Task> register, string? bind)
    {
        ArgumentNullException.ThrowIfNull(register);
        var start = new ProcessStartInfo(executablePath, arguments ?? string.Empty)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath),
        };
        if (bind is not null)
        {
            if (!RouteHelper.IsInstalled)
            {
                throw new InvalidOperationException($"The launch helper is not installed ({RouteHelper.Location}).");
            }
            start.FileName = RouteHelper.Location;
            start.Arguments = $"--bind {bind} -- \"{executablePath}\" {arguments}";
        }
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException($"Could not start {executablePath}.");
        try
        {
            await register(process.Id).ConfigureAwait(false);
        }
        catch
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
    }
}
