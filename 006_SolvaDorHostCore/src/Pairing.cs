/*
 * Issues one-time pairing codes and exchanges a presented secret for a new device record and its
 * client bundle. CreateCode combines the host's endpoint, port and certificate pin with a fresh
 * secret, and keeps only the secret's hash in an in-memory map, along with the expiry and an
 * optional name. Complete hashes the presented secret and removes its entry, then checks the keys
 * and name. It then allocates an address and adds the device inside repository.Update. Expired
 * entries are pruned lazily by CreateCode and PendingCount. Rejections in Complete for the code,
 * keys, name or a duplicate go through Failed, which logs PairingFailed before returning the
 * exception.
 */
using System.Collections.Concurrent;
using SolvaDor.Core.Control;
using SolvaDor.Core.Crypto;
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
    /// <summary>
    /// Only unexpired codes count after pruning. With 20 pending, the next CreateCode throws.
    /// </summary>
    private const int MaxPending = 20;

    private readonly HostRepository repository;
    private readonly IHostEventLog events;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// The keys are secret hashes, compared exactly.
    /// </summary>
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
        // An administrator's bad name is rejected when the code is created rather than when it is
        // used.
        if (suggestedName is not null)
            DeviceRegistry.ValidateName(suggestedName);
        // Pruning comes first so that expired codes do not count toward the cap.
        Prune();
        if (pending.Count >= MaxPending)
            throw new InvalidOperationException("Too many unused pairing codes. Wait for them to expire.");

        var host = repository.Read(s => (s.EndpointHost, s.ControlPort, s.TlsCertificatePin));
        var secret = PairingCode.NewSecret();
        var expires = timeProvider.GetUtcNow() + Lifetime;
        var code = new PairingCode(host.EndpointHost, host.ControlPort, host.TlsCertificatePin, secret);
        // The map is keyed by the hash, so the plain secret leaves only inside the encoded string
        // returned to the caller.
        pending[PairingCode.HashSecret(secret)] = new PendingPairing(
            PairingCode.HashSecret(secret), suggestedName, expires);
        // The event carries no device id because no device exists yet.
        events.Write(new HostEvent(timeProvider.GetUtcNow(), HostEventType.PairingCodeCreated,
                                   null, suggestedName));
        return (code.Encode(), expires);
    }

    /// <summary>
    /// Pruning here means the count covers only codes that have not expired.
    /// </summary>
    public int PendingCount { get { Prune(); return pending.Count; } }

    /// <summary>
    /// Completes a pairing the device asked for with a code's secret. The code is spent on first
    /// use, whatever follows; anything wrong throws <see cref="PairingException"/> and is recorded
    /// as PairingFailed.
    /// </summary>
    public (Device Device, ClientBundle Bundle) Complete(PairRequest request, string? remoteAddress)
    {
        ArgumentNullException.ThrowIfNull(request);
        var now = timeProvider.GetUtcNow();
        // TryRemove runs before the expiry and key checks, so an expired code, or an attempt that
        // later fails, still consumes the code. A code is invalid from the exact moment it
        // expires.
        if (string.IsNullOrEmpty(request.Secret)
            || !pending.TryRemove(PairingCode.HashSecret(request.Secret), out var code)
            || code.ExpiresUtc <= now)
            throw Failed(request, remoteAddress, "The pairing code is not valid, already used or expired.");
        if (!WireGuardKeys.IsValidKey(request.WireGuardPublicKey)
            || !DeviceSigningKey.IsValidPublicKey(request.SigningPublicKey))
            throw Failed(request, remoteAddress, "The device's keys are not valid.");

        // The name the administrator gave the code wins over the one the device suggests.
        var name = (code.SuggestedName ?? request.DeviceName)?.Trim() ?? string.Empty;
        // The ArgumentException becomes a PairingException, so callers see one exception type and
        // the failure is logged. If both names are null, the empty string fails here.
        try
        {
            DeviceRegistry.ValidateName(name);
        }
        catch (ArgumentException ex)
        {
            throw Failed(request, remoteAddress, ex.Message);
        }

        var (device, bundle) = repository.Update(s =>
        {
            // Failed is thrown inside the update, so the duplicate is logged there. Revoked
            // devices do not block the name.
            if (s.Devices.Any(d => d.Status != DeviceStatus.Revoked
                                   && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw Failed(request, remoteAddress, $"A device named '{name}' is already paired.");
            // Addresses of all devices, revoked ones included, are passed as taken.
            var address = AddressPool.NextFree(s.SubnetNetwork, s.Devices.Select(d => d.Address));
            var added = new Device
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                WireGuardPublicKey = request.WireGuardPublicKey,
                SigningPublicKey = request.SigningPublicKey,
                Address = address.ToString(),
                Status = DeviceStatus.Active,
                CreatedUtc = now,
            };
            // The bundle is built before the device is added, so a bundle that fails validation
            // leaves no device behind.
            var built = HostSetup.BuildBundle(s, added, now);
            s.Devices.Add(added);
            return (added, built);
        });
        // The success event is written only after the update returns, together with the caller's
        // remote address.
        events.Write(new HostEvent(now, HostEventType.DevicePaired, device.Id, device.Name,
                                   null, remoteAddress));
        return (device, bundle);
    }

    private PairingException Failed(PairRequest request, string? remoteAddress, string reason)
    {
        // The device's own name is logged only when it is non-null and at most 40 characters long.
        // Otherwise null is logged, so a 500-character name is not recorded.
        events.Write(new HostEvent(timeProvider.GetUtcNow(), HostEventType.PairingFailed, null,
                                   request.DeviceName is { Length: <= 40 } n ? n : null, reason, remoteAddress));
        return new PairingException(reason);
    }

    private void Prune()
    {
        var now = timeProvider.GetUtcNow();
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var (hash, p) in pending)
            if (p.ExpiresUtc <= now)
                pending.TryRemove(hash, out _);
    }
}

/// <summary>Pairing failure.</summary>
public sealed class PairingException : InvalidOperationException
{
    /// <summary>
    /// Callers that catch InvalidOperationException also catch pairing failures.
    /// </summary>
    public PairingException(string message) : base(message) { }
}
