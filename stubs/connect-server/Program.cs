// Stand-in for the solvaDor server (beacon and relay) that ConnectAgent connects to.
// Listens on 127.0.0.1 with a self-signed certificate and prints its pvc1: server code on the
// first line of stdout. Does the real work of the server for devices on this machine: challenge,
// hello signature check, welcome, ping/pong, relay of requests and answers between connected
// devices by device id (relay-failed when the target is not connected), and plain answers to the
// beacon, punch and allocate messages. No WireGuard beacon or UDP relay runs behind those answers.
//
//   dotnet run --project stubs/connect-server [--port N] [--heartbeat SECONDS]

using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using SolvaDor.Connect.Protocol;

namespace SolvaDor.Stubs.ConnectServer;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        int port = 0;
        int heartbeat = 15;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
            else if (args[i] == "--heartbeat") heartbeat = int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
        }

        await using var server = ConnectServer.Start(port, heartbeat, Console.Error.WriteLine);
        Console.WriteLine(server.Code);
        Console.Out.Flush();

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
        return 0;
    }
}

/// <summary>The stand-in server; <see cref="Start"/> listens at once, disposing stops it.</summary>
public sealed class ConnectServer : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly int heartbeatSeconds;
    private readonly Action<string> log;
    private readonly CancellationTokenSource stopping = new();
    private readonly ConcurrentDictionary<string, Peer> online = new(StringComparer.Ordinal);
    /// <summary>Relay request id → who asked and whom it was sent to, so the answer goes back only from there.</summary>
    private readonly ConcurrentDictionary<string, (Peer From, string To)> relayed = new(StringComparer.Ordinal);
    /// <summary>The beacon's WireGuard key as the stand-in hands it out; no WireGuard listens behind it.</summary>
    private readonly string beaconKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly Task acceptLoop;

    private ConnectServer(int port, int heartbeatSeconds, Action<string> log)
    {
        this.heartbeatSeconds = heartbeatSeconds;
        this.log = log;
        certificate = CreateCertificate();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Pin = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        Code = new ServerCode("127.0.0.1", Port, Pin).Encode();
        acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    /// <summary>SHA-256 over the certificate's DER in upper-case hex, as CertificatePins computes it.</summary>
    public string Pin { get; }

    /// <summary>The pvc1: code a device pastes to reach this server.</summary>
    public string Code { get; }

    /// <summary>Device ids connected right now.</summary>
    public IReadOnlyCollection<string> Online => online.Keys.ToList();

    /// <param name="port">0 picks any free port.</param>
    public static ConnectServer Start(int port = 0, int heartbeatSeconds = 15, Action<string>? log = null) =>
        new(port, heartbeatSeconds, log ?? (_ => { }));

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        listener.Stop();
        foreach (var peer in online.Values) peer.Close();
        try { await acceptLoop; } catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
        certificate.Dispose();
        stopping.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            var tcp = await listener.AcceptTcpClientAsync(stopping.Token);
            _ = Task.Run(() => ServeAsync(tcp));
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        var observed = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
        Peer? peer = null;
        try
        {
            using (tcp)
            await using (var tls = new SslStream(tcp.GetStream()))
            using (var silence = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
            {
                // Three heartbeats without a word end the connection; each read restarts the count.
                CancellationToken Silence()
                {
                    silence.CancelAfter(TimeSpan.FromSeconds(heartbeatSeconds * 3));
                    return silence.Token;
                }

                await tls.AuthenticateAsServerAsync(certificate, false, false);
                peer = new Peer(tcp, tls, observed);
                var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                await peer.SendAsync(new ChallengeMessage(nonce, DateTimeOffset.UtcNow));

                if (await peer.ReadAsync(Silence()) is not HelloMessage hello)
                {
                    await peer.SendAsync(new ErrorMessage(ConnectErrors.BadRequest, "Expected a hello."));
                    return;
                }
                if (!Verify(hello.PublicKey, Encoding.UTF8.GetBytes(nonce), hello.Signature))
                {
                    log($"refused {observed}: bad signature");
                    await peer.SendAsync(new ErrorMessage(ConnectErrors.BadSignature, "The hello is not signed by its key."));
                    return;
                }

                peer.DeviceId = ConnectProtocol.DeviceIdFor(hello.PublicKey);
                peer.Kind = hello.Kind;
                // A device that connects again replaces its older connection.
                if (online.TryGetValue(peer.DeviceId, out var older)) older.Close();
                online[peer.DeviceId] = peer;
                await peer.SendAsync(new WelcomeMessage(peer.DeviceId, observed, DateTimeOffset.UtcNow, heartbeatSeconds));
                log($"welcome {hello.Kind} {peer.DeviceId} ({hello.Name}) from {observed}");

                while (await peer.ReadAsync(Silence()) is { } message)
                {
                    await HandleAsync(peer, message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or JsonException
                                       or NotSupportedException or System.Security.Authentication.AuthenticationException or ObjectDisposedException)
        {
            // The device went away, fell silent or spoke nonsense: it is dropped like any other.
        }
        finally
        {
            if (peer?.DeviceId is { } id && online.TryRemove(new KeyValuePair<string, Peer>(id, peer)))
            {
                log($"gone {id}");
                await FailRelayedToAsync(peer);
            }
        }
    }

    private async Task HandleAsync(Peer peer, ConnectMessage message)
    {
        switch (message)
        {
            case PingMessage:
                await peer.SendAsync(new PongMessage(DateTimeOffset.UtcNow));
                break;

            case RelayRequestMessage request:
                if (!online.TryGetValue(request.To, out var target))
                {
                    await peer.SendAsync(new RelayFailedMessage(request.Id, ConnectErrors.HostOffline, "That device is not connected to the solvaDor server."));
                    break;
                }
                if (!relayed.TryAdd(request.Id, (peer, request.To)))
                {
                    await peer.SendAsync(new RelayFailedMessage(request.Id, ConnectErrors.BadRequest, "A request with that id is already on its way."));
                    break;
                }
                // From and FromAddress are the server's to set; whatever the sender put there is replaced.
                await target.SendAsync(request with { From = peer.DeviceId, FromAddress = peer.Observed });
                break;

            case RelayResponseMessage response:
                // Only the device the request went to may answer it, and only once.
                if (relayed.TryGetValue(response.Id, out var route) && route.To == peer.DeviceId
                    && relayed.TryRemove(response.Id, out _))
                {
                    await route.From.SendAsync(response with { To = route.From.DeviceId!, From = peer.DeviceId });
                }
                break;

            case BeaconRegisterMessage register:
                await peer.SendAsync(new BeaconInfoMessage(register.Id, beaconKey, Port));
                break;

            case PunchPrepareMessage prepare:
                if (await HomeAsync(peer, prepare.Id, prepare.HostDeviceId) is { } preparedHome)
                {
                    await peer.SendAsync(new PunchPreparedMessage(prepare.Id, beaconKey, Port, preparedHome.Observed));
                }
                break;

            case PunchStartMessage start:
                if (await HomeAsync(peer, start.Id, start.HostDeviceId) is { } punchedHome)
                {
                    await punchedHome.SendAsync(new PunchOrderMessage(start.WireGuardKey, peer.Observed));
                    await peer.SendAsync(new PunchStartedMessage(start.Id, peer.Observed, punchedHome.Observed));
                }
                break;

            case RelayAllocateMessage allocate:
                if (await HomeAsync(peer, allocate.Id, allocate.HostDeviceId) is { } relayedHome)
                {
                    var endpoint = new IPEndPoint(IPAddress.Loopback, Port).ToString();
                    await relayedHome.SendAsync(new PunchOrderMessage(allocate.WireGuardKey, endpoint, Relay: true));
                    await peer.SendAsync(new RelayAllocatedMessage(allocate.Id, endpoint));
                }
                break;

            default:
                await peer.SendAsync(new ErrorMessage(ConnectErrors.BadRequest, $"Unexpected {message.GetType().Name}."));
                break;
        }
    }

    /// <summary>The connected home a punch or allocate names; answers relay-failed when there is none.</summary>
    private async Task<Peer?> HomeAsync(Peer asking, string id, string hostDeviceId)
    {
        if (!online.TryGetValue(hostDeviceId, out var home))
        {
            await asking.SendAsync(new RelayFailedMessage(id, ConnectErrors.HostOffline, "That home is not connected to the solvaDor server."));
            return null;
        }
        if (home.Kind != DeviceKind.Host)
        {
            await asking.SendAsync(new RelayFailedMessage(id, ConnectErrors.NotAHost, "That device is not a home."));
            return null;
        }
        return home;
    }

    /// <summary>Requests still waiting on a device that went away end with relay-failed.</summary>
    private async Task FailRelayedToAsync(Peer gone)
    {
        foreach (var (id, route) in relayed)
        {
            if (route.From == gone)
            {
                relayed.TryRemove(id, out _);
            }
            else if (route.To == gone.DeviceId && relayed.TryRemove(id, out _))
            {
                try { await route.From.SendAsync(new RelayFailedMessage(id, ConnectErrors.HostOffline, "The device left before answering.")); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            }
        }
    }

    private static bool Verify(string publicKey, byte[] data, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.KeySize == 256 && ecdsa.VerifyData(data, Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Round-tripped through PKCS#12 so the private key is usable by SslStream on every platform.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>One connected device: one JSON message per line each way.</summary>
    private sealed class Peer(TcpClient tcp, SslStream tls, string observed)
    {
        private readonly StreamReader reader = new(tls, new UTF8Encoding(false));
        private readonly SemaphoreSlim writeGate = new(1, 1);

        public string Observed { get; } = observed;
        public string? DeviceId { get; set; }
        public DeviceKind Kind { get; set; }

        public async Task<ConnectMessage?> ReadAsync(CancellationToken cancellationToken)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            return line is null ? null : JsonSerializer.Deserialize<ConnectMessage>(line, ConnectProtocol.Json);
        }

        public async Task SendAsync(ConnectMessage message)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, ConnectProtocol.Json) + "\n");
            await writeGate.WaitAsync();
            try
            {
                await tls.WriteAsync(bytes);
                await tls.FlushAsync();
            }
            finally
            {
                writeGate.Release();
            }
        }

        public void Close() => tcp.Close();
    }
}
