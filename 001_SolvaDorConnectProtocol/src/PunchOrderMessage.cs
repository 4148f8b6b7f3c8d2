/*
 * A connect message naming a peer key and endpoint, with Relay defaulting to false.
 */
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

public sealed record PunchOrderMessage(string PeerKey, string Endpoint, bool Relay = false) : ConnectMessage;
