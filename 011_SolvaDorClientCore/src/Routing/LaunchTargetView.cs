/*
 * Immutable record carrying a single Bind string, with value equality.
 */
namespace SolvaDor.Client.Core.Routing;

public sealed record LaunchTargetView(string Bind);
