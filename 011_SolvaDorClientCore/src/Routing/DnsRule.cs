using System.Net;
using SolvaDor.Core.Processes;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// Owns the split-request NRPT rule, keyed so the process knows exactly what it added and can
/// remove that and nothing else.
/// </summary>
public sealed class DnsRule(PowerShell powerShell)
{
    /// <summary>
    /// Rules are found by this comment, so any existing NRPT rule carrying the same comment is also
    /// removed.
    /// </summary>
    public const string NrptComment = "solvaDor";

    /// <summary>
    /// Routes every name through <paramref name="server"/>, or removes the rule when null.
    /// </summary>
    /// <remarks>
    /// Namespace '.' is a catch-all. The DNS client cache is cleared after either edit.
    /// </remarks>
    public Task SetAsync(IPAddress? server, CancellationToken cancellationToken = default)
        => powerShell.RunCheckedAsync(
            BuildNrptScript(server),
            server is null ? "Removing the solvaDor DNS rule" : "Sending DNS via home",
            cancellationToken);

    internal static string BuildNrptScript(IPAddress? server)
    {
        var match = PowerShell.Literal(NrptComment);
        var lines = new List<string>
        {
            $"Get-DnsClientNrptRule -ErrorAction SilentlyContinue | Where-Object {{ $_.Comment -eq {match} }} | " +
            "ForEach-Object { Remove-DnsClientNrptRule -Name $_.Name -Force }",
        };

        if (server is not null)
        {
            // The address is passed through Literal so it reaches PowerShell as a single quoted
            // argument.
            lines.Add($"Add-DnsClientNrptRule -Namespace '.' -NameServers {PowerShell.Literal(server.ToString())} -Comment {match} | Out-Null");
        }

        // Clearing the cache stops answers cached before the change from bypassing the new rule.
        lines.Add("Clear-DnsClientCache");
        return string.Join("; ", lines);
    }
}
