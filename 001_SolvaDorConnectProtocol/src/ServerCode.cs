/*
 * Turns a server's host, port and certificate pin into one pasteable text and back. Encode writes
 * compact JSON with one-letter names as unpadded base64url after the prefix, and TryParse undoes
 * each step, returning false rather than throwing on bad input.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

/// <summary>
/// The pasted solvaDor server code: where the server listens and the pin of its TLS certificate.
/// Encoded like a pairing code: a prefix and base64url JSON with one-letter names.
/// </summary>
public sealed record ServerCode(string Host, int Port, string Pin)
{
    private const string Prefix = "pvc1:";

    public string Encode()
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Wire(Host, Port, Pin));
        return Prefix + Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static bool TryParse(string? text, out ServerCode server)
    {
        server = null!;
        text = text?.Trim();
        // The 4096-character cap bounds the work before any base64 or JSON decoding.
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length > 4096)
            return false;
        try
        {
            var b64 = text[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: 22 characters get (4 - 2) % 4 = 2 '=' signs, while 24
            // get none because the outer % 4 turns 4 into 0.
            b64 += new string('=', (4 - b64.Length % 4) % 4);
            var wire = JsonSerializer.Deserialize<Wire>(Convert.FromBase64String(b64));
            // A property missing from the JSON deserializes as null or 0, so it is rejected here
            // like a blank host or pin or a port outside 1 to 65535.
            if (wire is null || string.IsNullOrWhiteSpace(wire.H) || wire.P is < 1 or > 65535 || string.IsNullOrWhiteSpace(wire.C))
                return false;
            server = new ServerCode(wire.H, wire.P, wire.C);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    public override string ToString() => $"{Host}:{Port}";

    private sealed record Wire(
        [property: JsonPropertyName("H")] string H,
        [property: JsonPropertyName("P")] int P,
        [property: JsonPropertyName("C")] string C);
}
