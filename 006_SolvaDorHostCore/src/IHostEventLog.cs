namespace SolvaDor.Host.Core;

/// <summary>
/// The host's structured audit of who paired, who asked for the VPN, and when it was granted or
/// released. Implementations are best-effort: a failure to persist an event must never break the
/// control path (the connection state comes from the session store, not from this log).
/// </summary>
public interface IHostEventLog
{
    /// <summary>
    /// Must not throw into the caller; SessionManager writes events after committing state.
    /// </summary>
    void Write(HostEvent entry);

    /// <summary>
    /// Returns at most count recent entries.
    /// </summary>
    IReadOnlyList<HostEvent> ReadRecent(int count);
}
