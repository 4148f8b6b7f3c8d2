using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SolvaDor.Core.Net;

namespace SolvaDor.Host.Core;

/// <summary>
/// A plain UDP DNS relay on the host's tunnel address, for clients that send their DNS through home
/// (WinNAT mode). Each query from the tunnel subnet is sent to the client DNS servers in turn and the
/// first answer is relayed back; queries from any other address are dropped, so the host is never an
/// open resolver.
/// </summary>
public sealed class DnsForwarder(
    IPEndPoint listen,
    IReadOnlyList<IPAddress> upstreams,
    Ipv4Network subnet,
    Action<string> log,
    int upstreamPort = 53) : IDisposable
{
    /// <summary>Large enough for an EDNS0 answer over UDP.</summary>
    private const int MaxMessage = 4096;

    /// <summary>The size of the fixed DNS header; anything shorter is not a query.</summary>
    private const int HeaderLength = 12;

    private static readonly TimeSpan UpstreamTimeout = TimeSpan.FromSeconds(3);

    private Socket? socket;

    /// <summary>
    /// Binds the listen endpoint. Throws SocketException when the address is on no interface or the
    /// port is taken.
    /// </summary>
    public void Start()
    {
        var bound = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            bound.Bind(listen);
        }
        catch
        {
            bound.Dispose();
            throw;
        }
        socket = bound;
        log($"DNS forwarder listening on {listen}, relaying to {string.Join(", ", upstreams)}.");
    }

    /// <summary>Receives until cancelled or disposed; each query is relayed without holding up the next.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var listener = socket ?? throw new InvalidOperationException("The DNS forwarder is not started.");
        var buffer = new byte[MaxMessage];
        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await listener.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                // Windows reports a client that closed before its answer arrived on the next receive.
                continue;
            }
            var client = (IPEndPoint)received.RemoteEndPoint;
            if (received.ReceivedBytes < HeaderLength || !subnet.Contains(client.Address))
            {
                continue;
            }
            var query = buffer.AsSpan(0, received.ReceivedBytes).ToArray();
            _ = RelayAsync(listener, query, client, cancellationToken);
        }
    }

    public void Dispose() => socket?.Dispose();

    private async Task RelayAsync(Socket listener, byte[] query, IPEndPoint client, CancellationToken cancellationToken)
    {
        var id = BinaryPrimitives.ReadUInt16BigEndian(query);
        foreach (var server in upstreams)
        {
            var upstream = new IPEndPoint(server, upstreamPort);
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attempt.CancelAfter(UpstreamTimeout);
            try
            {
                using var udp = new UdpClient(server.AddressFamily);
                await udp.SendAsync(query, upstream, attempt.Token).ConfigureAwait(false);
                while (true)
                {
                    var answer = await udp.ReceiveAsync(attempt.Token).ConfigureAwait(false);
                    // Only an answer from the server asked, to this query's id, is relayed.
                    if (!answer.RemoteEndPoint.Equals(upstream) || answer.Buffer.Length < HeaderLength
                        || BinaryPrimitives.ReadUInt16BigEndian(answer.Buffer) != id)
                    {
                        continue;
                    }
                    await listener.SendToAsync(answer.Buffer, SocketFlags.None, client, cancellationToken).ConfigureAwait(false);
                    return;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log($"DNS server {server} did not answer in time.");
            }
            catch (SocketException ex)
            {
                log($"DNS server {server} could not be asked: {ex.Message}");
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // The forwarder is stopping.
                return;
            }
        }
    }
}
