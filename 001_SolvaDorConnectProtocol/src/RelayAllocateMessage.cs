/*
 * A connect message carrying an Id, HostDeviceId and WireGuardKey as strings.
 */
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

public sealed record RelayAllocateMessage(string Id, string HostDeviceId, string WireGuardKey) : ConnectMessage;
