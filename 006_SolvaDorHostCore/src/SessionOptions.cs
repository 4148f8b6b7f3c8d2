namespace SolvaDor.Host.Core;

/// <summary>Exclusive-session policy. One device at a time; the claim lapses without heartbeats.</summary>
public sealed record SessionOptions
{
    /// <summary>How long a session lives without a heartbeat before it is reaped and the seat freed.</summary>
    public TimeSpan Lease { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How often the client heartbeats. Must stay well under <see cref="Lease"/> so a single missed
    /// heartbeat never drops a healthy session.
    /// </summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(15);
}
