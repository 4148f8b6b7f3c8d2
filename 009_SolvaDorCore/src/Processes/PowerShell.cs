using System.Text;

namespace SolvaDor.Core.Processes;

/// <summary>Runs PowerShell scripts (Windows PowerShell, powershell.exe) for the networking cmdlets.</summary>
public sealed class PowerShell(ProcessRunner runner)
{
    /// <summary>
    /// Runs <paramref name="script"/> and returns what it printed. A cmdlet error stops the script
    /// and makes the exit code non-zero, unless the script asks for -ErrorAction SilentlyContinue.
    /// </summary>
    public Task<ProcessResult> RunAsync(string script, CancellationToken cancellationToken = default)
    {
        // -EncodedCommand takes the script as Base64 of UTF-16LE, so no quoting of the command line
        // can change it on the way in.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; " + script));
        return runner.RunAsync(
            "powershell.exe",
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", encoded],
            cancellationToken);
    }

    /// <summary>Runs <paramref name="script"/> and throws when it fails.</summary>
    /// <param name="activity">What the script does, for the error message ("Sending DNS via home").</param>
    /// <exception cref="InvalidOperationException">The script exited with a non-zero code.</exception>
    public async Task RunCheckedAsync(string script, string activity, CancellationToken cancellationToken = default)
    {
        var result = await RunAsync(script, cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"{activity} failed (exit code {result.ExitCode}): {result.Output}");
        }
    }

    /// <summary>
    /// <paramref name="value"/> as a single-quoted PowerShell string, which PowerShell takes
    /// verbatim. PowerShell also reads the typographic single quotes as quotes, so every one of
    /// them is doubled like the plain quote.
    /// </summary>
    public static string Literal(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var text = new StringBuilder(value.Length + 2);
        text.Append('\'');
        foreach (var c in value)
        {
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
            {
                text.Append(c);
            }
            text.Append(c);
        }
        return text.Append('\'').ToString();
    }
}
