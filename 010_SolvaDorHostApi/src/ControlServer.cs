using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SolvaDor.Core.Control;
using SolvaDor.Core.Profiles;
using SolvaDor.Core.Storage;
using SolvaDor.Host.Core;

namespace SolvaDor.Host.Api;

/// <summary>Where and how the control API listens.</summary>
/// <param name="ListenAddress">Bind address. Loopback in relay mode, the configured LAN address otherwise.</param>
/// <param name="Port">TCP port.</param>
/// <param name="Certificate">Server certificate; the public part is what clients pin to at pairing.</param>
public sealed record ControlServerOptions(IPAddress ListenAddress, int Port, X509Certificate2 Certificate);

/// <summary>
/// The host's HTTPS control API, embedded in-process. Kestrel owns the TCP/TLS side: it terminates TLS,
/// enforces the body limit (413), header timeout (400) and concurrency cap, and serves both HTTP/1.1 and
/// HTTP/2. Everything above that is the same type of request in both relay and self-host modes (ADR-0001).
/// </summary>
public static class ControlServer
{
    /// <summary>Largest request body accepted. Nothing legitimate is near this.</summary>
    private const int MaxBodyBytes = 16 * 1024;

    private const string GeneralPolicy = "general";
    private const string PairingPolicy = "pairing";

