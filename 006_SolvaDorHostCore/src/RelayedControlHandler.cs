using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;
using SolvaDor.Core.Storage;

namespace SolvaDor.Host.Core;

/// <summary>
/// Home-PC side of the relay: answers control requests that arrive over
/// the relay by passing them to the same local control API the LAN uses.
/// </summary>
public sealed class RelayedControlHandler : IDisposable
{
    /// <summary>
    /// Identifies which device a relayed request came from, so the host's
    /// own event log can answer "who is using this", not just "the relay".
    /// </summary>
    public const string RelayFromHeader = "X-SolvaDor-Relay-From";

    /// <summary>
    /// These and nothing else: pairing, the session calls and the calling device's own name, note and events.
    /// </summary>
    private static readonly HashSet<string> AllowedPaths = new(StringComparer.Ordinal)
    {
        "/v1/pair",
        "/v1/session/acquire",
        "/v1/session/heartbeat",
        "/v1/session/release",
        "/v1/device/rename",
        "/v1/device/note",
        "/v1/device/events",
    };

    private readonly Func<(string PrivateBase64, string PublicBase64)> hostKey;
    private readonly Func<(int Port, string Pin)> controlApi;
    private readonly Action<string> log;
    private HttpClient? client;
    private string? clientPin;

    public RelayedControlHandler(
        Func<(string PrivateBase64, string PublicBase64)> hostKey,
        Func<(int Port, string Pin)> controlApi, Action<string> log)
    {
        this.hostKey = hostKey;
        this.controlApi = controlApi;
        this.log = log;
    }

    /// <summary>
    /// Opens one relayed request and answers it. Returns what the home
    /// should hand back to the relay as the answer; returns null for a
    /// request that cannot have been meant for it (sealed for another
    /// home) — the caller then says nothing.
    /// </summary>
    public async Task<string?> HandleAsync(RelayRequestMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The key pair is read on every request, so a rotated host key takes effect without
        // rebuilding this handler.
        var (hostPrivate, hostPublic) = hostKey();

        RelaySessionKey key;
        byte[] plaintext;
        try
        {
            (plaintext, key) = RelaySeal.OpenRequest(hostPrivate, hostPublic, Convert.FromBase64String(message.Payload));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Malformed base64 and a failed open are treated alike: neither can be answered,
            // because no session key exists to seal a reply with.
            log($"Ignored a relayed request from {message.From} that was not sealed for this home.");
            return null;
        }

        // A body that is not valid JSON yields null here and falls through to the 400 answer
        // below, still sealed with the session key.
        var request = Deserialize(plaintext);
        // Only POST to one of the allowed paths is forwarded; anything else, including a null
        // request, gets a sealed 400 rather than silence.
        var answer = request is { Method: "POST" } && AllowedPaths.Contains(request.Path)
            ? await ForwardAsync(request, $"{message.From}@{message.FromAddress}", cancellationToken).ConfigureAwait(false)
            : Error(HttpStatusCode.BadRequest, "Not a solvaDor control request.");

        // Every answer, error or not, goes back sealed under the key from this request, so only
        // the sender can read it.
        return Convert.ToBase64String(RelaySeal.SealResponse(
            key, JsonSerializer.SerializeToUtf8Bytes(answer, ConnectProtocol.Json)));
    }

    public void Dispose() => client?.Dispose();

    /// <summary>
    /// Passes the request body to the local control API unchanged, along
    /// with the caller's X-SolvaDor headers. The body is the exact bytes the
    /// signature covers.
    /// </summary>
    private async Task<RelayedHttpResponse> ForwardAsync(
        RelayedHttpRequest request, string relayFrom, CancellationToken cancellationToken)
    {
        byte[] content;
        try
        {
            content = Convert.FromBase64String(request.Body);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentNullException)
        {
            // A missing or malformed body gets the same sealed 400 as any other bad request.
            return Error(HttpStatusCode.BadRequest, "Not a solvaDor control request.");
        }

        // Port and pin are read per request, so a restarted listener with a new certificate is
        // picked up on the next call.
        var (port, pin) = controlApi();
        var httpClient = Client(pin);
        var forward = new HttpRequestMessage(HttpMethod.Post, $"https://127.0.0.1:{port}{request.Path}")
        {
            Content = new ByteArrayContent(content),
        };
        try
        {
            forward.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            foreach (var (name, value) in request.Headers)
            {
                // Only X-SolvaDor headers pass through; these carry the device signature fields, and
                // other headers are dropped.
                if (name.StartsWith("X-SolvaDor", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals(RelayFromHeader, StringComparison.OrdinalIgnoreCase))
                {
                    forward.Headers.TryAddWithoutValidation(name, value);
                }
            }

            // Relay-sent and ours; an inbound value is ignored so a device
            // cannot misname itself.
            forward.Headers.TryAddWithoutValidation(RelayFromHeader, relayFrom);
            try
            {
                // The timeout and cancellation both surface as TaskCanceledException, which the
                // catch below turns into a 503.
                using var answer = await httpClient.SendAsync(forward, cancellationToken).ConfigureAwait(false);
                var body = await answer.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                return new RelayedHttpResponse(
                    (int)answer.StatusCode,
                    answer.Content.Headers.ContentType?.MediaType ?? "application/json",
                    Convert.ToBase64String(body));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return Error(HttpStatusCode.ServiceUnavailable,
                    $"The home PC's control service is not answering: {ex.Message}");
            }
        }
        finally
        {
            forward.Dispose();
        }
    }

    /// <summary>
    /// One client, rebuilt only when the pin changes. The pin is checked
    /// here rather than against a chain because the listener presents a
    /// self-signed certificate.
    /// </summary>
    private HttpClient Client(string pin)
    {
        // The client is reused only while the pin is unchanged; a new pin needs a new handler,
        // because the validation callback captures the pin it was built with.
        if (client is not null && clientPin == pin)
        {
            return client;
        }

        // Replacing the client is not synchronised, so concurrent callers with different pins can
        // race here.
        client?.Dispose();
        clientPin = pin;
        client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null && CertificatePins.Matches(pin, cert.GetRawCertData()),
            },
        })
        {
            // A stalled tunnel must end in something the requesting phone
            // can be told.
            Timeout = TimeSpan.FromSeconds(15),
        };
        return client;
    }

    private static RelayedHttpRequest? Deserialize(byte[] plaintext)
    {
        try
        {
            return JsonSerializer.Deserialize<RelayedHttpRequest>(plaintext, ConnectProtocol.Json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only 400 maps to "bad_request"; every other status, such as 503, is reported as "internal".
    /// </summary>
    private static RelayedHttpResponse Error(HttpStatusCode status, string message) => new(
        (int)status, "application/json",
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new ErrorResponse(
            status == HttpStatusCode.BadRequest ? "bad_request" : "internal", message),
            JsonFile.Options)));
}
