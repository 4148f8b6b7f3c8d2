using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SolvaDor.Core.Net;
using SolvaDor.Host.Core;
using Xunit;

namespace SolvaDor.Tests;

public sealed class DnsForwarderTests
{
    [Fact]
    public async Task RelaysAQueryFromTheSubnetToTheUpstreamAndBack()
    {
        var (answer, upstreamSaw) = await AskAsync(Ipv4Network.Parse("127.0.0.1/32"), 0x2a2a);

        Assert.NotNull(answer);
        Assert.Equal(0x2a2a, BinaryPrimitives.ReadUInt16BigEndian(answer));
        // The upstream's answer (QR bit set by the responder) is what the client gets.
        Assert.Equal(0x80, answer[2] & 0x80);
        Assert.Equal(1, upstreamSaw);
    }

    [Fact]
    public async Task DropsAQueryFromOutsideTheSubnet()
    {
        // A tunnel subnet that loopback is not in, so the query from 127.0.0.1 comes from outside it.
        var (answer, upstreamSaw) = await AskAsync(HostSetup.RandomSubnet(), 0x1b1b);

        Assert.Null(answer);
        Assert.Equal(0, upstreamSaw);
    }

    /// <summary>
    /// Runs a forwarder on 127.0.0.1 with an upstream responder on loopback, sends one query from
    /// 127.0.0.1 and returns the answer (null when none came) and how many queries reached upstream.
    /// </summary>
    private static async Task<(byte[]? Answer, int UpstreamSaw)> AskAsync(Ipv4Network subnet, ushort id)
    {
        using var upstream = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var upstreamPort = ((IPEndPoint)upstream.Client.LocalEndPoint!).Port;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var saw = 0;
        var responder = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var query = await upstream.ReceiveAsync(stop.Token);
                Interlocked.Increment(ref saw);
                var reply = query.Buffer.ToArray();
                reply[2] |= 0x80;
                await upstream.SendAsync(reply, query.RemoteEndPoint, stop.Token);
            }
        });

        var listen = new IPEndPoint(IPAddress.Loopback, FreeUdpPort());
        using var forwarder = new DnsForwarder(listen, [IPAddress.Loopback], subnet, _ => { }, upstreamPort);
        forwarder.Start();
        var run = forwarder.RunAsync(stop.Token);

        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var query = new byte[17];
        BinaryPrimitives.WriteUInt16BigEndian(query, id);
        query[5] = 1; // one question
        await client.SendAsync(query, listen);

        byte[]? answer = null;
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
        {
            wait.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                answer = (await client.ReceiveAsync(wait.Token)).Buffer;
            }
            catch (OperationCanceledException)
            {
            }
        }

        await stop.CancelAsync();
        forwarder.Dispose();
        await Task.WhenAll(run, responder).ContinueWith(_ => { });
        return (answer, Volatile.Read(ref saw));
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