    /// <summary>Builds (but does not start) the control application.</summary>
    /// <returns>The application; start it with <c>RunAsync</c> or <c>StartAsync</c>.</returns>
    public static WebApplication Build(HostServices services, ControlServerOptions options, Action<WebApplicationBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // The caller's configure callback runs after logging providers are cleared. It can add
        // providers back, and it runs before the Kestrel and rate-limit setup below.
        configure?.Invoke(builder);

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = MaxBodyBytes;
            k.Limits.MaxConcurrentConnections = 64;
            k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            k.Listen(options.ListenAddress, options.Port, l =>
            {
                l.Protocols = HttpProtocols.Http1AndHttp2;
                l.UseHttps(h =>
                {
                    h.ServerCertificate = options.Certificate;
                    // Only TLS 1.2 and 1.3 are offered. A client limited to older versions fails
                    // the handshake.
                    h.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                });
            });
        });

        builder.Services.AddRateLimiter(r =>
        {
            r.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            r.OnRejected = (ctx, ct) => new ValueTask(WriteErrorAsync(ctx.HttpContext, StatusCodes.Status429TooManyRequests,
                new ErrorResponse("rate_limited", "Too many requests."), ct));

            // Per remote identity. Relay-forwarded traffic is keyed by the relay's per-client value (see Remote).
            r.AddPolicy(GeneralPolicy, ctx => RateLimitPartition.GetFixedWindowLimiter(Remote(ctx) ?? "?",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));

            // Online PIN tries are also bounded by the single-use code, expiry and failure counter, but a tight
            // per-IP limit keeps the endpoint quiet under scanning.
            r.AddPolicy(PairingPolicy, ctx => RateLimitPartition.GetFixedWindowLimiter(Remote(ctx) ?? "?",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 5, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));
        });

        WebApplication app = builder.Build();
        // The limiter middleware must be added before the endpoints are mapped, so that each
        // RequireRateLimiting policy applies to its route.
        app.UseRateLimiter();

        app.MapPost("/v1/pair", ctx => PairAsync(ctx, services)).RequireRateLimiting(PairingPolicy);
        app.MapPost("/v1/session/acquire", ctx => SignedAsync(ctx, services, AcquireAsync)).RequireRateLimiting(GeneralPolicy);
        app.MapPost("/v1/session/heartbeat", ctx => SignedAsync(ctx, services, HeartbeatAsync)).RequireRateLimiting(GeneralPolicy);
        app.MapPost("/v1/session/release", ctx => SignedAsync(ctx, services, ReleaseAsync)).RequireRateLimiting(GeneralPolicy);
        app.MapPost("/v1/device/rename", ctx => SignedAsync(ctx, services, RenameDeviceAsync)).RequireRateLimiting(GeneralPolicy);
        app.MapPost("/v1/device/note", ctx => SignedAsync(ctx, services, SetDeviceNoteAsync)).RequireRateLimiting(GeneralPolicy);
        app.MapPost("/v1/device/events", ctx => SignedAsync(ctx, services, DeviceEventsAsync)).RequireRateLimiting(GeneralPolicy);

        // An unknown path gets a JSON 404 with no rate-limit policy attached. It never reaches
        // authentication or the failure counter.
        app.MapFallback(ctx => WriteErrorAsync(ctx, StatusCodes.Status404NotFound,
            new ErrorResponse("bad_request", "Not found."), ctx.RequestAborted));

        return app;
    }

    private static async Task PairAsync(HttpContext ctx, HostServices services)
    {
        string? remote = Remote(ctx);
        // The block check comes before the body is read. A blocked client is turned away without
        // the server parsing anything or spending a pairing attempt.
        if (services.Failures.IsBlocked(remote))
        {
            await WriteErrorAsync(ctx, StatusCodes.Status429TooManyRequests,
                new ErrorResponse("rate_limited", "Too many failed attempts. Try again later."), ctx.RequestAborted).ConfigureAwait(false);
            return;
        }

        PairRequest? req;
        try
        {
            req = await JsonSerializer.DeserializeAsync<PairRequest>(ctx.Request.Body, JsonFile.Options, ctx.RequestAborted).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // A JsonException is treated the same as a JSON null literal. Both end in one 400
            // reply and one recorded failure.
            req = null;
        }

        if (req is null)
        {
            // A malformed body counts as a failure just like a wrong code. Without this, garbage
            // requests would be free probes against the failure counter.
            services.Failures.RecordFailure(remote);
            await WriteErrorAsync(ctx, StatusCodes.Status400BadRequest,
                new ErrorResponse("bad_request", "Malformed pairing request."), ctx.RequestAborted).ConfigureAwait(false);
            return;
        }

        try
        {
            (Device device, ClientBundle bundle) = services.Pairing.Complete(req, remote);
            int controlPort = services.Repository.Read(s => s.ControlPort);
            await Results.Json(new PairResponse(device.Id, bundle, controlPort), JsonFile.Options).ExecuteAsync(ctx).ConfigureAwait(false);
        }
        catch (PairingException ex)
        {
            // Only PairingException is turned into a 403 with a recorded failure. Any other
            // exception from Complete or Repository.Read passes through this handler.
            services.Failures.RecordFailure(remote);
            await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden,
                new ErrorResponse("pairing_invalid", ex.Message), ctx.RequestAborted).ConfigureAwait(false);
        }
    }

    /// <summary>Buffers the (small) body, authenticates it, then hands off. The body is needed for the signature.</summary>
    private static async Task SignedAsync(HttpContext ctx, HostServices services,
        Func<HttpContext, HostServices, Device, byte[], Task> handler)
    {
        using var buffer = new MemoryStream();
        // Kestrel enforces MaxRequestBodySize while reading; an oversize body throws here and aborts with 413.
        await ctx.Request.Body.CopyToAsync(buffer, ctx.RequestAborted).ConfigureAwait(false);
        // The exact bytes that were signed are kept, and the handlers parse them again. The
        // request stream has already been read to the end and cannot be read twice.
        byte[] body = buffer.ToArray();

        AuthResult auth = services.Authenticator.Authenticate(ctx.Request.Method, ctx.Request.Path.Value ?? string.Empty,
            name => ctx.Request.Headers.TryGetValue(name, out var v) ? v.ToString() : null, body, Remote(ctx));

        if (!auth.Succeeded)
        {
            // A blocked client gets 429 with the same wording as pairing. Any other authentication
            // failure gets one generic 401, so the reply never says which check failed.
            bool blocked = auth.Failure == "blocked";
            await WriteErrorAsync(ctx, blocked ? StatusCodes.Status429TooManyRequests : StatusCodes.Status401Unauthorized,
                new ErrorResponse(blocked ? "rate_limited" : "unauthorized",
                    blocked ? "Too many failed attempts. Try again later." : "Authentication failed."), ctx.RequestAborted).ConfigureAwait(false);
            return;
        }

        await handler(ctx, services, auth.Device!, body).ConfigureAwait(false);
    }

    private static async Task AcquireAsync(HttpContext ctx, HostServices services, Device device, byte[] _)
    {
        AcquireResult result = await services.Sessions.AcquireAsync(device, Remote(ctx), ctx.RequestAborted).ConfigureAwait(false);
        switch (result.Outcome)
        {
            case AcquireOutcome.Granted:
                // The device is only touched when access is granted. Busy or refused attempts
                // leave it unchanged.
                services.TouchDevice(device.Id);
                await Results.Json(Grant(services, result.Session!), JsonFile.Options).ExecuteAsync(ctx).ConfigureAwait(false);
                break;
            case AcquireOutcome.Busy:
                await WriteErrorAsync(ctx, StatusCodes.Status409Conflict, new ErrorResponse(
                    "session_busy",
                    $"'{result.Session!.DeviceName}' is currently connected. Only one device may be connected at a time.",
                    result.Session.DeviceName, result.Session.GrantedUtc), ctx.RequestAborted).ConfigureAwait(false);
                break;
            default:
                await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden,
                    new ErrorResponse("device_disabled", result.Reason ?? "Device not allowed."), ctx.RequestAborted).ConfigureAwait(false);
                break;
        }
    }

    private static async Task HeartbeatAsync(HttpContext ctx, HostServices services, Device device, byte[] body)
    {
        SessionRequest? req = Parse<SessionRequest>(body);
        // An unparseable body and a session that is no longer found both get 410. The client's
        // next step is the same in either case: acquire a new session.
        ActiveSession? session = req is null ? null : await services.Sessions.HeartbeatAsync(device.Id, req.SessionId, ctx.RequestAborted).ConfigureAwait(false);
        if (session is null)
        {
            await WriteErrorAsync(ctx, StatusCodes.Status410Gone,
                new ErrorResponse("session_lost", "Session no longer exists. Request a new one."), ctx.RequestAborted).ConfigureAwait(false);
            return;
        }
        await Results.Json(Grant(services, session), JsonFile.Options).ExecuteAsync(ctx).ConfigureAwait(false);
    }

    private static async Task ReleaseAsync(HttpContext ctx, HostServices services, Device device, byte[] body)
    {
        SessionRequest? req = Parse<SessionRequest>(body);
        // Release always answers 200 with a flag. A bad body or an unknown session gives
        // released=false, never an error status.
        bool released = req is not null && await services.Sessions.ReleaseAsync(device.Id, req.SessionId, ctx.RequestAborted).ConfigureAwait(false);
        await Results.Json(new { released }, JsonFile.Options).ExecuteAsync(ctx).ConfigureAwait(false);
    }

    /// <summary>The calling device renames itself, under the same rules (and event) as the admin's rename.</summary>
    private static async Task RenameDeviceAsync(HttpContext ctx, HostServices services, Device device, byte[] body)
    {
        try
        {
            Device renamed = services.Devices.Rename(device.Id, Parse<DeviceNameBody>(body)?.Name ?? string.Empty);
            await Results.Json(new DeviceNameBody(renamed.Name), JsonFile.Options).ExecuteAsync(ctx).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            await WriteErrorAsync(ctx, StatusCodes.Status400BadRequest, new ErrorResponse("bad_request", ex.Message), ctx.RequestAborted).ConfigureAwait(false);
        }
    }

    /// <summary>The calling device sets its note, shown in the host's device list.</summary>
    private static async Task SetDeviceNoteAsync(HttpContext ctx, HostServices services, Device device, byte[] body)
    {
        Device updated = services.Devices.SetNote(device.Id, Parse<DeviceNoteBody>(body)?.Note);
        await Results.Json(new DeviceNoteBody(updated.Note), JsonFile.Options).ExecuteAsync(ctx).ConfigureAwait(false);
    }

    /// <summary>The newest events of the home's log about the calling device (80 when not asked, 1000 at most).</summary>
    private static async Task DeviceEventsAsync(HttpContext ctx, HostServices services, Device device, byte[] body)
    {
        int count = Math.Clamp(Parse<DeviceEventsRequest>(body)?.Count ?? 80, 1, 1_000);
        List<DeviceEventView> events = services.Events.ReadRecent(int.MaxValue)
            .Where(e => e.DeviceId == device.Id)
            .TakeLast(count)
            .Select(e => new DeviceEventView(e.Utc, e.Type.ToString(), e.DeviceName, e.Detail, e.RemoteAddress))
            .ToList();
        await Results.Json(events, JsonFile.Options).ExecuteAsync(ctx).ConfigureAwait(false);
    }

    private static SessionGrant Grant(HostServices services, ActiveSession s) =>
        new(s.SessionId, s.ExpiresUtc, (int)services.Sessions.Options.Lease.TotalSeconds, (int)services.Sessions.Options.HeartbeatInterval.TotalSeconds);

    private static T? Parse<T>(byte[] body) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body, JsonFile.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The identity rate limiting and the auth failure counter key on (ADR-0003).
    ///
    /// Every connection the host receives in relay mode comes from loopback, because cloudflared lives on the host.
    /// Trusting <c>X-Forwarded-For</c> instead would be worse: it is set by the client, so the only thing it would let
    /// you do is pick the identity you are counted under and walk around the per-IP failure counter. What the relay
    /// actually forwards is one opaque value per client, always overwriting the same-named inbound header, and the only
    /// reason we read it at all is that all traffic would otherwise collapse onto a single counter in `relay` mode.
    /// The trust boundary is the loopback check: a value arriving off-loopback is never believed.
    /// </summary>
    private static string? Remote(HttpContext ctx)
    {
        IPAddress? address = ctx.Connection.RemoteIpAddress;
        // The header is only read when the TCP peer is loopback. A client connecting directly
        // cannot pick its own identity by sending this header.
        if (address is not null && IPAddress.IsLoopback(address) &&
            ctx.Request.Headers.TryGetValue("X-SolvaDor-Relay-From", out var relayFrom))
        {
            string value = relayFrom.ToString();
            // An empty or overlong header value is not used as a key. The request falls through to
            // the peer address, which is loopback in relay mode, so it lands on that one shared
            // counter. The 128-character cap bounds the size of each partition key.
            if (value.Length is > 0 and <= 128)
            {
                // The "relay:" prefix keeps relay keys in their own namespace. A relay value that
                // looks like an IP address can never share a counter with a direct client at that
                // address.
                return "relay:" + value;
            }
        }
        // Without a usable relay header the key is the raw peer address. MapToIPv4 folds an
        // IPv4-mapped IPv6 address onto its IPv4 form, so a dual-stack socket counts the same
        // client under one key, never two; any other IPv6 address is kept whole. A null address
        // returns null, and the rate-limit policies then fall back to the shared "?" partition.
        return (address is { IsIPv4MappedToIPv6: true } ? address.MapToIPv4() : address)?.ToString();
    }

    private static Task WriteErrorAsync(HttpContext ctx, int status, ErrorResponse error, CancellationToken cancellationToken)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(error, JsonFile.Options, cancellationToken);
    }
}
