using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;

namespace SolvaDor.Host.Core;

/// <summary>
/// The home's part in reaching a client across NATs: once online it registers its WireGuard key
/// with the server's beacon and keeps the beacon as a peer (so the home's NAT keeps a mapping the
/// beacon can see); on a punch order it points the client's peer at the endpoint the server saw
/// (or at the server's relay, when the order says so) and reads the handshake back.
/// </summary>
public sealed class HostNatTraversal
{
    /// <summary>Keepalive on punched and beacon peers, short enough to hold a NAT mapping open.</summary>
    public const int KeepAliveSeconds = 25;

    /// <summary>How long a punched path has to show a fresh handshake.</summary>
    private static readonly TimeSpan HandshakeWait = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HandshakePoll = TimeSpan.FromMilliseconds(500);

    private readonly ConnectAgent agent;
    private readonly string tunnelName;
    private readonly Func<string> hostPublicKey;
    private readonly Func<ActiveSession?> currentSession;
    private readonly Func<string, string, string, int, IReadOnlyList<string>?, CancellationToken, Task> setPeerEndpoint;
    private readonly Action<string> log;
    private readonly Func<string, CancellationToken, Task<DateTimeOffset?>> latestHandshake;
    private readonly TimeProvider time;

    /// <param name="setPeerEndpoint">Tunnel name, peer key, endpoint, keepalive seconds, allowed IPs (null keeps them).</param>
    /// <param name="latestHandshake">The peer's latest handshake, or null when it has none.</param>
    public HostNatTraversal(
        ConnectAgent agent,
        string tunnelName,
        Func<string> hostPublicKey,
        Func<ActiveSession?> currentSession,
        Func<string, string, string, int, IReadOnlyList<string>?, CancellationToken, Task> setPeerEndpoint,
        Action<string> log,
        Func<string, CancellationToken, Task<DateTimeOffset?>> latestHandshake,
        TimeProvider time)
    {
        this.agent = agent;
        this.tunnelName = tunnelName;
        this.hostPublicKey = hostPublicKey;
        this.currentSession = currentSession;
        this.setPeerEndpoint = setPeerEndpoint;
        this.log = log;
        this.latestHandshake = latestHandshake;
        this.time = time;
    }

    /// <summary>After each welcome: register with the beacon and add it as a peer of the home tunnel.</summary>
    public async Task OnlineAsync(ServerCode server, WelcomeMessage welcome, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(server);
        var id = Guid.NewGuid().ToString("N");
        var answer = await agent.ExchangeAsync(new BeaconRegisterMessage(id, hostPublicKey()), id, cancellationToken).ConfigureAwait(false);
        if (answer is not BeaconInfoMessage beacon)
        {
            log($"The solvaDor server answered the beacon registration with {answer.GetType().Name}.");
            return;
        }
        var endpoint = BeaconEndpoint.Format(server.Host, beacon.Port);
        await setPeerEndpoint(tunnelName, beacon.ServerKey, endpoint, KeepAliveSeconds, [BeaconEndpoint.AllowedIp], cancellationToken).ConfigureAwait(false);
        log($"Registered with the solvaDor beacon at {endpoint}; this home is seen at {welcome.ObservedAddress}.");
    }

    /// <summary>
    /// Follows a punch order for the device holding the session: sets its peer endpoint and waits
    /// for a fresh handshake. True when one came.
    /// </summary>
    public async Task<bool> PunchAsync(PunchOrderMessage order, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Only the admitted device's peer is moved; setting an endpoint would otherwise add a peer
        // the gate never let in.
        if (currentSession() is not { } session || session.WireGuardPublicKey != order.PeerKey)
        {
            log("Ignored a punch order for a device that holds no session here.");
            return false;
        }

        var path = order.Relay ? "the solvaDor relay" : "a direct path";
        var before = await latestHandshake(order.PeerKey, cancellationToken).ConfigureAwait(false);
        await setPeerEndpoint(tunnelName, order.PeerKey, order.Endpoint, KeepAliveSeconds, null, cancellationToken).ConfigureAwait(false);

        var started = time.GetTimestamp();
        while (time.GetElapsedTime(started) < HandshakeWait)
        {
            var latest = await latestHandshake(order.PeerKey, cancellationToken).ConfigureAwait(false);
            if (latest is { } fresh && (before is null || fresh > before))
            {
                log($"{session.DeviceName} reached this home through {path} ({order.Endpoint}).");
                return true;
            }
            await Task.Delay(HandshakePoll, time, cancellationToken).ConfigureAwait(false);
        }
        log($"No handshake from {session.DeviceName} through {path} ({order.Endpoint}) yet.");
        return false;
    }
}
