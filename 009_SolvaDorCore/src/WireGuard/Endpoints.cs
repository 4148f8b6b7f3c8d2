using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace SolvaDor.Core.WireGuard;

/// <summary>
/// Formats and parses wg-quick endpoint strings — "host:port" for IPv4/hosts and
/// "[host]:port" for IPv6 literals.
/// </summary>
public static class Endpoints
{
    /// <summary>Formats <paramref name="host"/> and <paramref name="port"/> as a wg-quick endpoint
    /// ("host:port" for IPv4/hosts, "[host]:port" for IPv6 literals).</summary>
    /// <exception cref="ArgumentException">If <paramref name="host"/> is neither a valid IP literal nor a valid DNS host name.</exception>
    /// <exception cref="ArgumentOutOfRangeException">If <paramref name="port"/> is outside 1–65535.</exception>
    public static string Format(string host, int port)
    {
        if (!IsValidHost(host))
            throw new ArgumentException($"'{host}' is not a valid host name or IP address.", nameof(host));

        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);

        var portText = port.ToString(CultureInfo.InvariantCulture);
        // An IPv6 literal is written in the form IPAddress prints, not the caller's text, and is
        // bracketed so TryParse can split it again.
        return IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{ip}]:{portText}"
            : $"{host}:{portText}";
    }

    /// <summary>
    /// Parses a wg-quick endpoint. Returns false (and <paramref name="host"/>/<paramref name="port"/>
    /// left at their null/zero defaults) when the endpoint or port is malformed.
    /// </summary>
    public static bool TryParse(
        string endpoint,
        [NotNullWhen(true)] out string? host,
        out int port)
    {
        host = null;
        port = 0;

        if (string.IsNullOrWhiteSpace(endpoint))
            return false;

        string candidateHost;
        string portText;

        if (endpoint.StartsWith('['))
        {
            // "[host]:port" — an IPv6 literal in brackets.
            var close = endpoint.IndexOf("]:", StringComparison.Ordinal);
            // Without "]:", a bracketed address with no port, such as "[::1]", is rejected.
            if (close < 0)
                return false;

            candidateHost = endpoint[1..close];
            portText = endpoint[(close + 2)..];
        }
        else
        {
            // "host:port" — host must not itself contain a colon (no bare IPv6 literal).
            var colon = endpoint.LastIndexOf(':');
            // colon <= 0 rejects an empty host such as ":51820". Requiring the first and last
            // colon to match rejects a bare IPv6 literal like "fe80::1:51820" instead of splitting
            // it at its last colon.
            if (colon <= 0 || endpoint.IndexOf(':', StringComparison.Ordinal) != colon)
                return false;

            candidateHost = endpoint[..colon];
            portText = endpoint[(colon + 1)..];
        }

        // NumberStyles.None allows only digits, so "+51820", " 51820" and "51,820" fail. Values
        // too large for int also fail here rather than at the range check.
        if (!IsValidHost(candidateHost) ||
            !int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedPort) ||
            parsedPort is < 1 or > 65535)
        {
            port = 0;
            return false;
        }

        host = candidateHost;
        port = parsedPort;
        return true;
    }

    /// <summary>True for any IPv4/IPv6 literal or a non-empty DNS host name (<= 253 chars).</summary>
    public static bool IsValidHost(string? host) =>
        !string.IsNullOrWhiteSpace(host) &&
        host.Length <= 253 &&
        Uri.CheckHostName(host) is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6;
}
