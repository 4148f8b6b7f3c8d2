namespace SolvaDor.Host.Core;

/// <summary>
/// Durable single-session state, so a host restart can tell a crash (session survives) from a clean
/// stop (it does not). Without this, a restart while a client is connected would lock that seat out
/// against the now-empty in-memory state.
/// </summary>
public interface ISessionStore
{
    /// <summary>
    /// Returns null when the seat is free or no state was ever saved.
    /// </summary>
    ActiveSession? Load();

    /// <summary>
    /// Passing null records a free seat, not a deletion.
    /// </summary>
    void Save(ActiveSession? session);
}
