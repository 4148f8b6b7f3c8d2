using System.Text.Json.Serialization;
using SolvaDor.Core.Control;
using SolvaDor.Core.Profiles;
using SolvaDor.Core.Security;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Client.Core;

/// <summary>
/// A paired home: what the home issued (device id and bundle), where its control API answers and
/// the pin of its certificate, this device's keys stored protected, and for a home reached through
/// the solvaDor server its device id and key there.
/// </summary>
public sealed class HomeProfile
{
    /// <summary>
    /// The purpose strings bind each protected key to its use; changing one makes stored homes
    /// unreadable.
    /// </summary>
    internal const string PrivateKeyPurpose = "client-wireguard-private-key";
    internal const string SigningKeyPurpose = "client-signing-private-key";

    public required string Id { get; init; }
    public required string Name { get; set; }

    /// <summary>This device's id on the home.</summary>
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }

    /// <summary>The local WireGuard tunnel that carries this home.</summary>
    public required string TunnelName { get; init; }
    public required ClientBundle Bundle { get; set; }
    public required string ProtectedPrivateKey { get; init; }
    public required string ProtectedSigningKey { get; init; }
    public required string ControlHost { get; set; }
    public required int ControlPort { get; set; }
    public required string CertificatePin { get; init; }

    /// <summary>The home host's device id on the solvaDor server, null when paired without one.</summary>
    public string? RelayDevice { get; init; }

    /// <summary>The home host's public key on the solvaDor server (from the invite).</summary>
    public string? RelayKey { get; init; }
    public DateTimeOffset PairedUtc { get; init; }

    /// <summary>Connect again when the client service starts: set by connecting, cleared by disconnecting.</summary>
    public bool AutoConnect { get; set; }

    [JsonIgnore]
    public string Endpoint => Endpoints.Format(Bundle.EndpointHost, Bundle.EndpointPort);

    public string UnprotectPrivateKey() => SecretProtector.Unprotect(ProtectedPrivateKey, PrivateKeyPurpose);

    public DeviceSigningKey SigningKey() =>
        DeviceSigningKey.FromPrivateKey(SecretProtector.Unprotect(ProtectedSigningKey, SigningKeyPurpose));
}
