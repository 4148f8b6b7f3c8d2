namespace SolvaDor.Core.Net;

/// <summary>The transport a router port mapping is for.</summary>
public enum MappingProtocol
{
    Udp,
    Tcp,
}
