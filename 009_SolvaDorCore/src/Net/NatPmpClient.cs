using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace SolvaDor.Core.Net;

/// <summary>
/// NAT-PMP (RFC 6886) client: asks the router at <paramref name="gateway"/> for its external
/// address and to map or unmap a port. Each request is one UDP datagram, sent again with a
/// doubling wait until the router answers.
/// </summary>
public sealed class NatPmpClient(IPAddress gateway, int port) : IPortMapper
{
    private const byte Version = 0;
    private const byte ExternalAddressOpcode = 0;

    // The RFC starts at 250 ms and doubles; three tries give up after under two seconds, which is
    // enough for a router on the local network.
    private static readonly TimeSpan FirstWait = TimeSpan.FromMilliseconds(250);
    private const int Attempts = 3;

    public string Method => "NAT-PMP";

    public async Task<IPAddress> ExternalAddressAsync(CancellationToken cancellationToken)
    {
        byte[] response = await RequestAsync([Version, ExternalAddressOpcode], ExternalAddressOpcode, 12, cancellationToken).ConfigureAwait(false);
        return new IPAddress(response.AsSpan(8, 4));
    }

    public async Task MapAsync(MappingProtocol protocol, int port, TimeSpan lifetime, string description, CancellationToken cancellationToken)
    {
        // NAT-PMP has no description field; the router names mappings itself.
        byte[] response = await RequestAsync(MapRequest(protocol, port, port, lifetime), Opcode(protocol), 16, cancellationToken).ConfigureAwait(false);
        int external = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(10, 2));
        if (external != port)
        {
            // Clients are told this port, so a mapping on another one is of no use: give it back.
            await RequestAsync(MapRequest(protocol, port, 0, TimeSpan.Zero), Opcode(protocol), 16, cancellationToken).ConfigureAwait(false);
            throw new PortMappingException($"The router offered port {external} instead of {port} for {protocol.ToString().ToUpperInvariant()}.");
        }
    }

    public Task UnmapAsync(MappingProtocol protocol, int port, CancellationToken cancellationToken)
        // A lifetime of 0 with external port 0 deletes the mapping (RFC 6886 3.4).
        => RequestAsync(MapRequest(protocol, port, 0, TimeSpan.Zero), Opcode(protocol), 16, cancellationToken);

    private static byte Opcode(MappingProtocol protocol) => protocol == MappingProtocol.Udp ? (byte)1 : (byte)2;

    private static byte[] MapRequest(MappingProtocol protocol, int internalPort, int externalPort, TimeSpan lifetime)
    {
        var request = new byte[12];
        request[0] = Version;
        request[1] = Opcode(protocol);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6), (ushort)externalPort);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(8), (uint)lifetime.TotalSeconds);
        return request;
    }

    private async Task<byte[]> RequestAsync(byte[] request, byte opcode, int length, CancellationToken cancellationToken)
    {
        using var udp = new UdpClient(gateway.AddressFamily);
        try
        {
            udp.Connect(gateway, port);
            TimeSpan wait = FirstWait;
            for (int attempt = 0; attempt < Attempts; attempt++, wait += wait)
            {
                await udp.SendAsync(request, cancellationToken).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(wait);
                UdpReceiveResult received;
                try
                {
                    received = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    continue;
                }

                byte[] response = received.Buffer;
                // Answers are the request's opcode plus 128; anything else is not ours.
                if (response.Length < length || response[0] != Version || response[1] != opcode + 128)
                {
                    continue;
                }
                int result = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2, 2));
                if (result != 0)
                {
                    throw new PortMappingException($"The router refused the NAT-PMP request: {Describe(result)}.");
                }
                return response;
            }
        }
        catch (SocketException ex)
        {
            // A closed port on the gateway comes back as connection refused.
            throw new PortMappingException("The router did not answer NAT-PMP.", ex);
        }
        throw new PortMappingException("The router did not answer NAT-PMP.");
    }

    private static string Describe(int result) => result switch
    {
        1 => "unsupported version",
        2 => "not authorized or refused",
        3 => "network failure",
        4 => "out of resources",
        5 => "unsupported opcode",
        _ => $"result code {result}",
    };
}
