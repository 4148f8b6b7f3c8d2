/*
 * Collects version, time, server, routing, tunnel and history snapshots into one immutable record
 * passed as a single value.
 */
using System.Collections.Generic;
using SolvaDor.Core.Connect;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Client.Core;

/// <summary>
/// Server may be null; equality compares collections by reference.
/// </summary>
public sealed record DiagnosticsInput(
    string Version,
    DateTimeOffset Now,
    ConnectStatus? Server,
    bool UsingDefaultServer,
    TimeSpan ClockOffset,
    ClientState State,
    Routing.AppsView Apps,
    IReadOnlyList<ConnectionStatus> Homes,
    IReadOnlyDictionary<string, WgInterfaceStatus> Tunnels,
    IReadOnlyList<string> ForwardingAdapters,
    IReadOnlyList<ClientHistoryEntry> History);
