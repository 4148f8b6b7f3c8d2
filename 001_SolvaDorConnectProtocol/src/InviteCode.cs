using System.Text.Json;

namespace SolvaDor.Connect.Protocol;

/// <summary>
/// A one-time invite to join the hoster's network: lets a friend enrol another family member's
/// device with a single paste. Bundles everything the joining device needs to find the host and
/// pair in one go: the home's server code, the host's WireGuard <i>public</i> key (see <see cref="HostDeviceId"/>)
/// and a single-use pairing code. Shareable as text or a <c>solvador://join/…</c> link.
/// </summary>
public sealed record InviteCode(ServerCode Server, string HostKey, string PairingCode)
{
    private const string Prefix = "pvj1:";

    /// <summary>The host's device id — derived from its public key, so the joiner can verify it.</summary>
    public string HostDeviceId => ConnectProtocol.DeviceIdFor(HostKey);

    public string Encode()
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Wire(Server.Encode(), HostKey, PairingCode));
        // URL-safe base64 without padding, so the code can sit in a link path or fragment and be
        // matched by InviteLink's [A-Za-z0-9_-] pattern.
        return Prefix + Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Only the prefix is checked; TryParse is still needed to tell whether the content is valid.
    /// </summary>
    public static bool IsInvite(string? text) => text?.Trim().StartsWith(Prefix, StringComparison.Ordinal) == true;

    public static bool TryParse(string? text, out InviteCode? invite)
    {
        invite = null;
        text = text?.Trim();
        // The length cap is checked before any decoding, so oversized pasted text is rejected
        // cheaply.
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length > 4096)
            return false;
        try
        {
            var b64 = text[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // Base64 needs a length that is a multiple of 4, so the '=' padding dropped by Encode
            // is restored: 22 chars get 2, 23 get 1, 24 get none.
            b64 += new string('=', (4 - b64.Length % 4) % 4);
            var wire = JsonSerializer.Deserialize<Wire>(Convert.FromBase64String(b64));
            // All three fields must be present; the pairing code must carry its own pvpn1: prefix
            // and the host key stays within 512 chars.
            if (wire is null || !ServerCode.TryParse(wire.S, out var server)
                || string.IsNullOrEmpty(wire.K) || wire.K.Length > 512
                || string.IsNullOrEmpty(wire.P) || !wire.P.StartsWith("pvpn1:", StringComparison.Ordinal))
                return false;
            // Any decoded byte content is accepted here; only the base64 format is checked, and a
            // FormatException makes the parse fail.
            _ = Convert.FromBase64String(wire.K); // sanity-check the host key is base64
            invite = new InviteCode(server, wire.K, wire.P);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// One-letter property names keep the JSON, and so the shared code, short; renaming them breaks
    /// codes already handed out.
    /// </summary>
    private sealed record Wire(string S, string K, string P);
}

/// <summary>
/// The link forms of an invite: the app link, and the web form <see cref="WebPrefix"/> followed by
/// the code. The code rides in the fragment, so it never enters server logs.
/// </summary>
public static partial class InviteLink
{
    public const string Scheme = "solvador";
    public const string Prefix = "solvador://join/";
    public const string WebPrefix = "https://invite.example/join#";

    public static string ToLink(string code)
    {
        // Whitespace-only codes are rejected and the surrounding whitespace is trimmed, so the
        // link never ends in blanks.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return Prefix + code.Trim();
    }

    /// <summary>The shareable web address whose fragment is the code.</summary>
    public static string ToWebLink(string code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return WebPrefix + code.Trim();
    }

    /// <summary>The full text a friend gets: who it's from, the link, and what to do.</summary>
    public static string ShareText(string code, string homeName) =>
        $"Join {(string.IsNullOrWhiteSpace(homeName) ? "my" : homeName.Trim() + "'s")} solvaDor home: {ToWebLink(code)}\n" +
        "Open the link on the PC you want to connect (it shows how to get solvaDor if you don't have it yet). " +
        "The invite works once and expires in 15 minutes.";

    /// <summary>
    /// Find a pvj1/pvpn1 code anywhere in text — a bare code, after <c>solvador://join/</c>, or
    /// anywhere inside a web link fragment or the share text above (such input may carry
    /// %-encoding and explanation text, so this decodes and searches rather than trusting the
    /// input to already be clean). Null when there is no plausible code.
    /// </summary>
    public static string? FindCode(string? text)
    {
        // Inputs over 16384 chars are refused before unescaping and regex matching.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 16384)
            return null;
        // Unescaping first lets a %-encoded code inside a web link still match the pattern.
        var match = CodePattern().Match(Uri.UnescapeDataString(text));
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Requires 16 to 4000 code chars, so a bare prefix or a short word after it is not taken as a
    /// code; the first match wins.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?:pvj1|pvpn1):[A-Za-z0-9_-]{16,4000}", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex CodePattern();
}

// ---- Beacon control-message payloads ---------------------------------------------------

/// <summary>Host → Beacon: registers the host with its WireGuard public key.</summary>
public sealed record BeaconRegisterMessage(string Id, string WireGuardKey) : ConnectMessage;

/// <summary>Beacon → Host: its WireGuard public key and the port the punch target should knock on.</summary>
public sealed record BeaconInfoMessage(string Id, string ServerKey, int Port) : ConnectMessage;

/// <summary>
/// Parent → Beacon: "prepare to be punched by this home", naming the host's device id and the
/// subscriber's WireGuard public key.
/// </summary>
public sealed record PunchPrepareMessage(string Id, string HostDeviceId, string WireGuardKey) : ConnectMessage;

/// <summary>Beacon → Parent: ready at HostEndpoint (the host's WAN address as the Beacon sees it).</summary>
public sealed record PunchPreparedMessage(string Id, string ServerKey, int Port, string HostEndpoint) : ConnectMessage;

/// <summary>
/// Parent → Beacon: "punch now" — the Beacon knocks the HOST's NAT with the subscriber's
/// per-session public key while the subscriber's own handshake-initiations punch the hole at
/// the same time.
/// </summary>
public sealed record PunchStartMessage(string Id, string HostDeviceId, string WireGuardKey) : ConnectMessage;
