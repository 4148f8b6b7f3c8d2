using System.Text.Json.Serialization;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core
{
    /// <summary>Overall host state.</summary>
    public sealed record HostStatusView(
        [property: JsonPropertyName("endpoint")] string Endpoint,
        [property: JsonPropertyName("controlPort")] int ControlPort,
        [property: JsonPropertyName("tunnelAddress")] string TunnelAddress,
        [property: JsonPropertyName("subnet")] string Subnet,
        [property: JsonPropertyName("tunnel")] TunnelServiceState Tunnel,
        [property: JsonPropertyName("session")] SessionView? Session,
        [property: JsonPropertyName("deviceCount")] int DeviceCount,
        [property: JsonPropertyName("pendingPairings")] int PendingPairings,
        [property: JsonPropertyName("ports")] PortForwardStatus? Ports = null,
        [property: JsonPropertyName("dataPlane")] string? DataPlane = null,
        [property: JsonPropertyName("dataPlaneSetting")] string? DataPlaneSetting = null);
}
