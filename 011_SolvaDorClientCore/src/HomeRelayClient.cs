using SolvaDor.Core.Control;

namespace SolvaDor.Client.Core;

/// <summary>
/// The way to a home's control API through the solvaDor server, for a home paired through an
/// invite: requests go to its host device there, sealed for the host's key. Null arguments mean
/// there is no such way (no server connection on this PC, or a home paired directly).
/// </summary>
public sealed class HomeRelayClient(RelaySender? send, string? hostDeviceId)
{
    public bool IsAvailable => send is not null && hostDeviceId is not null;

    /// <summary>The route the control client sends a home's requests along.</summary>
    public RelayRoute Route(string hostKey) =>
        new(hostDeviceId ?? throw new InvalidOperationException("This home was not paired through a solvaDor server."), hostKey);
}
