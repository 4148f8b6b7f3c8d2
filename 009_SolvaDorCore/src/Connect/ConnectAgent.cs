using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;

namespace SolvaDor.Core.Connect;

/// <summary>
/// The service's standing connection to the solvaDor server named by the server code in
/// <see cref="ConnectSettings"/>: TLS pinned to the code's pin, a signed hello, then ping/pong,
/// relayed requests in both directions and the server's punch orders. Reconnects with back-off;
/// <see cref="Restart"/> picks up a changed server code.
/// </summary>
/// <remarks>
/// Framing: one JSON <see cref="ConnectMessage"/> per line (UTF-8, LF), serialized with
/// <see cref="ConnectProtocol.Json"/>. The hello signs the UTF-8 bytes of the challenge nonce
/// with the device signing key (P-256, IEEE P1363, as <see cref="DeviceSigningKey.Sign"/>).
/// </remarks>
public sealed class ConnectAgent : IDisposable
{
    /// <summary>Back-off between failed attempts doubles from the first value up to the last.</summary>
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LastRetry = TimeSpan.FromSeconds(60);

    private readonly ConnectSettingsStore settings;
    private readonly DeviceKind kind;
    private readonly Func<string> machineName;
    private readonly string version;
    private readonly TimeProvider time;
    private readonly Action<string> log;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ConnectMessage>> pending = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private readonly object sessionGate = new();
    private CancellationTokenSource? session;
    private TaskCompletionSource restartSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private StreamWriter? writer;
    private ConnectStatus status = new(ConnectState.Off);
    private long clockOffsetTicks;
    private bool disposed;

    public ConnectAgent(
        ConnectSettingsStore settings,
        DeviceKind kind,
        Func<string> machineName,
        string version,
        TimeProvider? time = null,
        Action<string>? log = null)
    {
        this.settings = settings;
        this.kind = kind;
        this.machineName = machineName;
        this.version = version;
        this.time = time ?? TimeProvider.System;
        this.log = log ?? (_ => { });
    }

    /// <summary>Where the agent stands now; replaced as a whole on every change.</summary>
    public ConnectStatus Status => Volatile.Read(ref status);

    /// <summary>Server time minus local time, from the welcome and every pong.</summary>
    public TimeSpan ClockOffset => TimeSpan.FromTicks(Interlocked.Read(ref clockOffsetTicks));

    /// <summary>
    /// Answers a relayed request addressed to this device; a null answer sends nothing back
    /// (the host sets <c>RelayedControlHandler.HandleAsync</c>).
    /// </summary>
    public Func<RelayRequestMessage, CancellationToken, Task<string?>>? RequestHandler { get; set; }

    /// <summary>Runs after each welcome, with the server code in use and the welcome itself.</summary>
    public Func<ServerCode, WelcomeMessage, CancellationToken, Task>? OnlineHandler { get; set; }

    /// <summary>Runs for each punch order the server sends.</summary>
    public Func<PunchOrderMessage, CancellationToken, Task>? PunchOrderHandler { get; set; }

