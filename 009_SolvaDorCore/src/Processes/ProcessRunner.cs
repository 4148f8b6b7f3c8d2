using System.Diagnostics;

namespace SolvaDor.Core.Processes;

/// <summary>Runs an outside program to its end, without a window, and captures what it prints.</summary>
public sealed class ProcessRunner
{
    /// <summary>
    /// Runs <paramref name="fileName"/> (a full path, or a name found on PATH) with the arguments,
    /// each passed as one argument. Cancelling kills the process and its children.
    /// </summary>
    public async Task<ProcessResult> RunAsync(string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Could not start {fileName}.");
        // Nothing is written to the program; closing its input keeps it from waiting for any.
        process.StandardInput.Close();

        // Both streams are read at once, so a program filling one pipe cannot block on it.
        var stdOut = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stdErr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        return new ProcessResult(process.ExitCode, await stdOut.ConfigureAwait(false), await stdErr.ConfigureAwait(false));
    }
}
