namespace SolvaDor.Client.Core;

/// <summary>Where one home's connection stands, as the supervisor reports it.</summary>
public enum ConnectionPhase
{
    /// <summary>Not connected and not trying to be.</summary>
    Off,
    Connecting,

    /// <summary>Another device holds the home's seat; this one waits for it.</summary>
    Queued,

    /// <summary>The seat is held and the tunnel is installed.</summary>
    Tunnelled,

    /// <summary>The seat or the tunnel was lost and is being set up again.</summary>
    Reconnecting,

    /// <summary>The home refused this device or the tunnel could not be set up.</summary>
    Problem,
}
