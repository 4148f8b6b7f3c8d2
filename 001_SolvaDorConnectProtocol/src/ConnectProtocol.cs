using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

public static class ConnectProtocol
{
    /// <summary>The serializer options both ends of the server connection use.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A device id derived from the device's public key (base64), so anyone holding the key can
    /// check the id: the first 16 bytes of its SHA-256 in lower-case hex.
    /// </summary>
    public static string DeviceIdFor(string publicKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKey);
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(publicKey.Trim()));
        return Convert.ToHexStringLower(hash, 0, 16);
    }
}
