namespace SolvaDor.Core.Windows;

/// <summary>FWP_DATA_TYPE values a filter condition can carry through <see cref="WfpEngine.AddFilter"/>.</summary>
public enum WfpDataType
{
    Unsigned32 = 3,  // FWP_UINT32, held inline
    Unsigned64 = 4,  // FWP_UINT64, held through a pointer
    ByteBlob = 12,   // FWP_BYTE_BLOB_TYPE, e.g. an application id
}

/// <summary>
/// One FWPM_FILTER_CONDITION0: <paramref name="Field"/> (a field GUID of the layer) compared by
/// <paramref name="Match"/> (an FWP_MATCH_TYPE value) with a value of <paramref name="Type"/>.
/// Integer types read <see cref="UInt64Value"/>, <see cref="WfpDataType.ByteBlob"/> reads <see cref="Blob"/>.
/// </summary>
public sealed record WfpFilterCondition(Guid Field, uint Match, WfpDataType Type)
{
    public ulong UInt64Value { get; init; }

    public byte[] Blob { get; init; } = [];
}

/// <summary>
/// A filter as <see cref="WfpEngine.AddFilter"/> installs it: <paramref name="Action"/> is an
/// FWP_ACTION_TYPE value, <paramref name="Weight"/> an FWP_UINT8 weight (0-15) within the sublayer,
/// and <see cref="Flags"/> the FWPM_FILTER_FLAG_* bits.
/// </summary>
public sealed record WfpFilterSpec(
    string Name, Guid Layer, Guid Sublayer, byte Weight, uint Action, IReadOnlyList<WfpFilterCondition> Conditions)
{
    public uint Flags { get; init; }
}
