namespace SolvaDor.Core.Ipc;

/// <summary>One command sent to a service over its pipe, with named text arguments.</summary>
public sealed record PipeRequest(string Command, IReadOnlyDictionary<string, string>? Args = null)
{
    /// <summary>The named argument, or null when it was not sent.</summary>
    public string? Arg(string name) => Args is not null && Args.TryGetValue(name, out var value) ? value : null;
}
