using System.Net;

namespace SolvaDor.Core.Net;

/// <summary>
/// A router's port-mapping control (NAT-PMP or UPnP). Every failure is a
/// <see cref="PortMappingException"/>.
/// </summary>
public interface IPortMapper
{
    /// <summary>The protocol's name as shown to the user, e.g. "NAT-PMP".</summary>
    string Method { get; }

    /// <summary>The router's own address on the internet side.</summary>
    Task<IPAddress> ExternalAddressAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Forwards <paramref name="port"/> on the router's internet side to the same port on this
    /// computer for <paramref name="lifetime"/>. Asking again renews the mapping.
    /// </summary>
    Task MapAsync(MappingProtocol protocol, int port, TimeSpan lifetime, string description, CancellationToken cancellationToken);

    /// <summary>Removes a mapping made by <see cref="MapAsync"/>.</summary>
    Task UnmapAsync(MappingProtocol protocol, int port, CancellationToken cancellationToken);
}
