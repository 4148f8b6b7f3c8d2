using System.Text.Json.Serialization;

namespace SolvaDor.Host.Core
{
    /// <summary>A device known to the host.</summary>
    public sealed record DeviceView(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("address")] string Address,
        [property: JsonPropertyName("status")] DeviceStatus Status,
        [property: JsonPropertyName("keyFingerprint")] string KeyFingerprint,
        [property: JsonPropertyName("createdUtc")] DateTimeOffset CreatedUtc,
        [property: JsonPropertyName("lastConnectedUtc")] DateTimeOffset? LastConnectedUtc,
        [property: JsonPropertyName("active")] bool Active,
        [property: JsonPropertyName("note")] string? Note = null);
}
