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

/// <summary>The calling device's name on the home: sent to rename it, answered with the name kept.</summary>
public sealed record DeviceNameBody(string Name);

/// <summary>The calling device's note on the home; null or blank clears it.</summary>
public sealed record DeviceNoteBody(string? Note);

/// <summary>Asks for the newest <paramref name="Count"/> events of the home's log about the calling device.</summary>
public sealed record DeviceEventsRequest(int Count);

/// <summary>One entry of the home's event log about the calling device, its type by name.</summary>
public sealed record DeviceEventView(DateTimeOffset Utc, string Type, string? DeviceName, string? Detail, string? RemoteAddress);
