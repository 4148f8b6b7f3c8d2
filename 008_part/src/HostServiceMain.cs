using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// What the service manager runs (<c>solvador-host __service-run --log &lt;file&gt;</c>): the host
/// service, solvador-host-service installed beside this program, with its output in the log file,
/// until it ends or this program is told to stop.
/// </summary>
internal static class HostServiceMain
{
    private const int SigTerm = 15;

    public static async Task<int> RunAsync(string logPath)
    {
        var service = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "solvador-host-service.exe" : "solvador-host-service");
        if (!File.Exists(service))
        {
            throw new InvalidOperationException($"The host service is not installed beside this program ({service} is missing).");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
        using var log = new StreamWriter(logPath, append: true) { AutoFlush = true };
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(service) { RedirectStandardOutput = true, RedirectStandardError = true },
        };
        DataReceivedEventHandler write = (_, e) =>
        {
            if (e.Data is null) return;
            lock (log) log.WriteLine(e.Data);
        };
        process.OutputDataReceived += write;
        process.ErrorDataReceived += write;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Told to stop (SIGTERM from a service manager, Ctrl+C), this program stays until the
        // service has stopped, so the service takes its tunnel down first. Off Windows the service
        // is sent SIGTERM; on Windows Ctrl+C reaches it through the shared console.
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            if (!OperatingSystem.IsWindows() && !process.HasExited)
            {
                _ = kill(process.Id, SigTerm);
            }
        }
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);

        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}
