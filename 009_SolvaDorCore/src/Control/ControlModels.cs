using System.Text.Json;
using System.Text.Json.Serialization;
using SolvaDor.Core.Profiles;

namespace SolvaDor.Core.Control;

public sealed record PairRequest(string Secret, string DeviceName, string WireGuardPublicKey, string SigningPublicKey);
public sealed record PairResponse(string DeviceId, ClientBundle Bundle, int ControlPort);
/// <summary>
/// ActiveDeviceName and ActiveSince are optional and can be left out when an error concerns no
/// particular device.
/// </summary>
public sealed record ErrorResponse(string Code, string Message, string? ActiveDeviceName = null, DateTimeOffset? ActiveSince = null);
