/*
 * Creates and renders a host's persistent identity. Init checks the endpoint, ports, subnet and
 * DNS before generating anything. It then creates a WireGuard key pair and a self-signed TLS
 * certificate, stores both protected in a new HostState, saves that state and writes the tunnel
 * configuration from it. RandomSubnet and Mask pick a 10.x.y.0/24 by comparing candidates against
 * the machine's IPv4 interface networks. BuildBundle and LoadCertificate work from an existing
 * state: the bundle takes only public data from the state and the device, and the certificate is
 * rebuilt from the protected PKCS#12 bytes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolvaDor.Core.Control;
using SolvaDor.Core.Crypto;
using SolvaDor.Core.Net;
using SolvaDor.Core.Profiles;
using SolvaDor.Core.Security;
using SolvaDor.Core.WireGuard;

namespace SolvaDor.Host.Core;

/// <summary>
/// The defaults match the HostState defaults. A null Subnet means a random one is picked, and a
/// null ClientDns means the two built-in resolvers are used.
/// </summary>
public sealed record HostInitOptions(
    string EndpointHost,
    int ListenPort = 51_820,
    int ControlPort = 51_821,
    string? Subnet = null,
    IReadOnlyList<string>? ClientDns = null,
    int Mtu = 1420);

public static class HostSetup
{
    /// <summary>
    /// Initialise a host: generate the WireGuard and pinned-TLS keys, pick a private
    /// subnet and write the state file plus a ready-to-import server configuration.
    /// </summary>
    public static HostState Init(HostStateStore store, HostInitOptions options, bool force)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(options);

        // Replacing an existing host requires force, because new keys mean every paired device
        // must pair again.
        if (store.Exists && !force)
        {
            throw new InvalidOperationException("The host is already initialised. Use --force to replace its keys (all devices must pair again).");
        }
        if (!Endpoints.IsValidHost(options.EndpointHost))
        {
            throw new ArgumentException($"'{options.EndpointHost}' is not a valid DNS name or IP address.", nameof(options));
        }
        if (options.ListenPort is < 1 or > 65_535 || options.ControlPort is < 1 or > 65_535)
        {
            throw new ArgumentException("Ports must be 1-65535.", nameof(options));
        }

        Ipv4Network subnet = options.Subnet is null ? RandomSubnet() : Ipv4Network.Parse(options.Subnet);
        if (subnet.PrefixLength is < 16 or > 29 || !Ipv4Ranges.IsPrivate(subnet.NetworkAddress))
        {
            throw new ArgumentException("VPN subnet must be a private range between /16 and /29 (e.g. 10.50.0.0/24).", nameof(options));
        }

        var dns = (options.ClientDns ?? ["1.1.1.1", "1.0.0.1"]).ToList();
        if (dns.Any(d => !IPAddress.TryParse(d, out _)))
        {
            throw new ArgumentException("DNS servers must be IP addresses.", nameof(options));
        }

        // Keys are generated only after every check has passed, so a rejected call creates
        // nothing.
        WireGuardKeyPair wireGuard = WireGuardKeyPair.Generate();
        (byte[] pfx, string pin) = CreateCertificate();

        var state = new HostState
        {
            EndpointHost = options.EndpointHost,
            ListenPort = options.ListenPort,
            ControlPort = options.ControlPort,
            Subnet = subnet.ToString(),
            ClientDns = dns,
            Mtu = options.Mtu,
            PublicKey = wireGuard.PublicKey,
            ProtectedPrivateKey = SecretProtector.Protect(wireGuard.PrivateKey, HostState.PrivateKeyPurpose),
            ProtectedTlsPfx = SecretProtector.Protect(Convert.ToBase64String(pfx), HostState.TlsPurpose),
            TlsCertificatePin = pin
        };
        // The plain PKCS#12 bytes are wiped once their protected base64 copy is in the state.
        CryptographicOperations.ZeroMemory(pfx);
        // The state is saved before the config is written. WriteTunnelConfig unprotects the
        // private key from the state it is given.
        store.Save(state);
        WriteTunnelConfig(store, state);
        return state;
    }

    /// <summary>Choose a random 10.x.y.0/24 that does not overlap an existing interface subnet.</summary>
    public static Ipv4Network RandomSubnet()
    {
        var existing = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                        a.PrefixLength is > 0 and <= 32)
            .Select(a => Ipv4Network.Parse($"{Mask(a.Address, a.PrefixLength)}/{a.PrefixLength}"))
            .ToList();

        for (int attempt = 0; ; attempt++)
        {
            var candidate = Ipv4Network.Parse(
                $"10.{RandomNumberGenerator.GetInt32(128, 256)}.{RandomNumberGenerator.GetInt32(0, 256)}.0/24");
            if (attempt >= 20 || existing.All(n => !candidate.Overlaps(n)))
            {
                return candidate;
            }
        }
    }

    /// <summary>Write the WireGuard configuration the tunnel service installs.</summary>
    public static void WriteTunnelConfig(HostStateStore store, HostState state)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(state);

        // Only the interface section is filled in. It holds the decrypted private key in plain
        // text, and the host address carries the subnet's prefix length.
        var config = new WireGuardConfig
        {
            Interface = new WireGuardInterface
            {
                PrivateKey = state.UnprotectPrivateKey(),
                Addresses = [$"{state.HostAddress}/{state.SubnetNetwork.PrefixLength}"],
                ListenPort = state.ListenPort,
                Mtu = state.Mtu
            }
        };
        store.WriteConfig(state, config.Render());
    }

    /// <summary>
    /// Build the authorisation bundle a client needs to join the VPN. Note what is
    /// absent: the host private key and the TLS private key.
    /// </summary>
    public static ClientBundle BuildBundle(HostState state, Device device, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(device);

        // The client address reuses the subnet's prefix length, and the DNS list is copied into a
        // new list rather than shared with the state.
        var bundle = new ClientBundle
        {
            DeviceName = device.Name,
            ClientPublicKey = device.WireGuardPublicKey,
            ClientAddress = $"{device.Address}/{state.SubnetNetwork.PrefixLength}",
            HostTunnelAddress = state.HostAddress.ToString(),
            HostPublicKey = state.PublicKey,
            EndpointHost = state.EndpointHost,
            EndpointPort = state.ListenPort,
            Dns = [.. state.ClientDns],
            Mtu = state.Mtu,
            IssuedUtc = now
        };
        bundle.Validate();
        return bundle;
    }

    /// <summary>Materialise the host's stored PKCS#12 identity.</summary>
    public static X509Certificate2 LoadCertificate(HostState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        byte[] pfx = state.UnprotectTlsPfx();
        try
        {
            // No password is given, which matches the password-less export in CreateCertificate.
            return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.DefaultKeySet);
        }
        finally
        {
            // Wipes the decrypted bytes whether or not loading succeeds.
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    /// <summary>A self-signed P-256 certificate whose public key is then pinned.</summary>
    internal static (byte[] Pfx, string Pin) CreateCertificate()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=solvaDor Host", ecdsa, HashAlgorithmName.SHA256);
        // Key usage is limited to digital signature and marked critical. The enhanced key usage
        // added next holds that single OID and is not critical.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1")], false));

        var now = DateTimeOffset.UtcNow;
        // Validity starts a day back, so a verifier whose clock is up to a day behind still
        // accepts the certificate, and it runs for ten years.
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        // The pin is computed over the certificate's full DER encoding. The PFX is exported
        // without a password, so the caller must protect it, as Init does.
        return (certificate.Export(X509ContentType.Pfx), CertificatePins.Compute(certificate.RawData));
    }

    internal static IPAddress Mask(IPAddress address, int prefix)
    {
        uint value = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        uint mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value & mask);
        return new IPAddress(bytes);
    }
}
