using System.Net;
using System.Text.Json.Serialization;
using SolvaDor.Core.Net;
using SolvaDor.Core.Security;

namespace SolvaDor.Host.Core;

/// <summary>Everything a host keeps on disk. Key material is stored protected.</summary>
public sealed class HostState
{
    /// <summary>
    /// Load rejects any other version outright; there is no migration.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public const string DefaultTunnelName = "solvador-host";

    /// <summary>
    /// The purpose strings bind each protected secret to its use; changing one makes existing state
    /// unreadable.
    /// </summary>
    internal const string PrivateKeyPurpose = "host-wireguard-private-key";
    internal const string TlsPurpose = "host-tls-pfx";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string TunnelName { get; init; } = DefaultTunnelName;

    /// <summary>Public DNS name or IP address embedded in every client profile.</summary>
    public required string EndpointHost { get; set; }
    public int ListenPort { get; set; } = 51_820;
    public int ControlPort { get; set; } = 51_821;
    /// <summary>
    /// Subnet is parsed again on every access of SubnetNetwork and HostAddress; an invalid stored
    /// value makes those accesses throw.
    /// </summary>
    public string Subnet { get; init; } = "10.50.0.0/24";
    public List<string> ClientDns { get; init; } = ["1.1.1.1", "1.0.0.1"];
    public int Mtu { get; set; } = 1420;

    /// <summary>Ask the gateway to forward the WireGuard data port inbound.</summary>
    public bool AutoPortForwarding { get; set; } = true;

    /// <summary>Requested data plane.</summary>
    public HostDataPlane DataPlane { get; set; } = HostDataPlane.Auto;

    public required string PublicKey { get; init; }
    public required string ProtectedPrivateKey { get; init; }

    /// <summary>PKCS#12 identity of the pinned TLS certificate, stored protected.</summary>
    public required string ProtectedTlsPfx { get; init; }
    public required string TlsCertificatePin { get; init; }

    public List<Device> Devices { get; init; } = [];

    [JsonIgnore]
    public Ipv4Network SubnetNetwork => Ipv4Network.Parse(Subnet);

    [JsonIgnore]
    public IPAddress HostAddress => AddressPool.HostAddress(SubnetNetwork);

    public string UnprotectPrivateKey() => SecretProtector.Unprotect(ProtectedPrivateKey, PrivateKeyPurpose);

    /// <summary>
    /// The TLS PFX is stored as base64 text before protection, so this reverses both steps.
    /// </summary>
    public byte[] UnprotectTlsPfx() => Convert.FromBase64String(SecretProtector.Unprotect(ProtectedTlsPfx, TlsPurpose));
}
