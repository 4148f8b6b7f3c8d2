using System.Globalization;
using System.Text;

namespace SolvaDor.Core.WireGuard;

/// <summary>A WireGuard tunnel configuration, rendered as the .conf file the tunnel service installs.</summary>
public sealed class WireGuardConfig
{
    public required WireGuardInterface Interface { get; init; }
    public IReadOnlyList<WireGuardPeer> Peers { get; init; } = [];

    /// <summary>The configuration in wg-quick form: an [Interface] section, then one [Peer] section per peer.</summary>
    public string Render()
    {
        var text = new StringBuilder();
        text.Append("[Interface]\n");
        Line(text, "PrivateKey", Interface.PrivateKey);
        Line(text, "Address", Join(Interface.Addresses));
        Line(text, "ListenPort", Number(Interface.ListenPort));
        Line(text, "MTU", Number(Interface.Mtu));
        Line(text, "DNS", Join(Interface.Dns));

        foreach (var peer in Peers)
        {
            text.Append("\n[Peer]\n");
            Line(text, "PublicKey", peer.PublicKey);
            Line(text, "AllowedIPs", Join(peer.AllowedIps));
            Line(text, "Endpoint", peer.Endpoint);
            Line(text, "PersistentKeepalive", Number(peer.PersistentKeepalive));
        }

        return text.ToString();
    }

    // A setting without a value is left out, so the tunnel service applies its own default.
    private static void Line(StringBuilder text, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            text.Append(key).Append(" = ").Append(value).Append('\n');
        }
    }

    private static string Join(IReadOnlyList<string> values) => string.Join(", ", values);

    private static string? Number(int? value) => value?.ToString(CultureInfo.InvariantCulture);
}

/// <summary>The [Interface] section: this side's key, addresses and settings.</summary>
public sealed class WireGuardInterface
{
    public required string PrivateKey { get; init; }
    public IReadOnlyList<string> Addresses { get; init; } = [];
    public int? ListenPort { get; init; }
    public int? Mtu { get; init; }
    public IReadOnlyList<string> Dns { get; init; } = [];
}

/// <summary>A [Peer] section.</summary>
public sealed class WireGuardPeer
{
    public required string PublicKey { get; init; }
    public IReadOnlyList<string> AllowedIps { get; init; } = [];

    /// <summary>"host:port" as <see cref="Endpoints.Format"/> writes it, or null for a peer that dials in.</summary>
    public string? Endpoint { get; init; }

    public int? PersistentKeepalive { get; init; }
}
