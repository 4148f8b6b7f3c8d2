/*
 * Talks HTTPS to a paired home, either directly over a pinned TLS connection or through a relay
 * sender when the target carries a route. Each call builds a fresh HttpClient, sends one POST and
 * disposes the client. Pairing posts its request without signature headers. The session and device
 * calls go through SendSignedAsync, which signs the exact body bytes with the device key and a
 * clock-adjusted timestamp. Every response passes through ReadAsync, which returns the decoded
 * body on success and otherwise throws ControlException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Storage;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Core.Control;

/// <summary>
/// Thrown by ReadAsync for any non-success status; the message is the error body's message, or a
/// generated one naming the status code when the body was not JSON.
/// </summary>
public sealed class ControlException(HttpStatusCode status, ErrorResponse error)
    : Exception(error.Message)
{
    public HttpStatusCode Status { get; } = status;
    public ErrorResponse Error { get; } = error;
}

/// <summary>
/// Operations a client performs against a home: pairing, the session lease cycle, and managing the
/// device's own name, note and event log.
/// </summary>
public interface IControlClient
{
    Task<PairResponse> PairAsync(string host, int port, string pin, PairRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Acquire yields a grant whose session id the heartbeat and release calls send back.
    /// </summary>
    Task<SessionGrant> AcquireAsync(ControlTarget target, CancellationToken cancellationToken = default);
    Task<SessionGrant> HeartbeatAsync(ControlTarget target, string sessionId, CancellationToken cancellationToken = default);
    Task ReleaseAsync(ControlTarget target, string sessionId, CancellationToken cancellationToken = default);

    /// <summary>Renames the calling device on the home; answers with the name the home keeps.</summary>
    Task<DeviceNameBody> RenameDeviceAsync(ControlTarget target, string name, CancellationToken cancellationToken = default);

    /// <summary>Sets (or with null or blank clears) the calling device's note on the home.</summary>
    Task<DeviceNoteBody> SetDeviceNoteAsync(ControlTarget target, string? note, CancellationToken cancellationToken = default);

    /// <summary>The newest <paramref name="count"/> events of the home's log about the calling device, oldest first.</summary>
    Task<List<DeviceEventView>> DeviceEventsAsync(ControlTarget target, int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pairs with a host that is not on the client's network, through a relay route.
    /// Implementations without relay support refuse.
    /// </summary>
    Task<PairResponse> PairViaRelayAsync(RelayRoute route, PairRequest request,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Pairing through the solvaDor server is not available here.");
}

/// <param name="Route">Set when the host is not on the client's network, but is
/// reachable through the solvaDor server. The signed acquire, heartbeat and release
/// requests are unchanged; only the path they travel is.</param>
public sealed record ControlTarget(
    string Host,
    int Port,
    string CertificatePin,
    string DeviceId,
    DeviceSigningKey SigningKey,
    RelayRoute? Route = null);

/// <summary>
/// time supplies the signing clock and clockOffset is added to it on each request; relay is needed
/// only for routed targets.
/// </summary>
public sealed class ControlClient(
    TimeProvider time,
    TimeSpan? timeout = null,
    RelaySender? relay = null,
    Func<TimeSpan>? clockOffset = null) : IControlClient
{
    /// <summary>
    /// Defaults to 10 s and bounds each direct request; relay clients derive their limits from it.
    /// </summary>
    readonly TimeSpan timeout = timeout ?? TimeSpan.FromSeconds(10);

    public async Task<PairResponse> PairAsync(string host, int port, string pin, PairRequest request,
        CancellationToken cancellationToken = default)
    {
        // Unlike the calls built by SendSignedAsync, pairing adds no signature headers.
        using var client = CreateClient(host, port, pin);
        using var response = await client.PostAsJsonAsync("/v1/pair", request, JsonFile.Options, cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync<PairResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PairResponse> PairViaRelayAsync(RelayRoute route, PairRequest request,
        CancellationToken cancellationToken = default)
    {
        // Throws InvalidOperationException before any request is sent when no relay sender was
        // given.
        using var client = CreateRelayClient(route);
        using var response = await client.PostAsJsonAsync("/v1/pair", request, JsonFile.Options, cancellationToken)
            .ConfigureAwait(false);
        return await ReadAsync<PairResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    public Task<SessionGrant> AcquireAsync(ControlTarget target, CancellationToken cancellationToken = default)
        => SendSignedAsync<SessionGrant>(target, "/v1/session/acquire", new { }, cancellationToken);

    public Task<SessionGrant> HeartbeatAsync(ControlTarget target, string sessionId,
        CancellationToken cancellationToken = default)
        => SendSignedAsync<SessionGrant>(target, "/v1/session/heartbeat", new SessionRequest(sessionId),
            cancellationToken);

    /// <summary>
    /// The reply is read as a JsonElement only so that any JSON body counts as success; a
    /// non-success status still throws.
    /// </summary>
    public async Task ReleaseAsync(ControlTarget target, string sessionId,
        CancellationToken cancellationToken = default)
        => await SendSignedAsync<JsonElement>(target, "/v1/session/release", new SessionRequest(sessionId),
            cancellationToken).ConfigureAwait(false);

    public Task<DeviceNameBody> RenameDeviceAsync(ControlTarget target, string name, CancellationToken cancellationToken = default)
        => SendSignedAsync<DeviceNameBody>(target, "/v1/device/rename", new DeviceNameBody(name), cancellationToken);

    public Task<DeviceNoteBody> SetDeviceNoteAsync(ControlTarget target, string? note, CancellationToken cancellationToken = default)
        => SendSignedAsync<DeviceNoteBody>(target, "/v1/device/note", new DeviceNoteBody(note), cancellationToken);

    public Task<List<DeviceEventView>> DeviceEventsAsync(ControlTarget target, int count, CancellationToken cancellationToken = default)
        => SendSignedAsync<List<DeviceEventView>>(target, "/v1/device/events", new DeviceEventsRequest(count), cancellationToken);

    /// <summary>
    /// Chooses the relay path when the target has a route and otherwise connects directly using the
    /// pin; the signature headers are the same either way.
    /// </summary>
    async Task<T> SendSignedAsync<T>(ControlTarget target, string path, object body, CancellationToken cancellationToken)
    {
        using var client = target.Route is { } route
            ? CreateRelayClient(route)
            : CreateClient(target.Host, target.Port, target.CertificatePin);
        // Serialized to bytes once so the signature covers exactly the bytes that are sent;
        // serializing again after signing could produce different bytes.
        var json = JsonSerializer.SerializeToUtf8Bytes(body, JsonFile.Options);
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new ByteArrayContent(json)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The timestamp is the current time plus the optional offset: with an offset of 3 s the
        // headers carry now + 3 s, and with no offset they carry plain now. The headers are added
        // without validation, so their values are not reparsed.
        foreach (var (name, value) in RequestSigning.CreateHeaders(target.SigningKey, target.DeviceId,
                     HttpMethod.Post.Method, path, json, time.GetUtcNow() + (clockOffset?.Invoke() ?? TimeSpan.Zero)))
            request.Headers.TryAddWithoutValidation(name, value);

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return (await response.Content.ReadFromJsonAsync<T>(JsonFile.Options, cancellationToken)
                .ConfigureAwait(false))!;

        // On a failed status the body is first tried as an ErrorResponse. A JsonException leaves
        // error null and falls back to a generated error with code internal, for example "Host
        // returned HTTP 502.". Any other exception from reading propagates.
        ErrorResponse? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonFile.Options,
                cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // A non-JSON error body (e.g. a proxy's HTML page) is not actionable.
        }

        throw new ControlException(response.StatusCode,
            error ?? new ErrorResponse("internal", $"Host returned HTTP {(int)response.StatusCode}.", null, null));
    }

    /// <summary>
    /// With the default 10 s, the relay handler is given 15 s and the HttpClient 20 s, so the
    /// client's own limit is the later of the two.
    /// </summary>
    HttpClient CreateRelayClient(RelayRoute route) => new(
        new RelayHttpHandler(relay ?? throw new InvalidOperationException(
            "This home is reached through the solvaDor server, which is not available here."), route,
            timeout + TimeSpan.FromSeconds(5)),
        disposeHandler: true)
    {
        // Not reached by anyone: the handler sends the requests itself.
        BaseAddress = new Uri("https://relay.solvador.invalid"),
        Timeout = timeout + TimeSpan.FromSeconds(10)
    };

    HttpClient CreateClient(string host, int port, string pin)
    {
        // UseProxy false sends straight to the home. A 5 s connect limit fails unreachable hosts
        // early, and a zero pooled lifetime keeps connections from being reused. The callback
        // ignores chain and name errors and accepts only a present certificate whose raw bytes
        // match pin.
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.Zero,
            SslOptions = new SslClientAuthenticationOptions
            {
                // The home's certificate is self-signed; trust is established by pinning
                // the exact certificate carried in the pairing QR code (see CertificatePins).
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null && CertificatePins.Matches(pin, cert.GetRawCertData())
            }
        };

        // Endpoints.Format builds the authority from host and port; the client owns and disposes
        // the handler.
        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri("https://" + Endpoints.Format(host, port)),
            Timeout = timeout
        };
    }
}
