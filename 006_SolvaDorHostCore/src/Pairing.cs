using System.Collections.Concurrent;
using SolvaDor.Core.Control;
using SolvaDor.Core.Net;
using SolvaDor.Core.Profiles;

namespace SolvaDor.Host.Core;

public sealed record PendingPairing(string SecretHash, string? SuggestedName,
                                    DateTimeOffset ExpiresUtc);

/// <summary>
/// Admin-initiated pairing. Codes expire in 15 minutes
/// and the number of unused codes is limited.
/// </summary>
public sealed class PairingService
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    private const int MaxPending = 20;

    private readonly HostRepository repository;
    private readonly IHostEventLog events;
    private readonly TimeProvider timeProvider;
    private readonly ConcurrentDictionary<string, PendingPairing> pending =
        new(StringComparer.Ordinal);

    public PairingService(HostRepository repository, IHostEventLog events, TimeProvider time)
    {
        this.repository = repository;
        this.events = events;
        timeProvider = time;
    }

    /// <summary>Returns the code string and its expiry.</summary>
    public (string Code, DateTimeOffset ExpiresUtc) CreateCode(string? suggestedName)
    {
        if (suggestedName is not null)
            DeviceRegistry.ValidateName(suggestedName);
        Prune();
        if (pending.Count >= MaxPending)
            throw new InvalidOperationException("Too many unused pairing codes. Wait for them to expire.");

        var host = repository.Read(s => (s.EndpointHost, s.ControlPort, s.TlsCertificatePin));
        var secret = PairingCode.NewSecret();
        var expires = timeProvider.GetUtcNow() + Lifetime;
        var code = new PairingCode(host.EndpointHost, host.ControlPort, host.TlsCertificatePin, secret);
        pending[PairingCode.HashSecret(secret)] = new PendingPairing(
            PairingCode.HashSecret(secret), suggestedName, expires);
        events.Write(new HostEvent(timeProvider.GetUtcNow(), HostEventType.PairingCodeCreated,
                                   null, suggestedName));
        return (code.Encode(), expires);
    }

    public int PendingCount { get { Prune(); return pending.Count; } }

    private void Prune()
    {
        var now = timeProvider.GetUtcNow();
        foreach (var (hash, p) in pending)
            if (p.ExpiresUtc <= now)
                pending.TryRemove(hash, out _);
    }
}

/// <summary>Pairing failure.</summary>
public sealed class PairingException : InvalidOperationException
{
    public PairingException(string message) : base(message) { }
}
