namespace SolvaDor.Client.Core;

/// <summary>
/// Immutable record, so an updated status means a new instance via "with"; trailing parameters are
/// optional so callers may omit them.
/// </summary>
public sealed record ConnectionStatus(
    ConnectionPhase Phase,
    string Message,
    string DeviceName,
    string HomeEndpoint,
    string TunnelAddress,
    string ActiveElsewhere,
    DateTimeOffset? ConnectedSinceUtc,
    DateTimeOffset? LastHeartbeatUtc,
    DateTimeOffset? LastHandshakeUtc,
    long ReceivedBytes,
    long SentBytes,
    string NormalPublicIp,
    double? LatencyMs = null,
    bool Paired = false,
    string HostTunnelAddress = null,
    string HomeId = null,
    string HomeName = null,
    string Path = null)
{
    /// <summary>The tunnel's MTU from the home's bundle.</summary>
    public int? Mtu { get; init; }

    /// <summary>What went wrong, while the phase is Problem.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LastError => Phase == ConnectionPhase.Problem ? Message : null;

    /// <summary>How long the tunnel has been up ("1.02:03:04"), or "-" when it is not.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string UptimeText => ConnectedSinceUtc is { } since
        ? (DateTimeOffset.UtcNow - since).ToString(@"d\.hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
        : "-";

    /// <summary>A byte count in the largest unit that keeps it at least 1 ("12.3 MB").</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++)
        {
            value /= 1024;
        }
        return unit == 0
            ? $"{bytes} B"
            : value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
