using SolvaDor.Core.Storage;

namespace SolvaDor.Host.Core;

/// <summary>
/// File-backed <see cref="ISessionStore"/>: one JSON document, so a restart can find the peer gate's
/// residents and decide whether the lease has lapsed.
/// </summary>
public sealed class FileSessionStore(string path) : ISessionStore
{
    /// <summary>
    /// A missing file reads as null, and Load then returns null, so a host with no state file
    /// starts with the seat free.
    /// </summary>
    public ActiveSession? Load() => JsonFile.Read<Holder>(path)?.Session;

    public void Save(ActiveSession? session) => JsonFile.Write(path, new Holder(session));

    // A wrapper so the file is {"session": null} rather than the literal text "null", which the
    // shared atomic writer (correctly) refuses as corrupt.
    private sealed record Holder(ActiveSession? Session);
}
