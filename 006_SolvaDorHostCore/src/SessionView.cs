using System.Text.Json.Serialization;

namespace SolvaDor.Host.Core
{
    /// <summary>A device's current tunnel session.</summary>
    public sealed record SessionView(
        [property: JsonPropertyName("deviceId")] string DeviceId,
        [property: JsonPropertyName("deviceName")] string DeviceName,
        [property: JsonPropertyName("address")] string Address,
        [property: JsonPropertyName("grantedUtc")] DateTimeOffset GrantedUtc,
        [property: JsonPropertyName("expiresUtc")] DateTimeOffset ExpiresUtc,
        [property: JsonPropertyName("remoteAddress")] string RemoteAddress,
        [property: JsonPropertyName("lastHandshakeUtc")] DateTimeOffset? LastHandshakeUtc,
        [property: JsonPropertyName("receivedBytes")] long ReceivedBytes,
        [property: JsonPropertyName("sentBytes")] long SentBytes);
}
