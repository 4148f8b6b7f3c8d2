using System.Runtime.InteropServices;

namespace SolvaDor.Core.Windows;

/// <summary>Network interface LUIDs, the way WFP names an interface.</summary>
public static class InterfaceLuid
{
    /// <summary>
    /// The LUID of the interface called <paramref name="alias"/> (a tunnel's name), or null when no
    /// such interface exists (yet).
    /// </summary>
    public static ulong? FromAlias(string alias) => ConvertInterfaceAliasToLuid(alias, out var luid) == 0 ? luid : null;

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint ConvertInterfaceAliasToLuid(string interfaceAlias, out ulong interfaceLuid);
}
