/*
 * Names the two roles a device can take: host or client.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaDor.Connect.Protocol;

public enum DeviceKind
{
    Host,
    Client,
}
