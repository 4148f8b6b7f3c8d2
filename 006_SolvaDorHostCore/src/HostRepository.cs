namespace SolvaDor.Host.Core;

/// <summary>
/// The loaded host state behind one lock. Reads see a consistent state; each update is saved
/// through the store before the lock is released, so the file follows every change.
/// </summary>
public sealed class HostRepository
{
    private readonly object gate = new();
    private readonly HostState state;

    /// <summary>Loads the state from <paramref name="store"/>; an uninitialised host throws.</summary>
    public HostRepository(HostStateStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        Store = store;
        state = store.Load();
    }

    public HostStateStore Store { get; }

    public T Read<T>(Func<HostState, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        lock (gate)
        {
            return read(state);
        }
    }

    /// <summary>
    /// Applies <paramref name="update"/> and saves. An update that throws is not saved; callers
    /// check before they change anything.
    /// </summary>
    public T Update<T>(Func<HostState, T> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        lock (gate)
        {
            T result = update(state);
            Store.Save(state);
            return result;
        }
    }
}
