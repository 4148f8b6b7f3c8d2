/*
 * Lists this machine's running processes as ProcessInfo records. On Windows it walks a Toolhelp
 * process snapshot and opens each entry with limited query rights to read its creation time and
 * full image path. Elsewhere it reads /proc, building each creation time from the boot time plus
 * the process's start ticks so both platforms give FILETIME values. A field that cannot be read
 * stays 0 or null, and the process is still listed.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvaDor.Client.Core.Routing;

/// <summary>
/// The processes of this machine: a Toolhelp snapshot on Windows, /proc elsewhere. Creation times
/// are FILETIMEs (100 ns since 1601, UTC); a field that cannot be read (a process of another user,
/// one that just ended) is 0 or null, and the process is still listed.
/// </summary>
public sealed class WindowsProcessSnapshotProvider : IProcessSnapshotProvider
{
    public IReadOnlyList<ProcessInfo> Take() => OperatingSystem.IsWindows() ? TakeWindows() : TakeProc();

    private static List<ProcessInfo> TakeProc()
    {
        // /proc/<pid>/stat gives the start in clock ticks (USER_HZ, 100) since boot; /proc/stat
        // gives the boot time in seconds.
        var bootLine = File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("btime ", StringComparison.Ordinal));
        // ToFileTime puts the boot second on the same 100 ns since 1601 scale as Windows creation
        // times.
        var boot = DateTimeOffset.FromUnixTimeSeconds(long.Parse(bootLine!.AsSpan(6), CultureInfo.InvariantCulture)).ToFileTime();
        var result = new List<ProcessInfo>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            // Only the numeric directories under /proc are processes; the others are skipped.
            if (!int.TryParse(Path.GetFileName(dir), out var pid))
            {
                continue;
            }
            string stat;
            try
            {
                stat = File.ReadAllText(Path.Combine(dir, "stat"));
            }
            catch (IOException)
            {
                continue; // ended since the directory was listed
            }
            // The command name is in parentheses and may hold spaces; the fields after it start
            // with the state, then the parent pid; the start time is the 20th field after it.
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            // /proc/<pid>/exe is a link to the executable; reading it fails for many processes of
            // other users, which leaves the path null.
            string? exe;
            try
            {
                exe = new FileInfo(Path.Combine(dir, "exe")).LinkTarget;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                exe = null;
            }
            // fields[0] is the state, so fields[1] is the parent pid. A tick is 10 ms, which is
            // 100,000 units of 100 ns; a start of 250 ticks adds 25,000,000, that is 2.5 s after
            // boot.
            result.Add(new ProcessInfo(pid, int.Parse(fields[1], CultureInfo.InvariantCulture),
                boot + long.Parse(fields[19], CultureInfo.InvariantCulture) * 100_000, exe));
        }
        return result;
    }

    private static List<ProcessInfo> TakeWindows()
    {
        // -1 is the invalid handle value; the parameterless Win32Exception picks up the last error
        // that SetLastError keeps.
        var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
        if (snapshot == -1)
        {
            throw new System.ComponentModel.Win32Exception();
        }
        var result = new List<ProcessInfo>();
        try
        {
            // Size must be set before Process32First, which rejects an entry whose size it does
            // not know.
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            for (var more = Process32First(snapshot, ref entry); more; more = Process32Next(snapshot, ref entry))
            {
                long created = 0;
                string? exe = null;
                // OpenProcess returns 0 when the process cannot be opened (protected, or already
                // ended); then the entry keeps creation 0 and a null path.
                var process = OpenProcess(QueryLimitedInformation, false, entry.ProcessId);
                if (process != 0)
                {
                    try
                    {
                        if (GetProcessTimes(process, out var creation, out _, out _, out _))
                        {
                            created = creation;
                        }
                        var path = new StringBuilder(1024);
                        // length goes in as the buffer's capacity in characters and comes back as
                        // the number of characters written.
                        var length = (uint)path.Capacity;
                        if (QueryFullProcessImageName(process, 0, path, ref length))
                        {
                            exe = path.ToString();
                        }
                    }
                    finally { CloseHandle(process); }
                }
                // Pids and parent pids fit in int, so the casts keep their values.
                result.Add(new ProcessInfo((int)entry.ProcessId, (int)entry.ParentProcessId, created, exe));
            }
        }
        finally { CloseHandle(snapshot); }
        return result;
    }

    private const uint SnapProcess = 0x00000002;                // TH32CS_SNAPPROCESS
    private const uint QueryLimitedInformation = 0x00001000;    // PROCESS_QUERY_LIMITED_INFORMATION

    /// <summary>
    /// Mirrors the wide-character PROCESSENTRY32W. DefaultHeapId is pointer-sized and ExeFile holds
    /// 260 characters, so ProcessId and ParentProcessId land at the offsets the API writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
