namespace SolvaDor.Core.Net;

/// <summary>
/// The router did not answer, does not offer port mapping, or refused a request.
/// </summary>
public sealed class PortMappingException : Exception
{
    public PortMappingException(string message) : base(message) { }

    public PortMappingException(string message, Exception inner) : base(message, inner) { }
}
