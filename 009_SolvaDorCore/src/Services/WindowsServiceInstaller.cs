using System.Globalization;
using System.Text.RegularExpressions;
using SolvaDor.Core.Processes;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Core.Services;

/// <summary>
/// Installs, starts, stops, removes and queries Windows services through sc.exe, the service
/// control manager's command line.
/// </summary>
public sealed partial class WindowsServiceInstaller(ProcessRunner runner)
{
    /// <summary>The verb with which the service control manager launches a command line as a service.</summary>
    public const string ServiceVerb = "__service-run";

    // sc.exe reports these error codes in its text ("[SC] OpenService FAILED 1060:"); the exit code
    // carries them too, but only on Windows does it keep more than the low byte.
    private const int ServiceDoesNotExist = 1060;
    private const int ServiceAlreadyRunning = 1056;
    private const int ServiceNotActive = 1062;

    public WindowsServiceInstaller()
        : this(new ProcessRunner())
    {
    }

    /// <summary>The state of service <paramref name="name"/>, from the STATE line of <c>sc query</c>.</summary>
    public async Task<TunnelServiceState> GetStateAsync(string name, CancellationToken cancellationToken = default)
    {
        var result = await Sc(["query", name], cancellationToken).ConfigureAwait(false);
        // The line reads "        STATE              : 4  RUNNING". Only the label is translated on a
        // Windows in another language, so the line is found by its number and state name.
        var state = StateLine().Match(result.StdOut);
        if (state.Success)
        {
            return int.Parse(state.Groups[1].Value, CultureInfo.InvariantCulture) switch
            {
                1 => TunnelServiceState.Stopped,
                2 => TunnelServiceState.StartPending,
                3 => TunnelServiceState.Stopping,
                4 => TunnelServiceState.Running,
                _ => TunnelServiceState.Unknown,
            };
        }
        return ErrorCode(result) == ServiceDoesNotExist ? TunnelServiceState.NotInstalled : TunnelServiceState.Unknown;
    }

    public async Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default)
        => await GetStateAsync(name, cancellationToken).ConfigureAwait(false) != TunnelServiceState.NotInstalled;

    /// <summary>
    /// Registers <paramref name="binaryPath"/> as an automatically started service running as
    /// LocalSystem. The path is quoted, so a path with spaces is not misread; <paramref name="arguments"/>
    /// follow it on the service's command line.
    /// </summary>
    public async Task InstallAsync(string name, string displayName, string description, string binaryPath, string? arguments = null, CancellationToken cancellationToken = default)
    {
        // sc.exe takes each option as "option=" followed by its value as the next argument.
        await ScChecked(
            ["create", name, "binPath=", "\"" + binaryPath + "\"" + (arguments is null ? "" : " " + arguments), "start=", "auto", "DisplayName=", displayName],
            $"Installing service {name}",
            cancellationToken).ConfigureAwait(false);
        await ScChecked(["description", name, description], $"Describing service {name}", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Starts the service; one that is already running counts as started.</summary>
    public async Task StartAsync(string name, CancellationToken cancellationToken = default)
    {
        var result = await Sc(["start", name], cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded && ErrorCode(result) != ServiceAlreadyRunning)
        {
            throw Failure($"Starting service {name}", result);
        }
    }

    /// <summary>
    /// Stops the service and waits up to 30 seconds until it reports stopped, so it can be started
    /// again at once. One that is not running counts as stopped.
    /// </summary>
    public async Task StopAsync(string name, CancellationToken cancellationToken = default)
    {
        var result = await Sc(["stop", name], cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded && ErrorCode(result) != ServiceNotActive)
        {
            throw Failure($"Stopping service {name}", result);
        }

        for (var i = 0; i < 120 && await GetStateAsync(name, cancellationToken).ConfigureAwait(false) == TunnelServiceState.Stopping; i++)
        {
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Removes the service. A running service is removed once it stops.</summary>
    public Task UninstallAsync(string name, CancellationToken cancellationToken = default)
        => ScChecked(["delete", name], $"Removing service {name}", cancellationToken);

    private Task<ProcessResult> Sc(string[] arguments, CancellationToken cancellationToken)
        => runner.RunAsync("sc.exe", arguments, cancellationToken);

    private async Task ScChecked(string[] arguments, string activity, CancellationToken cancellationToken)
    {
        var result = await Sc(arguments, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw Failure(activity, result);
        }
    }

    private static InvalidOperationException Failure(string activity, ProcessResult result)
        => new($"{activity} failed: {result.Output}");

    private static int? ErrorCode(ProcessResult result)
    {
        var failed = FailedLine().Match(result.StdOut);
        return failed.Success ? int.Parse(failed.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    [GeneratedRegex(@":\s*(\d+)\s+(?:STOPPED|START_PENDING|STOP_PENDING|RUNNING|CONTINUE_PENDING|PAUSE_PENDING|PAUSED)\b")]
    private static partial Regex StateLine();

    [GeneratedRegex(@"FAILED (\d+)")]
    private static partial Regex FailedLine();
}