    /// <summary>
    /// Connects, and keeps connecting, until <paramref name="cancellationToken"/> ends. With no
    /// server code the agent stays Off until <see cref="Restart"/>.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var retry = FirstRetry;
        while (!cancellationToken.IsCancellationRequested)
        {
            Task restarted;
            lock (sessionGate)
            {
                if (disposed) break;
                restarted = restartSignal.Task;
            }

            var code = settings.Load().ServerCode;
            if (code is null || !ServerCode.TryParse(code, out var server))
            {
                SetStatus(new ConnectStatus(ConnectState.Off,
                    LastError: code is null ? null : "The stored solvaDor server code is not valid."));
                await WaitAsync(restarted, Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
                retry = FirstRetry;
                continue;
            }

            var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lock (sessionGate)
            {
                session = attempt;
                // A restart between reading the signal and here already asked for a new attempt.
                if (restarted.IsCompleted || disposed) attempt.Cancel();
            }

            bool wasOnline = false;
            try
            {
                wasOnline = await ConnectOnceAsync(server, attempt.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (attempt.IsCancellationRequested)
            {
                // Restart or stop: the loop decides below.
            }
            catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException
                                           or JsonException or InvalidDataException or CryptographicException or ConnectRejectedException)
            {
                var error = ex switch
                {
                    AuthenticationException => "The solvaDor server's certificate does not match the pin in the server code.",
                    ConnectRejectedException rejected => rejected.Message,
                    _ => ex.Message,
                };
                SetStatus(Status with { State = ConnectState.Connecting, LastError = error });
                log($"solvaDor server {server}: {error}");
            }
            finally
            {
                Detach(attempt);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            if (restarted.IsCompleted)
            {
                retry = FirstRetry;
                continue;
            }
            if (wasOnline)
            {
                retry = FirstRetry;
            }
            await WaitAsync(restarted, retry, cancellationToken).ConfigureAwait(false);
            retry = TimeSpan.FromTicks(Math.Min(retry.Ticks * 2, LastRetry.Ticks));
        }
        SetStatus(new ConnectStatus(ConnectState.Off));
    }

    /// <summary>Drops the connection and connects again at once, reading the server code anew.</summary>
    public void Restart()
    {
        lock (sessionGate)
        {
            if (disposed) return;
            var signal = restartSignal;
            restartSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            signal.TrySetResult();
            session?.Cancel();
        }
    }

    /// <summary>
    /// Sends a sealed request to the device <paramref name="to"/> through the server and returns
    /// its sealed answer (the <see cref="RelaySender"/> of <see cref="ControlClient"/>).
    /// </summary>
    public async Task<string> RequestAsync(string to, string payload, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("N");
        var answer = await ExchangeAsync(new RelayRequestMessage(id, to, payload), id, cancellationToken).ConfigureAwait(false);
        return answer is RelayResponseMessage response
            ? response.Payload
            : throw new HttpRequestException($"The solvaDor server answered the relayed request with an unexpected {answer.GetType().Name}.");
    }

    /// <summary>
    /// Sends <paramref name="message"/> and waits for the server's message with the same
    /// <paramref name="id"/>. A <see cref="RelayFailedMessage"/> ends the wait with its error.
    /// </summary>
    public async Task<ConnectMessage> ExchangeAsync(ConnectMessage message, string id, CancellationToken cancellationToken)
    {
        var waiter = new TaskCompletionSource<ConnectMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!pending.TryAdd(id, waiter))
        {
            throw new InvalidOperationException($"A request with id {id} is already waiting.");
        }
        try
        {
            await SendAsync(message, cancellationToken).ConfigureAwait(false);
            var answer = await waiter.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return answer is RelayFailedMessage failed
                ? throw new HttpRequestException($"The solvaDor server could not deliver the request: {failed.Message} ({failed.Code}).")
                : answer;
        }
        finally
        {
            pending.TryRemove(id, out _);
        }
    }

    public void Dispose()
    {
        lock (sessionGate)
        {
            if (disposed) return;
            disposed = true;
            session?.Cancel();
            restartSignal.TrySetResult();
        }
        SetStatus(new ConnectStatus(ConnectState.Off));
    }

    /// <summary>One connection from TLS to its end. True when it got as far as the welcome.</summary>
    private async Task<bool> ConnectOnceAsync(ServerCode server, CancellationToken cancellationToken)
    {
        SetStatus(new ConnectStatus(ConnectState.Connecting, server.ToString(), LastError: Status.LastError));
        using var tcp = new TcpClient();
        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                await tcp.ConnectAsync(server.Host, server.Port, connectTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new IOException($"Connecting to {server} timed out.");
            }
        }

        await using var tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = server.Host,
            // The server presents a self-signed certificate; trust is its pin in the server code.
            RemoteCertificateValidationCallback = (_, cert, _, _) =>
                cert is not null && CertificatePins.Matches(server.Pin, cert.GetRawCertData()),
        }, cancellationToken).ConfigureAwait(false);

        using var reader = new StreamReader(tls, new UTF8Encoding(false));
        var lineWriter = new StreamWriter(tls, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = false };

        if (await ReadAsync(reader, cancellationToken).ConfigureAwait(false) is not ChallengeMessage challenge)
        {
            throw new InvalidDataException("The solvaDor server did not start with a challenge.");
        }
        if (challenge.ProtocolVersion != 1)
        {
            throw new ConnectRejectedException(ConnectErrors.UnsupportedVersion,
                $"The solvaDor server speaks protocol version {challenge.ProtocolVersion}; this version speaks 1.");
        }
        SetClockOffset(challenge.ServerTime - time.GetUtcNow());

        string publicKey;
        string signature;
        using (var key = settings.LoadOrCreateKey())
        {
            publicKey = key.PublicKey;
            signature = key.Sign(Encoding.UTF8.GetBytes(challenge.Nonce));
        }
        await WriteAsync(lineWriter, new HelloMessage(publicKey, kind, machineName(), version, signature), cancellationToken).ConfigureAwait(false);

        var first = await ReadAsync(reader, cancellationToken).ConfigureAwait(false);
        if (first is ErrorMessage error)
        {
            throw new ConnectRejectedException(error.Code, error.Message);
        }
        if (first is not WelcomeMessage welcome)
        {
            throw new InvalidDataException("The solvaDor server did not answer the hello with a welcome.");
        }
        // The id is derived from the key, so a server naming another id is not ours to trust.
        if (welcome.DeviceId != ConnectProtocol.DeviceIdFor(publicKey))
        {
            throw new InvalidDataException("The solvaDor server named a device id that does not belong to this device's key.");
        }
        SetClockOffset(welcome.ServerTime - time.GetUtcNow());

        lock (sessionGate)
        {
            writer = lineWriter;
        }
        SetStatus(new ConnectStatus(ConnectState.Online, server.ToString(), welcome.DeviceId, welcome.ObservedAddress, time.GetUtcNow()));
        log($"Online with the solvaDor server {server} as {welcome.DeviceId} (seen at {welcome.ObservedAddress}).");

        if (OnlineHandler is { } online)
        {
            _ = RunHandlerAsync(() => online(server, welcome, cancellationToken), "Registering with the solvaDor server");
        }

        var heartbeat = TimeSpan.FromSeconds(Math.Max(1, welcome.HeartbeatSeconds));
        long lastHeard = time.GetTimestamp();
        long pingSent = 0;
        using var keepAlive = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var pinger = PingLoopAsync(heartbeat, () => Interlocked.Read(ref lastHeard), sent => Interlocked.Exchange(ref pingSent, sent), keepAlive);

        try
        {
            while (true)
            {
                var message = await ReadAsync(reader, keepAlive.Token).ConfigureAwait(false)
                    ?? throw new IOException("The solvaDor server closed the connection.");
                Interlocked.Exchange(ref lastHeard, time.GetTimestamp());
                switch (message)
                {
                    case PongMessage pong:
                        // The server's clock is read half a round trip after the ping left.
                        var sent = Interlocked.Read(ref pingSent);
                        var halfTrip = sent == 0 ? TimeSpan.Zero : time.GetElapsedTime(sent) / 2;
                        SetClockOffset(pong.ServerTime - (time.GetUtcNow() - halfTrip));
                        break;
                    case ErrorMessage refused:
                        throw new ConnectRejectedException(refused.Code, refused.Message);
                    case RelayRequestMessage request:
                        _ = RunHandlerAsync(() => AnswerAsync(request, keepAlive.Token), "Answering a relayed request");
                        break;
                    case PunchOrderMessage order when PunchOrderHandler is { } punch:
                        _ = RunHandlerAsync(() => punch(order, keepAlive.Token), "Following a punch order");
                        break;
                    case RelayResponseMessage response:
                        Complete(response.Id, response);
                        break;
                    case RelayFailedMessage failed:
                        Complete(failed.Id, failed);
                        break;
                    case BeaconInfoMessage info:
                        Complete(info.Id, info);
                        break;
                    case PunchPreparedMessage prepared:
                        Complete(prepared.Id, prepared);
                        break;
                    case PunchStartedMessage started:
                        Complete(started.Id, started);
                        break;
                    case RelayAllocatedMessage allocated:
                        Complete(allocated.Id, allocated);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (keepAlive.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new IOException("The solvaDor server stopped answering.");
        }
        finally
        {
            await keepAlive.CancelAsync().ConfigureAwait(false);
            try { await pinger.ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>Pings every heartbeat; three heartbeats without a word end the connection.</summary>
    private async Task PingLoopAsync(TimeSpan heartbeat, Func<long> lastHeard, Action<long> pingSent, CancellationTokenSource connection)
    {
        while (!connection.IsCancellationRequested)
        {
            await Task.Delay(heartbeat, time, connection.Token).ConfigureAwait(false);
            if (time.GetElapsedTime(lastHeard()) > heartbeat * 3)
            {
                await connection.CancelAsync().ConfigureAwait(false);
                return;
            }
            pingSent(time.GetTimestamp());
            await SendAsync(new PingMessage(), connection.Token).ConfigureAwait(false);
        }
    }

    private async Task AnswerAsync(RelayRequestMessage request, CancellationToken cancellationToken)
    {
        if (RequestHandler is not { } handler || request.From is null)
        {
            return;
        }
        var answer = await handler(request, cancellationToken).ConfigureAwait(false);
        if (answer is not null)
        {
            await SendAsync(new RelayResponseMessage(request.Id, request.From, answer), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunHandlerAsync(Func<Task> work, string what)
    {
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log($"{what} failed: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SendAsync(ConnectMessage message, CancellationToken cancellationToken)
    {
        StreamWriter current;
        lock (sessionGate)
        {
            current = writer ?? throw new HttpRequestException("This device is not connected to the solvaDor server.");
        }
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteAsync(current, message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeGate.Release();
        }
    }

    private static async Task WriteAsync(StreamWriter target, ConnectMessage message, CancellationToken cancellationToken)
    {
        await target.WriteLineAsync(JsonSerializer.Serialize(message, ConnectProtocol.Json).AsMemory(), cancellationToken).ConfigureAwait(false);
        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ConnectMessage?> ReadAsync(StreamReader reader, CancellationToken cancellationToken)
    {
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return line is null ? null : JsonSerializer.Deserialize<ConnectMessage>(line, ConnectProtocol.Json);
        }
        catch (NotSupportedException unknown)
        {
            // A message type this version does not know deserializes to the abstract base.
            throw new InvalidDataException("The solvaDor server sent a message this version does not know.", unknown);
        }
    }

    private void Complete(string id, ConnectMessage message)
    {
        if (pending.TryGetValue(id, out var waiter))
        {
            waiter.TrySetResult(message);
        }
    }

    /// <summary>Ends this connection: no more writes, and every waiting request fails.</summary>
    private void Detach(CancellationTokenSource attempt)
    {
        lock (sessionGate)
        {
            writer = null;
            if (ReferenceEquals(session, attempt)) session = null;
        }
        // Handlers still running for this connection end with it.
        attempt.Cancel();
        attempt.Dispose();
        foreach (var (id, waiter) in pending)
        {
            waiter.TrySetException(new HttpRequestException("The connection to the solvaDor server was lost."));
            pending.TryRemove(id, out _);
        }
        if (Status.State == ConnectState.Online)
        {
            SetStatus(Status with { State = ConnectState.Connecting, OnlineSinceUtc = null });
        }
    }

    private async Task WaitAsync(Task restarted, TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await restarted.WaitAsync(delay, time, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private void SetClockOffset(TimeSpan offset) => Interlocked.Exchange(ref clockOffsetTicks, offset.Ticks);

    private void SetStatus(ConnectStatus next) => Volatile.Write(ref status, next);

    /// <summary>The server refused this device: an <see cref="ErrorMessage"/> code of <see cref="ConnectErrors"/>.</summary>
    private sealed class ConnectRejectedException(string code, string message) : Exception($"{code}: {message}");
}
