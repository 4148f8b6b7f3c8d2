/*
 * Wraps a Windows Filtering Platform engine session and marshals WFP structures by hand at fixed
 * x64 offsets, so callers deal only in GUIDs, byte arrays and WfpFilterSpec. Open creates the
 * session handle, every instance method except Dispose passes that one handle to the native calls,
 * and Dispose closes it. InTransaction wraps a caller's group of sublayer and filter adds and
 * deletes so they commit or abort as one change. EnumerateFilters yields keys that can be fed back
 * to DeleteFilter, and the sublayer add and all deletes accept "already exists" or "not found" as
 * success, so repeated runs converge. Most native return codes pass through Check, which turns
 * failures into .NET exceptions.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SolvaDor.Core.Windows;

/// <summary>WFP layer, condition and sublayer GUIDs used by solvaDor.</summary>
public static class WfpGuids
{
    // fwpmu.h: FWPM_LAYER_ALE_AUTH_CONNECT_V4 / _V6 and _RECV_ACCEPT_V4 / _V6.
    public static readonly Guid LayerAleAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid LayerAleAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static readonly Guid LayerAleAuthRecvAcceptV4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    public static readonly Guid LayerAleAuthRecvAcceptV6 = new("a3b42c97-9f04-4672-b87e-cee9c483257f");

    // fwpmu.h field GUIDs returned by FwpmLayerGetByKey0 for those layers.
    public static readonly Guid ConditionAleAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    public static readonly Guid ConditionIpLocalInterface = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    public static readonly Guid ConditionFlags = new("632ce23b-5167-435c-86d7-e903684aa80c");

    /// <summary>Fixed GUID for the solvaDor sublayer.</summary>
    public static readonly Guid PilotSublayer = new("6d0d3b7e-5b1a-4f7e-9c41-70696c6f7476");

    /// <summary>
    /// Both ALE layers for IPv4 first, then the same pair for IPv6, so a caller iterating this
    /// array covers outbound connects and inbound accepts for both address families.
    /// </summary>
    public static readonly Guid[] AllLayers =
    {
        LayerAleAuthConnectV4, LayerAleAuthRecvAcceptV4,
        LayerAleAuthConnectV6, LayerAleAuthRecvAcceptV6,
    };
}

/// <summary>A WFP filter as seen by FwpmFilterEnum0 - keys only, which is all reconcile needs.</summary>
public sealed record WfpFilterInfo(Guid FilterKey, Guid LayerKey, Guid SublayerKey);

/// <summary>
/// A Windows Filtering Platform engine session.
/// </summary>
public sealed class WfpEngine : IDisposable
{
    /// <summary>
    /// Engine session handle from FwpmEngineOpen0; Dispose resets it to 0, which is the marker that
    /// the session is closed.
    /// </summary>
    private nint handle;

    /// <summary>
    /// Private so the only way to get an instance is Open, which guarantees the handle came from a
    /// successful FwpmEngineOpen0.
    /// </summary>
    private WfpEngine(nint handle) => this.handle = handle;

    /// <summary>Opens an engine session. Throws if the caller lacks the rights WFP needs.</summary>
    public static WfpEngine Open()
    {
        // A null server name targets the local engine, and passing 0 for the session asks for the
        // default session rather than a custom one.
        var rc = Native.FwpmEngineOpen0(null, Native.RPC_C_AUTHN_DEFAULT, 0, 0, out var handle);
        Check(rc, "open the Windows Filtering Platform engine");
        return new WfpEngine(handle);
    }

    /// <summary>Runs <paramref name="action"/> inside a WFP transaction: one install is one atomic change.</summary>
    public void InTransaction(Action action)
    {
        // Checked before the transaction begins, so a null action never leaves a transaction open.
        ArgumentNullException.ThrowIfNull(action);
        // A failed begin throws before the try, so no abort is attempted for a transaction that
        // never started.
        Check(Native.FwpmTransactionBegin0(handle, 0), "begin a WFP transaction");
        try
        {
            // Any exception from the action, and a failed commit too, lands in the catch and
            // aborts, so none of the action's changes remain partly applied.
            action();
            Check(Native.FwpmTransactionCommit0(handle), "commit the WFP transaction");
        }
        catch
        {
            Native.FwpmTransactionAbort0(handle); // best effort - the original exception is what matters
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>Field GUIDs a layer accepts in filter conditions (FwpmLayerGetByKey0).</summary>
    public IReadOnlyList<Guid> GetLayerFields(Guid layerKey)
    {
        // layerKey is a by-value copy, so passing it by ref does not affect the caller's GUID.
        var rc = Native.FwpmLayerGetByKey0(handle, ref layerKey, out var layerPtr);
        Check(rc, $"read WFP layer {layerKey}");
        try
        {
            // FWPM_LAYER0 on x64: numFields at offset 36, the field array pointer at 40.
            var numFields = Marshal.ReadInt32(layerPtr, 36);
            // Each element of this array is an FWPM_FIELD0 stored inline, not a pointer to one.
            var fieldsPtr = Marshal.ReadIntPtr(layerPtr, 40);
            var result = new List<Guid>(numFields);
            for (var i = 0; i < numFields; i++)
            {
                // FWPM_FIELD0 is 16 bytes on x64 (a GUID pointer plus two 32-bit enums), so field
                // i starts at i*16; its first member points to the GUID, which is why the pointer
                // is read before the GUID is copied out.
                var fieldPtr = Marshal.ReadIntPtr(fieldsPtr, i * 16); // FWPM_FIELD0.fieldKey
                result.Add(Marshal.PtrToStructure<Guid>(fieldPtr));
            }
            // The GUIDs were copied into managed memory, so the list stays valid after the finally
            // frees the native layer struct.
            return result;
        }
        finally { Native.FwpmFreeMemory0(ref layerPtr); }
    }

    /// <summary>The WFP application id (device path of the file) for a process image path.</summary>
    public static byte[] GetAppId(string executablePath)
    {
        // Static because it needs no engine handle; the native call returns a heap-allocated
        // FWP_BYTE_BLOB that must be freed with FwpmFreeMemory0.
        var rc = Native.FwpmGetAppIdFromFileName0(executablePath, out var blobPtr);
        Check(rc, $"get the WFP application id for '{executablePath}'");
        try
        {
            var size = Marshal.ReadInt32(blobPtr); // FWP_BYTE_BLOB.size
            // The 32-bit size is followed by 4 bytes of padding, so the data pointer sits at
            // offset 8 on x64.
            var data = Marshal.ReadIntPtr(blobPtr, 8); // .data (pointer-aligned)
            var result = new byte[size];
            // Copies the id out before the finally frees the blob; a blob of size 0 yields an
            // empty array.
            Marshal.Copy(data, result, 0, size);
            return result;
        }
        finally { Native.FwpmFreeMemory0(ref blobPtr); }
    }

    /// <summary>Every filter in the engine, so stale solvaDor filters can be found by key.</summary>
    public IReadOnlyList<WfpFilterInfo> EnumerateFilters()
    {
        // A zero template means no filtering, so the enumeration covers every filter in the
        // engine, not just solvaDor's.
        var rc = Native.FwpmFilterCreateEnumHandle0(handle, 0, out var enumHandle);
        Check(rc, "enumerate WFP filters");
        var result = new List<WfpFilterInfo>();
        try
        {
            uint returned;
            do
            {
                // Requests at most 512 entries per call; entries is an array of pointers, one per
                // FWPM_FILTER0.
                rc = Native.FwpmFilterEnum0(handle, enumHandle, 512, out var entries, out returned);
                Check(rc, "enumerate WFP filters");
                try
                {
                    // For example, with returned = 3 the loop reads pointers at entries+0, +8 and
                    // +16 on x64.
                    for (var i = 0; i < returned; i++)
                    {
                        // Each FWPM_FILTER0 is read in place at fixed offsets: filterKey at 0,
                        // layerKey at 64, subLayerKey at 80, matching the FieldOffsets of
                        // Native.FWPM_FILTER0.
                        var filterPtr = Marshal.ReadIntPtr(entries, i * IntPtr.Size);
                        result.Add(new WfpFilterInfo(
                            Marshal.PtrToStructure<Guid>(filterPtr), // FWPM_FILTER0.filterKey
                            Marshal.PtrToStructure<Guid>(filterPtr + Native.FilterLayerKeyOffset),
                            Marshal.PtrToStructure<Guid>(filterPtr + Native.FilterSublayerKeyOffset)));
                    }
                }
                finally { if (entries != 0) Native.FwpmFreeMemory0(ref entries); }
            } while (returned > 0);
        }
        finally { Native.FwpmFilterDestroyEnumHandle0(handle, enumHandle); }
        // The enum handle is destroyed even when a batch fails, since the outer finally covers the
        // whole loop.
        return result;
    }

    /// <summary>True if a sublayer with this key is registered.</summary>
    public bool SublayerExists(Guid key)
    {
        // Only the return code matters here; the sublayer struct itself is never read.
        var rc = Native.FwpmSubLayerGetByKey0(handle, ref key, out var ptr);
        // Not found is an expected answer, not an error, so it returns before Check would throw.
        if (rc == Native.FWP_E_SUBLAYER_NOT_FOUND)
            return false;
        Check(rc, "read the solvaDor WFP sublayer");
        // A successful lookup allocates the struct, so it is freed before reporting true.
        Native.FwpmFreeMemory0(ref ptr);
        return true;
    }

    /// <summary>
    /// Registers a sublayer at the given key. A sublayer that already exists is not an error.
    /// </summary>
    public void AddSublayer(Guid key, string name, ushort weight, bool persistent)
    {
        // The display name must live in unmanaged memory while FwpmSubLayerAdd0 runs; the finally
        // releases it whether the add succeeds or throws.
        var namePtr = Marshal.StringToHGlobalUni(name);
        try
        {
            var sublayer = new Native.FWPM_SUBLAYER0
            {
                subLayerKey = key,
                displayName = namePtr,
                flags = persistent ? Native.FWPM_SUBLAYER_FLAG_PERSISTENT : 0,
                weight = weight,
            };
            var rc = Native.FwpmSubLayerAdd0(handle, ref sublayer, 0);
            // An existing sublayer at this key makes the call return without error, so AddSublayer
            // can run on every start; any other failure still throws through Check.
            if (rc != Native.FWP_E_ALREADY_EXISTS)
                Check(rc, "add the solvaDor WFP sublayer");
        }
        finally { Marshal.FreeHGlobal(namePtr); }
    }

    /// <summary>Removes a sublayer by key. A sublayer that is already gone is not an error.</summary>
    public void DeleteSublayer(Guid key)
    {
        var rc = Native.FwpmSubLayerDeleteByKey0(handle, ref key);
        // Tolerating "not found" lets uninstall run repeatedly or after a partial install.
        if (rc != Native.FWP_E_SUBLAYER_NOT_FOUND)
            Check(rc, "delete the solvaDor WFP sublayer");
    }

    /// <summary>Removes a single filter by key. A filter that is already gone is not an error.</summary>
    public void DeleteFilter(Guid key)
    {
        var rc = Native.FwpmFilterDeleteByKey0(handle, ref key);
        // Tolerating "not found" lets a reconcile pass delete stale keys from EnumerateFilters
        // even if one vanished in between.
        if (rc != Native.FWP_E_FILTER_NOT_FOUND)
            Check(rc, "delete a WFP filter");
    }

    /// <summary>
    /// Installs one filter described portably by <see cref="WfpFilterSpec"/>, so a caller
    /// never touches the native layout.
    /// </summary>
    public Guid AddFilter(WfpFilterSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var toFree = new List<nint>();
        // Every unmanaged block goes through this helper so the single finally can free them all,
        // including when a condition type is rejected partway through the loop.
        nint Alloc(int size) { var p = Marshal.AllocHGlobal(size); toFree.Add(p); return p; }
        try
        {
            // Condition array: one FWPM_FILTER_CONDITION0 (40 bytes on x64) per condition.
            var conditionsPtr = Alloc(Native.ConditionSize * spec.Conditions.Count);
            for (var i = 0; i < spec.Conditions.Count; i++)
            {
                var c = spec.Conditions[i];
                // Layout of one condition: fieldKey GUID at 0, matchType at 16, then
                // FWP_CONDITION_VALUE0 at 24 whose union starts at 32.
                var cp = conditionsPtr + i * Native.ConditionSize;
                Marshal.StructureToPtr(c.Field, cp, fDeleteOld: false); // fieldKey (offset 0)
                Marshal.WriteInt32(cp, 16, (int)c.Match);               // matchType (4)
                Marshal.WriteInt32(cp, 20, 0);                          // padding (4)
                // The value's type tag must match the union member written below, or the engine
                // misreads the union.
                Marshal.WriteInt32(cp, 24, (int)c.Type);                // condition value tag (4)
                Marshal.WriteInt32(cp, 28, 0);                          // padding (4)
                switch (c.Type)
                {
                    case WfpDataType.Unsigned32:
                        // Writing all 8 bytes clears the upper half of the union; on little-endian
                        // x64 the uint32 lands in the low 4 bytes.
                        Marshal.WriteInt64(cp, 32, (long)c.UInt64Value); // uint32 in the low half
                        break;
                    case WfpDataType.Unsigned64:
                        // FWP_UINT64 values are held by pointer in the union, so the 64-bit number
                        // gets its own 8-byte block.
                        var u64 = Alloc(8);
                        Marshal.WriteInt64(u64, (long)c.UInt64Value);
                        Marshal.WriteIntPtr(cp, 32, u64);
                        break;
                    case WfpDataType.ByteBlob:
                        var data = Alloc(c.Blob.Length);
                        Marshal.Copy(c.Blob, 0, data, c.Blob.Length);
                        // FWP_BYTE_BLOB on x64 is 16 bytes: 32-bit size, 4 bytes padding, then the
                        // data pointer at 8, the same shape GetAppId reads.
                        var blob = Alloc(16);
                        Marshal.WriteInt32(blob, 0, c.Blob.Length); // FWP_BYTE_BLOB.size
                        Marshal.WriteInt32(blob, 4, 0);
                        Marshal.WriteIntPtr(blob, 8, data);
                        Marshal.WriteIntPtr(cp, 32, blob);
                        break;
                    default:
                        throw new NotSupportedException($"WFP condition type {c.Type} is not supported.");
                }
            }

            var namePtr = Marshal.StringToHGlobalUni(spec.Name);
            toFree.Add(namePtr);

            var filter = new Native.FWPM_FILTER0
            {
                filterKey = Guid.NewGuid(),
                displayName = namePtr,
                flags = spec.Flags,
                layerKey = spec.Layer,
                subLayerKey = spec.Sublayer,
                weightType = 1, // FWP_UINT8
                weightValue = spec.Weight,
                numFilterConditions = (uint)spec.Conditions.Count,
                filterCondition = conditionsPtr,
                actionType = spec.Action,
            };
            var rc = Native.FwpmFilterAdd0(handle, ref filter, 0, out _);
            Check(rc, $"add WFP filter '{spec.Name}'");
            return filter.filterKey;
        }
        finally { foreach (var p in toFree) Marshal.FreeHGlobal(p); }
    }

    public void Dispose()
    {
        // Zeroing the handle afterwards makes a second Dispose a no-op instead of closing the
        // session twice.
        if (handle != 0)
        {
            Native.FwpmEngineClose0(handle);
            handle = 0;
        }
    }

    /// <summary>
    /// Maps WFP return codes to exceptions, with rc naming the failed step as "Could not {what}".
    /// </summary>
    static void Check(uint rc, string what)
    {
        if (rc == 0)
            return;
        // Access denied can arrive as Win32 code 5 or in its HRESULT form 0x80070005; both become
        // UnauthorizedAccessException so callers can report missing rights.
        if (rc is Native.ERROR_ACCESS_DENIED or 0x80070005)
            throw new UnauthorizedAccessException($"Could not {what}: access denied (administrator rights required).");
        // Other codes keep their hex value in the message, e.g. 0x80320009 appears as
        // "(0x80320009)" next to the system's text for it.
        throw new InvalidOperationException($"Could not {what}: {new Win32Exception((int)rc).Message} (0x{rc:X8}).");
    }

    // <fwpmu.h> / <fwpmtypes.h> - only the shapes this class builds directly.
    internal static class Native
    {
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        public static extern uint FwpmEngineOpen0(string? serverName, uint authnService,
            nint authIdentity, nint session, out nint engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmEngineClose0(nint engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmTransactionCommit0(nint engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmTransactionAbort0(nint engineHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmLayerGetByKey0(nint engineHandle, ref Guid key, out nint layer);

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        public static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);

        [DllImport("fwpuclnt.dll")]
        public static extern void FwpmFreeMemory0(ref nint p);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmSubLayerAdd0(nint engineHandle, ref FWPM_SUBLAYER0 subLayer, nint sd);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmSubLayerGetByKey0(nint engineHandle, ref Guid key, out nint subLayer);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmSubLayerDeleteByKey0(nint engineHandle, ref Guid key);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmFilterAdd0(nint engineHandle, ref FWPM_FILTER0 filter, nint sd, out ulong id);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmFilterDeleteByKey0(nint engineHandle, ref Guid key);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmFilterCreateEnumHandle0(nint engineHandle, nint enumTemplate, out nint enumHandle);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmFilterEnum0(nint engineHandle, nint enumHandle,
            uint numEntriesRequested, out nint entries, out uint numEntriesReturned);

        [DllImport("fwpuclnt.dll")]
        public static extern uint FwpmFilterDestroyEnumHandle0(nint engineHandle, nint enumHandle);

        public const uint FWPM_SUBLAYER_FLAG_PERSISTENT = 0x00000001;
        /// <summary>
        /// Lets RPC negotiate the authentication service when opening the engine.
        /// </summary>
        public const uint RPC_C_AUTHN_DEFAULT = 0xFFFFFFFF;
        public const uint ERROR_ACCESS_DENIED = 5;
        public const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;
        public const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;
        public const uint FWP_E_ALREADY_EXISTS = 0x80320009;

        /// <summary>
        /// These sizes and offsets assume 64-bit pointers; they match the FieldOffsets declared in
        /// FWPM_FILTER0 below.
        /// </summary>
        public const int ConditionSize = 40;          // FWPM_FILTER_CONDITION0
        public const int FilterLayerKeyOffset = 64;   // FWPM_FILTER0.layerKey
        public const int FilterSublayerKeyOffset = 80;

        /// <summary>FWPM_FILTER0, laid out by hand.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 200)]
        public struct FWPM_FILTER0
        {
            [FieldOffset(0)] public Guid filterKey;
            [FieldOffset(16)] public nint displayName;
            [FieldOffset(24)] public nint displayDescription;
            [FieldOffset(32)] public uint flags;
            [FieldOffset(40)] public nint providerKey;
            [FieldOffset(48)] public uint providerDataSize;
            [FieldOffset(56)] public nint providerData;
            /// <summary>
            /// Must stay equal to FilterLayerKeyOffset, since EnumerateFilters reads native filters
            /// by that constant rather than through this struct.
            /// </summary>
            [FieldOffset(64)] public Guid layerKey;
            [FieldOffset(80)] public Guid subLayerKey;
            [FieldOffset(96)] public int weightType;
            /// <summary>
            /// A union in native code; with weightType FWP_UINT8 the weight sits in the low byte.
            /// </summary>
            [FieldOffset(104)] public ulong weightValue;
            [FieldOffset(112)] public uint numFilterConditions;
            [FieldOffset(120)] public nint filterCondition;
            [FieldOffset(128)] public uint actionType;
            /// <summary>
            /// FWPM_ACTION0 is split here into its type at 128 and its GUID union member at 132.
            /// </summary>
            [FieldOffset(132)] public Guid actionFilterType;
            [FieldOffset(152)] public Guid providerContextKey;
            [FieldOffset(168)] public nint reserved;
            [FieldOffset(176)] public ulong filterId;
            [FieldOffset(184)] public int effectiveWeightType;
            [FieldOffset(192)] public ulong effectiveWeightValue;
        }

        /// <summary>FWPM_SUBLAYER0.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 72)]
        public struct FWPM_SUBLAYER0
        {
            [FieldOffset(0)] public Guid subLayerKey;
            [FieldOffset(16)] public nint displayName;
            [FieldOffset(24)] public nint displayDescription;
            [FieldOffset(32)] public uint flags;
            [FieldOffset(40)] public nint providerKey;
            [FieldOffset(48)] public uint providerDataSize;
            [FieldOffset(56)] public nint providerData;
            /// <summary>
            /// Sublayer weight orders sublayers at a layer; the struct is padded to 72 bytes to
            /// match the native size.
            /// </summary>
            [FieldOffset(64)] public ushort weight;
        }
    }
}
