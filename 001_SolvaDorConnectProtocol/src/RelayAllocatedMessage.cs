/*
 * A connect message answering an Id with an Endpoint string.
 */
namespace SolvaDor.Connect.Protocol;

public sealed record RelayAllocatedMessage(string Id, string Endpoint) : ConnectMessage;
