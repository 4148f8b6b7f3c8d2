using System;
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ChallengeMessage), "challenge")]
[JsonDerivedType(typeof(HelloMessage), "hello")]
[JsonDerivedType(typeof(WelcomeMessage), "welcome")]
[JsonDerivedType(typeof(ErrorMessage), "error")]
[JsonDerivedType(typeof(PingMessage), "ping")]
[JsonDerivedType(typeof(PongMessage), "pong")]
[JsonDerivedType(typeof(RelayRequestMessage), "relay-request")]
[JsonDerivedType(typeof(RelayResponseMessage), "relay-response")]
[JsonDerivedType(typeof(RelayFailedMessage), "relay-failed")]
[JsonDerivedType(typeof(BeaconRegisterMessage), "beacon-register")]
[JsonDerivedType(typeof(BeaconInfoMessage), "beacon-info")]
[JsonDerivedType(typeof(PunchPrepareMessage), "punch-prepare")]
[JsonDerivedType(typeof(PunchPreparedMessage), "punch-prepared")]
[JsonDerivedType(typeof(PunchStartMessage), "punch-start")]
[JsonDerivedType(typeof(PunchStartedMessage), "punch-started")]
[JsonDerivedType(typeof(PunchOrderMessage), "punch-order")]
[JsonDerivedType(typeof(RelayAllocateMessage), "relay-allocate")]
[JsonDerivedType(typeof(RelayAllocatedMessage), "relay-allocated")]
public abstract record ConnectMessage;

public sealed record ChallengeMessage(
    string Nonce,
    DateTimeOffset ServerTime,
    int ProtocolVersion = 1) : ConnectMessage;

public sealed record HelloMessage(
    string PublicKey,
    DeviceKind  Kind,
    string Name,
    string AppVersion,
    string Signature) : ConnectMessage;

public sealed record WelcomeMessage(
    string DeviceId,
    string ObservedAddress,
    DateTimeOffset ServerTime,
    int HeartbeatSeconds) : ConnectMessage;

public sealed record ErrorMessage(string Code, string Message) : ConnectMessage;
public sealed record PingMessage : ConnectMessage;
public sealed record PongMessage(DateTimeOffset ServerTime) : ConnectMessage;
