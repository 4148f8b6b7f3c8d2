namespace SolvaDor.Host.Core;

/// <summary>
/// Name and Status can change after pairing; keys, address and id are fixed from pairing onwards.
/// </summary>
public sealed class Device
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public required string WireGuardPublicKey { get; init; }
    public required string SigningPublicKey { get; init; }
    public required string Address { get; init; }
    public DeviceStatus Status { get; set; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset? LastConnectedUtc { get; set; }

    /// <summary>The device's own note, set by the device through the control API; null when none.</summary>
    public string? Note { get; set; }
}
