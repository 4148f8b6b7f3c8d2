/*
 * A connect message pairing an Id with client and host endpoint strings.
 */
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

public sealed record PunchStartedMessage(string Id, string ClientEndpoint, string HostEndpoint) : ConnectMessage;
