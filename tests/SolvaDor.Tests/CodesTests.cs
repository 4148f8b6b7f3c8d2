/*
 * Checks that the pairing, invite and server codes come back unchanged from an encode-then-parse
 * round trip, and that each TryParse turns down another kind of code, cut or altered text, and
 * values out of range. One fixed server code and a helper that makes a new pairing code with a
 * fresh secret on each call supply the inputs.
 */
using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Control;
using Xunit;

namespace SolvaDor.Tests;

public class CodesTests
{
    /// <summary>
    /// A 64-character pin that the parsers accept. The tests that expect a parse to succeed depend
    /// on it, unlike the "not-a-pin" value further down.
    /// </summary>
    static readonly string Pin = new('A', 64);
    static readonly ServerCode Server = new("127.0.0.1", 8443, Pin);

    static PairingCode Pairing() => new("127.0.0.1", 51821, Pin, PairingCode.NewSecret());

    [Fact]
    public void PairingCodeRoundTrips()
    {
        var code = Pairing();
        // The leading space and trailing newline show that TryParse trims whitespace before it
        // parses.
        Assert.True(PairingCode.TryParse(" " + code.Encode() + "\n", out var parsed));
        Assert.Equal(code, parsed);
    }

    [Fact]
    public void PairingCodeRefusesOtherText()
    {
        string good = Pairing().Encode();
        Assert.False(PairingCode.TryParse(null, out _));
        Assert.False(PairingCode.TryParse(Server.Encode(), out _));
        // Swapping the last five characters for '!' must fail, so the tail of the code is checked
        // and not only its prefix.
        Assert.False(PairingCode.TryParse(good[..^5] + "!!!!!", out _));
        Assert.False(PairingCode.TryParse(new PairingCode("127.0.0.1", 51821, "not-a-pin", "s").Encode(), out _));
        // Port 0 encodes without error but is refused on parse, so the port range is checked by
        // TryParse and not by the constructor.
        Assert.False(PairingCode.TryParse(new PairingCode("127.0.0.1", 0, Pin, "s").Encode(), out _));
    }

    [Fact]
    public void InviteCodeRoundTripsAndIsFoundInShareTextAndEncodedLink()
    {
        var invite = new InviteCode(Server, Convert.ToBase64String(new byte[65]), Pairing().Encode());
        string code = invite.Encode();

        Assert.True(InviteCode.TryParse(code, out var parsed));
        Assert.Equal(invite, parsed);
        Assert.Equal(code, InviteLink.FindCode(InviteLink.ShareText(code, "Ann")));
        Assert.Equal(code, InviteLink.FindCode("Open " + InviteLink.WebPrefix + Uri.EscapeDataString(code) + " please"));
    }

    [Fact]
    public void InviteCodeRefusesOtherText()
    {
        Assert.False(InviteCode.TryParse(Pairing().Encode(), out _));
        Assert.False(InviteCode.TryParse("pvj1:AAAA", out _));
        // The invite's pairing field holds a server code here. Because it is refused,
        // InviteCode.TryParse checks the kind of the code nested inside it.
        var notPairing = new InviteCode(Server, Convert.ToBase64String(new byte[65]), Server.Encode());
        Assert.False(InviteCode.TryParse(notPairing.Encode(), out _));
        Assert.Null(InviteLink.FindCode("no code here, only pvj1:short"));
    }

    [Fact]
    public void ServerCodeRoundTripsAndRefusesDamage()
    {
        Assert.True(ServerCode.TryParse(Server.Encode(), out var parsed));
        Assert.Equal(Server, parsed);
        Assert.False(ServerCode.TryParse(Server.Encode()[..^4], out _));
        // 70000 is above 65535, the largest port number, so the encoded code must not parse.
        Assert.False(ServerCode.TryParse(new ServerCode("127.0.0.1", 70000, Pin).Encode(), out _));
        Assert.False(ServerCode.TryParse(Pairing().Encode(), out _));
    }
}
