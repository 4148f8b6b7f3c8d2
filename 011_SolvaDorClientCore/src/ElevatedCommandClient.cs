using SolvaDor.Core.Ipc;
using SolvaDor.Core.Services;
using SolvaDor.Core.Storage;

namespace SolvaDor.Client.Core;

/// <summary>What an elevated command did: whether it worked, and the sentence that says so.</summary>
public sealed record ElevatedCommandResult(bool Ok, string Detail);

/// <summary>
/// The elevated side of the client command line: the client service "solvador-client", which runs
/// as LocalSystem and answers on its pipe, and its installation through the service control manager.
/// </summary>
public static class ElevatedCommandClient
{
    public const string ServiceName = "solvador-client";

    /// <summary>The client service's program, installed beside the command line.</summary>
    public static string ServiceExecutable => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "solvador-client-service.exe" : "solvador-client-service");

    /// <summary>True when the client service answers on its pipe within two seconds.</summary>
    public static bool IsAvailablePublic()
    {
        try
        {
            PipeIpc.SendAsync(PipeIpc.ClientPipeName, new PipeRequest("history", new Dictionary<string, string> { ["count"] = "1" }), TimeSpan.FromSeconds(2))
                .GetAwaiter().GetResult();
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Installs the client service from <see cref="ServiceExecutable"/> and starts it; an installed
    /// one is stopped and installed again, so it runs the program beside this one. The service's
    /// state folder below <paramref name="dataRoot"/> is made (or tightened) first.
    /// </summary>
    public static async Task<ElevatedCommandResult> InstallServiceAsync(string dataRoot, CancellationToken ct = default)
    {
        if (!File.Exists(ServiceExecutable))
        {
            return new(false, $"The client service is not installed beside this program ({ServiceExecutable} is missing).");
        }
        try
        {
            var installer = new WindowsServiceInstaller();
            var existed = await installer.ExistsAsync(ServiceName, ct).ConfigureAwait(false);
            if (existed)
            {
                await installer.StopAsync(ServiceName, ct).ConfigureAwait(false);
                await installer.UninstallAsync(ServiceName, ct).ConfigureAwait(false);
            }
            await installer.InstallAsync(ServiceName, "solvaDor", "solvaDor client: keeps this PC's connections to its homes.", ServiceExecutable, cancellationToken: ct).ConfigureAwait(false);
            await installer.StartAsync(ServiceName, ct).ConfigureAwait(false);
            return new(true, $"{(existed ? "Updated" : "Installed")} and started the {ServiceName} service ({ServiceExecutable}).");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return new(false, ex.Message);
        }
    }

    /// <summary>
    /// Installs the client service again and restarts it, then waits up to 30 seconds for its pipe
    /// to answer.
    /// </summary>
    /// <exception cref="InvalidOperationException">The install failed, or the pipe stayed silent.</exception>
    public static async Task RepairAsync(string dataRoot, CancellationToken ct = default)
    {
        var result = await InstallServiceAsync(dataRoot, ct).ConfigureAwait(false);
        if (!result.Ok)
        {
            throw new InvalidOperationException(result.Detail);
        }
        for (var attempt = 0; attempt < 30 && !IsAvailablePublic(); attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
        if (!IsAvailablePublic())
        {
            throw new InvalidOperationException($"The {ServiceName} service was started but does not answer on its pipe.");
        }
    }
}
