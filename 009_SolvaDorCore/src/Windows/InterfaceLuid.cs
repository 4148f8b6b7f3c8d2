using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace SolvaDor.Core.Windows;

/// <summary>Network interface LUIDs, the way WFP names an interface.</summary>
public static class InterfaceLuid
{
    /// <summary>
    /// The LUID of the interface called <paramref name="alias"/> (a tunnel's name), or null when no
    /// such interface exists (yet).
    /// </summary>
    public static ulong? FromAlias(string alias)
    {
        if (OperatingSystem.IsWindows())
        {
            return ConvertInterfaceAliasToLuid(alias, out var luid) == 0 ? luid : null;
        }
        // Elsewhere the LUID is built as Windows lays it out: interface type in the top 16 bits,
        // then the interface index from bit 24.
        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == alias);
        var index = nic?.GetIPProperties().GetIPv4Properties()?.Index;
        return index is null ? null : ((ulong)nic!.NetworkInterfaceType << 48) | ((ulong)index.Value << 24);
    }

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint ConvertInterfaceAliasToLuid(string interfaceAlias, out ulong interfaceLuid);
}
