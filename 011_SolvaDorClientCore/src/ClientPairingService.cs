using SolvaDor.Connect.Protocol;
using SolvaDor.Core.Connect;
using SolvaDor.Core.Control;
using SolvaDor.Core.Crypto;
using SolvaDor.Core.Security;

namespace SolvaDor.Client.Core;

/// <summary>
/// Pairs this PC with a home and keeps the list of homes. A pairing code (pvpn1:) pairs directly
/// with the home's control API; an invite (pvj1:) first switches this PC to the invite's solvaDor
/// server, then pairs through it with the invite's host. Either way the PC makes a new WireGuard key
/// pair and signing key for the home, and only their public halves leave it.
/// </summary>
public sealed class ClientPairingService(
    ClientStateStore store,
    IControlClient control,
    TimeProvider time,
    Func<ServerCode, CancellationToken, Task> useServer)
{
    public async Task<HomeProfile> PairAsync(string code, string deviceName, string? homeName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            throw new ArgumentException("Give this PC a name for the home.");
        }
        // A pasted link or share text carries the code somewhere inside it.
        var text = InviteLink.FindCode(code) ?? code.Trim();
        InviteCode? invite = null;
        if (InviteCode.IsInvite(text) && !InviteCode.TryParse(text, out invite))
        {
            throw new ArgumentException("This invite is damaged. Ask for a new one.");
        }
        if (!PairingCode.TryParse(invite?.PairingCode ?? text, out var pairing))
        {
            throw new ArgumentException("This is not a solvaDor pairing code or invite.");
        }
        var keys = WireGuardKeyPair.Generate();
        using var signing = DeviceSigningKey.Generate();
        var request = new PairRequest(pairing.Secret, deviceName.Trim(), keys.PublicKey, signing.PublicKey);
        PairResponse response;
        if (invite is not null)
        {
            await useServer(invite.Server, cancellationToken).ConfigureAwait(false);
            response = await control.PairViaRelayAsync(new RelayRoute(invite.HostDeviceId, invite.HostKey), request, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            response = await control.PairAsync(pairing.Host, pairing.Port, pairing.CertificatePin, request, cancellationToken)
                .ConfigureAwait(false);
        }
        response.Bundle.Validate();
        if (response.Bundle.ClientPublicKey != keys.PublicKey)
        {
            throw new InvalidOperationException("The home answered with a bundle for another device.");
        }

        var id = Guid.NewGuid().ToString("N");
        HomeProfile? home = null;
        store.Update(state =>
        {
            home = new HomeProfile
            {
                Id = id,
                Name = UniqueName(state, string.IsNullOrWhiteSpace(homeName) ? "Home" : homeName.Trim()),
                DeviceId = response.DeviceId,
                DeviceName = response.Bundle.DeviceName,
                TunnelName = "solvador-" + id[..8],
                Bundle = response.Bundle,
                ProtectedPrivateKey = SecretProtector.Protect(keys.PrivateKey, HomeProfile.PrivateKeyPurpose),
                ProtectedSigningKey = SecretProtector.Protect(signing.ExportPrivateKey(), HomeProfile.SigningKeyPurpose),
                ControlHost = pairing.Host,
                ControlPort = response.ControlPort,
                CertificatePin = pairing.CertificatePin,
                RelayDevice = invite?.HostDeviceId,
                RelayKey = invite?.HostKey,
                PairedUtc = time.GetUtcNow(),
            };
            state.Homes.Add(home);
        });
        return home!;
    }

    /// <summary>Renames a home on this PC only.</summary>
    public void Rename(string homeIdOrName, string name)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length is 0 or > 64)
        {
            throw new ArgumentException("A home's name is 1 to 64 characters.");
        }
        store.Update(state =>
        {
            var home = state.RequireHome(homeIdOrName);
            if (state.Homes.Any(h => h != home && string.Equals(h.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"Another home is already called '{trimmed}'.");
            }
            home.Name = trimmed;
        });
    }

    /// <summary>One line naming the home, where it is and this PC's name there.</summary>
    public static string Describe(HomeProfile home) =>
        $"{home.Name} ({home.Endpoint}{(home.RelayDevice is null ? string.Empty : ", through the solvaDor server")}) as '{home.DeviceName}'";

    /// <summary>
    /// The status of a home that is not connected, saying whether the solvaDor server route to it
    /// is there (<paramref name="server"/>: this PC's server connection, null when unknown).
    /// </summary>
    public static ConnectionStatus OfflineStatus(HomeProfile home, ConnectStatus? server)
    {
        var message = home.RelayDevice is null || server is null
            ? "Not connected."
            : server.State == ConnectState.Online
                ? "Not connected. The solvaDor server is online, so the home can be reached through it."
                : $"Not connected. The solvaDor server is {server.State.ToString().ToLowerInvariant()}{(server.LastError is null ? string.Empty : ": " + server.LastError)}, so the home can only be reached directly.";
        return new ConnectionStatus(ConnectionPhase.Off, message, home.DeviceName, home.Endpoint,
            home.Bundle.ClientAddress.Split('/')[0], null!, null, null, null, 0, 0, null!,
            Paired: true, HostTunnelAddress: home.Bundle.HostTunnelAddress, HomeId: home.Id, HomeName: home.Name);
    }

    private static string UniqueName(ClientState state, string wanted)
    {
        var name = wanted;
        for (var n = 2; state.Homes.Any(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
        {
            name = $"{wanted} {n}";
        }
        return name;
    }
}
