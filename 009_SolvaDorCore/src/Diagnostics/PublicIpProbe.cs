using System.Net;
using System.Net.Sockets;

namespace SolvaDor.Core.Diagnostics;

/// <summary>
/// Asks several independent public-IP services, in parallel, which address they see this PC
/// coming from. The services are the ones named in SOLVADOR_PUBLIC_IP_URLS (comma-separated)
/// when that is set, otherwise <see cref="DefaultServices"/>. Each must answer with the bare
/// IPv4 address as plain text.
/// </summary>
public sealed class PublicIpProbe
{
    public const string ServicesVariable = "SOLVADOR_PUBLIC_IP_URLS";

    public static readonly IReadOnlyList<Uri> DefaultServices =
    [
        new("https://api.ipify.org"),
        new("https://checkip.amazonaws.com"),
        new("https://ipv4.icanhazip.com"),
    ];

    private static readonly TimeSpan PerServiceTimeout = TimeSpan.FromSeconds(5);

    private readonly IReadOnlyList<Uri> services = Configured() ?? DefaultServices;

    /// <summary>One observation per service, in the order the services are listed; never throws for a failing service.</summary>
    public async Task<IReadOnlyList<PublicIpObservation>> QueryAsync(CancellationToken cancellationToken = default)
    {
        // A fresh handler per query, so an earlier answer over another route (before the tunnel
        // came up, say) is never reused through a pooled connection.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, PooledConnectionLifetime = TimeSpan.Zero })
        {
            Timeout = PerServiceTimeout,
        };
        return await Task.WhenAll(services.Select(service => AskAsync(http, service, cancellationToken))).ConfigureAwait(false);
    }

    private static async Task<PublicIpObservation> AskAsync(HttpClient http, Uri service, CancellationToken cancellationToken)
    {
        try
        {
            string text = (await http.GetStringAsync(service, cancellationToken).ConfigureAwait(false)).Trim();
            return IPAddress.TryParse(text, out var address) && address.AddressFamily == AddressFamily.InterNetwork
                ? new PublicIpObservation(service.Authority, address)
                : new PublicIpObservation(service.Authority, null, "The answer was not an IPv4 address.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new PublicIpObservation(service.Authority, null, ex.Message);
        }
    }

    private static IReadOnlyList<Uri>? Configured()
    {
        var urls = (Environment.GetEnvironmentVariable(ServicesVariable) ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri : null)
            .OfType<Uri>()
            .ToList();
        return urls.Count > 0 ? urls : null;
    }
}
