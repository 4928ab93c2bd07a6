/*
 * Wraps Win32 and ntdll calls that list processes, services and TCP connections, kill processes
 * and start or stop services. Each public sl_* list function first collects all rows into a
 * managed list. It copies them into the caller's fixed-layout structs only when the capacity is
 * large enough, so a caller can ask once, read needed on -1, and call again with a larger buffer.
 * Raw native buffers are read by casting pointers to structs that mirror the native records. Any
 * string pointers inside them are read while the buffer is still pinned. Handles opened here are
 * closed in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace SL_SysMonitor;

/// <summary>Служба в буфере sl_get_services.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal unsafe struct SlServiceInfo
{
    /// <summary>
    /// Inline UTF-16 arrays keep the struct blittable, so whole rows can be assigned into the
    /// caller's buffer. Copy fills them NUL-terminated, which leaves room for at most 256
    /// characters.
    /// </summary>
    public fixed char Name[257];
    public fixed char DisplayName[257];
    public uint State, StartType, Pid, Controls;
}

/// <summary>Исходящее TCP-соединение в буфере sl_get_connections.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal unsafe struct SlNetConnection
{
    public uint Pid, State, Flags;   // Flags: 1 — IPv6, 2 — локальная сеть
    public int LocalPort, RemotePort;
    /// <summary>
    /// Copy truncates these to 63 and 259 characters plus the terminating NUL.
    /// </summary>
    public fixed char LocalAddr[64];
    public fixed char RemoteAddr[64];
    public fixed char ProcessName[260];
}

// ============================================================
//  NativeMethods — нативный слой поверх Win32: процессы, службы,
//  таблица TCP. Функции sl_* возвращают 0 (списки — число строк)
//  или код ошибки Win32; -1 с needed — буфер вызывающего мал.
// ============================================================
internal static unsafe partial class NativeMethods
{
    private const int ErrorInsufficientBuffer = 122, ErrorMoreData = 234, ErrorTimeout = 1460;
    private const uint ScManagerConnect = 0x1, ScManagerEnumerate = 0x4;
    private const uint ServiceQueryConfig = 0x1, ServiceQueryStatus = 0x4, ServiceStart = 0x10, ServiceStop = 0x20;
    private const uint ServiceWin32 = 0x30, ServiceStateAll = 3, ServiceStopped = 1, ServiceAutoStart = 2;
    private const uint ServiceControlStop = 1;
    private const uint ProcessTerminate = 0x1;

    // ---------------- kernel32 / ntdll ----------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, void* buffer, int length, out int returnLength);

    /// <summary>
    /// Mirrors the native per-process record field for field. Entries are read by casting raw
    /// bytes, so reordering or resizing any field would shift every later value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SystemProcessInformation
    {
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        public ushort ImageNameLength;
        public ushort ImageNameMaximumLength;
        public char* ImageNameBuffer;
        public int BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nuint UniqueProcessKey;
        public nuint PeakVirtualSize;
        public nuint VirtualSize;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivatePageCount;
    }

    /// <summary>Все процессы одним вызовом NtQuerySystemInformation(SystemProcessInformation), с именами образов.</summary>
    internal static List<(SystemProcessInformation Info, string Name)> QueryProcesses()
    {
        const int SystemProcessInformationClass = 5;
        const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
        // Starts with 512 KiB. The loop allocates a new array and retries while the call reports
        // StatusInfoLengthMismatch.
        int length = 512 * 1024;
        while (true)
        {
            var buffer = new byte[length];
            fixed (byte* p = buffer)
            {
                int status = NtQuerySystemInformation(SystemProcessInformationClass, p, length, out int needed);
                // Example: needed 600000 with length 524288 gives a retry with 600000 + 65536 =
                // 665536 bytes.
                if (status == StatusInfoLengthMismatch)
                {
                    length = Math.Max(needed, length) + 64 * 1024;   // список растёт между вызовами
                    continue;
                }
                var list = new List<(SystemProcessInformation, string)>();
                // Any other failure gives an empty list rather than an exception.
                if (status != 0) return list;
                // NextEntryOffset is the byte distance to the next entry, and zero marks the last
                // one. It is checked after adding, so the final entry is still included.
                for (byte* entry = p; ; entry += ((SystemProcessInformation*)entry)->NextEntryOffset)
                {
                    var info = *(SystemProcessInformation*)entry;
                    // ImageNameLength counts bytes, so halving it gives UTF-16 characters. A null
                    // name pointer becomes an empty string.
                    var name = info.ImageNameBuffer == null ? "" : new string(info.ImageNameBuffer, 0, info.ImageNameLength / 2);
                    list.Add((info with { ImageNameBuffer = null }, name));   // указатель живёт только в этом буфере
                    if (info.NextEntryOffset == 0) break;
                }
                return list;
            }
        }
    }

    /// <summary>Завершает процесс: 0 или код ошибки Win32 (5 — отказано в доступе).</summary>
    public static int sl_kill_process(uint pid)
    {
        // Asks only for terminate access. A zero handle means OpenProcess failed, and its last
        // error is returned.
        nint h = OpenProcess(ProcessTerminate, false, pid);
        if (h == 0) return Marshal.GetLastPInvokeError();
        try
        {
            // The process is given exit code 1. The handle is closed in finally whether or not
            // termination succeeds.
            return TerminateProcess(h, 1) ? 0 : Marshal.GetLastPInvokeError();
        }
        finally { CloseHandle(h); }
    }

    // ---------------- advapi32: диспетчер служб ----------------

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenServiceW(nint scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceW(nint service, int argc, nint argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumServicesStatusExW(nint scm, int infoLevel, uint type, uint state,
        byte* services, int size, out int needed, out int returned, ref int resume, string? group);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryServiceConfigW(nint service, byte* config, int size, out int needed);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryServiceConfig2W(nint service, uint level, byte* buffer, int size, out int needed);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode,
                    ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    /// <summary>
    /// Row layout for the infoLevel 0 call in sl_get_services. ServiceName and DisplayName point
    /// into the same result buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EnumServiceStatusProcess
    {
        public char* ServiceName;
        public char* DisplayName;
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode,
                    ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    /// <summary>
    /// Fixed head of the service config record. Its string pointers point into the tail of the same
    /// buffer that QueryConfig returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct QueryServiceConfig
    {
        public uint ServiceType, StartType, ErrorControl;
        public char* BinaryPathName, LoadOrderGroup;
        public uint TagId;
        public char* Dependencies, ServiceStartName, DisplayName;
    }

    /// <summary>
    /// Head of the failure-actions record. Actions points to ActionCount entries inside the same
    /// buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceFailureActions
    {
        public uint ResetPeriod;
        public char* RebootMsg, Command;
        public uint ActionCount;
        public ScAction* Actions;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScAction
    {
        public int Type;
        public uint Delay;
    }

    /// <summary>0 — запуск, 1 — остановка, 2 — перезапуск. 0 или код ошибки Win32.</summary>
    public static int sl_control_service(string name, int action)
    {
        nint scm = OpenSCManagerW(null, null, ScManagerConnect);
        if (scm == 0) return Marshal.GetLastPInvokeError();
        nint svc = 0;
        try
        {
            svc = OpenServiceW(scm, name, ServiceStart | ServiceStop | ServiceQueryStatus);
            if (svc == 0) return Marshal.GetLastPInvokeError();

            // A stop control is sent for both stop and restart. Any action other than 1 or 2 goes
            // straight to StartServiceW.
            if (action == 1 || action == 2)
            {
                if (!ControlService(svc, ServiceControlStop, out _)) return Marshal.GetLastPInvokeError();
                if (action == 1) return 0;

                // перезапуск: ждём STOPPED, не дольше 30 с
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (true)
                {
                    // Polls every 250 ms. A failed status query aborts with its error, and
                    // reaching the deadline returns ErrorTimeout without trying to start the
                    // service.
                    if (!QueryServiceStatus(svc, out var st)) return Marshal.GetLastPInvokeError();
                    if (st.CurrentState == ServiceStopped) break;
                    if (DateTime.UtcNow >= deadline) return ErrorTimeout;
                    Thread.Sleep(250);
                }
            }
            // Reached for action 0, and for a restart once STOPPED has been seen.
            return StartServiceW(svc, 0, 0) ? 0 : Marshal.GetLastPInvokeError();
        }
        finally
        {
            // svc is still 0 when OpenServiceW failed, so it is closed only if it was opened.
            if (svc != 0) CloseServiceHandle(svc);
            CloseServiceHandle(scm);
        }
    }

    /// <summary>Все службы Win32 в буфер; число служб, -1 с needed — буфер мал, -2 — диспетчер служб недоступен.</summary>
    public static int sl_get_services(SlServiceInfo* buffer, int capacity, out int needed)
    {
        // Set first so that needed is defined on the -2 path as well.
        needed = 0;
        nint scm = OpenSCManagerW(null, null, ScManagerConnect | ScManagerEnumerate);
        if (scm == 0) return -2;
        try
        {
            // Rows are gathered here first because the caller's capacity can only be checked once
            // the full count is known.
            var found = new List<SlServiceInfo>();
            // resume carries the enumeration position, so each call continues after the services
            // already returned.
            int resume = 0;
            var raw = new byte[64 * 1024];
            while (true)
            {
                bool ok;
                int size, count;
                fixed (byte* p = raw)
                {
                    ok = EnumServicesStatusExW(scm, 0, ServiceWin32, ServiceStateAll, p, raw.Length,
                                               out size, out count, ref resume, null);
                    // ERROR_MORE_DATA is not a failure: the rows that fit are valid, and another
                    // call continues from resume.
                    if (!ok && Marshal.GetLastPInvokeError() != ErrorMoreData) return -2;
                    var rows = (EnumServiceStatusProcess*)p;
                    for (int i = 0; i < count; i++)
                    {
                        // StartTypeOf opens every listed service again, so each row costs an extra
                        // open and config query.
                        var info = new SlServiceInfo
                        {
                            State = rows[i].CurrentState,
                            Pid = rows[i].ProcessId,
                            Controls = rows[i].ControlsAccepted,
                            StartType = StartTypeOf(scm, rows[i].ServiceName),
                        };
                        // The name pointers point into raw, so they are copied while it is still
                        // pinned. Names longer than 256 characters are truncated.
                        Copy(rows[i].ServiceName, info.Name, 257);
                        Copy(rows[i].DisplayName, info.DisplayName, 257);
                        found.Add(info);
                    }
                }
                // A successful call means the last page has been read.
                if (ok) break;
                // The array grows only when not even one row fit. It takes the reported size or
                // double the current length, whichever is larger, for example 64 KiB to 128 KiB
                // when size is smaller.
                if (count == 0) raw = new byte[Math.Max(size, raw.Length * 2)];
            }

            needed = found.Count;
            // Too small: needed already holds the count, nothing is written, and the caller can
            // retry with that capacity.
            if (found.Count > capacity) return -1;
            for (int i = 0; i < found.Count; i++) buffer[i] = found[i];
            return found.Count;
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>Тип запуска по QueryServiceConfig; 100 — автоматически с отложенным запуском.</summary>
    private static uint StartTypeOf(nint scm, char* name)
    {
        const uint ServiceConfigDelayedAutoStartInfo = 3;
        nint svc = OpenServiceW(scm, new string(name), ServiceQueryConfig);
        // uint.MaxValue marks an unknown start type when the service cannot be opened or its
        // config cannot be read.
        if (svc == 0) return uint.MaxValue;
        try
        {
            var config = QueryConfig(svc, out _);
            if (config == null) return uint.MaxValue;
            uint start;
            fixed (byte* c = config) start = ((QueryServiceConfig*)c)->StartType;
            // Only auto-start services are checked for delayed start. The first four bytes of that
            // info level are read as a flag, and a nonzero value reports 100 instead of
            // ServiceAutoStart.
            if (start == ServiceAutoStart
                && QueryConfig2(svc, ServiceConfigDelayedAutoStartInfo) is { } delayed
                && BitConverter.ToInt32(delayed, 0) != 0)
                return 100;
            return start;
        }
        finally { CloseServiceHandle(svc); }
    }

    private static byte[]? QueryConfig(nint svc, out int error)
    {
        error = 0;
        // A size probe with a null buffer. The expected last error is ERROR_INSUFFICIENT_BUFFER
        // with needed set, and any other code is passed out through error.
        QueryServiceConfigW(svc, null, 0, out int needed);
        int rc = Marshal.GetLastPInvokeError();
        if (rc != ErrorInsufficientBuffer) { error = rc; return null; }
        var buffer = new byte[needed];
        fixed (byte* p = buffer)
            if (!QueryServiceConfigW(svc, p, buffer.Length, out _)) { error = Marshal.GetLastPInvokeError(); return null; }
        return buffer;
    }

    /// <summary>Уровень QueryServiceConfig2; null — Windows не даёт значения.</summary>
    private static byte[]? QueryConfig2(nint svc, uint level)
    {
        QueryServiceConfig2W(svc, level, null, 0, out int needed);
        // A probe that does not ask for a larger buffer, or asks for no bytes, means the level has
        // no value, so null is returned.
        if (Marshal.GetLastPInvokeError() != ErrorInsufficientBuffer || needed <= 0) return null;
        var buffer = new byte[needed];
        fixed (byte* p = buffer)
            return QueryServiceConfig2W(svc, level, p, buffer.Length, out _) ? buffer : null;
    }

    /// <summary>Конфигурация службы строками Key=Value через '\n'; -1 с needed — буфер мал.</summary>
    public static int sl_get_service_details(string name, char* buffer, int length, out int needed)
    {
        needed = 0;
        nint scm = OpenSCManagerW(null, null, ScManagerConnect);
        if (scm == 0) return Marshal.GetLastPInvokeError();
        nint svc = 0;
        try
        {
            svc = OpenServiceW(scm, name, ServiceQueryConfig);
            if (svc == 0) return Marshal.GetLastPInvokeError();
            var config = QueryConfig(svc, out int error);
            if (config == null) return error;

            var sb = new StringBuilder();
            // Add drops null or empty values and turns line breaks into spaces, so each value
            // stays on one Key=Value line.
            void Add(string key, string? value)
            {
                if (!string.IsNullOrEmpty(value))
                    sb.Append(key).Append('=').Append(value.Replace("\r\n", " ").Replace('\n', ' ')).Append('\n');
            }

            // The record's pointers lead into config, so all strings are read inside this fixed
            // block.
            fixed (byte* c = config)
            {
                var q = (QueryServiceConfig*)c;
                Add("BinaryPath", Str(q->BinaryPathName));
                Add("Account", Str(q->ServiceStartName));
                Add("LoadOrderGroup", Str(q->LoadOrderGroup));
                // An empty dependency list joins to an empty string, which Add then skips.
                Add("Dependencies", string.Join(", ", MultiSz(q->Dependencies)));
                Add("ErrorControl", q->ErrorControl.ToString());
                Add("ServiceType", q->ServiceType.ToString());
            }
            // Each optional level adds its key only when QueryConfig2 returns data. For
            // description and privileges, the record's first field is a string pointer, read
            // through *(char**)p.
            if (QueryConfig2(svc, 1) is { } description)   // SERVICE_CONFIG_DESCRIPTION
                fixed (byte* p = description) Add("Description", Str(*(char**)p));
            if (QueryConfig2(svc, 5) is { } sid)           // SERVICE_CONFIG_SERVICE_SID_INFO
                Add("ServiceSid", BitConverter.ToUInt32(sid, 0).ToString());
            if (QueryConfig2(svc, 6) is { } privileges)    // SERVICE_CONFIG_REQUIRED_PRIVILEGES_INFO
                fixed (byte* p = privileges) Add("RequiredPrivileges", string.Join(", ", MultiSz(*(char**)p)));
            if (QueryConfig2(svc, 12) is { } protectedInfo) // SERVICE_CONFIG_LAUNCH_PROTECTED
                Add("LaunchProtected", BitConverter.ToUInt32(protectedInfo, 0).ToString());
            if (QueryConfig2(svc, 7) is { } preshutdown)   // SERVICE_CONFIG_PRESHUTDOWN_INFO
                Add("PreshutdownTimeout", BitConverter.ToUInt32(preshutdown, 0).ToString());
            if (QueryConfig2(svc, 2) is { } failure)       // SERVICE_CONFIG_FAILURE_ACTIONS
                fixed (byte* p = failure)
                {
                    var f = (ServiceFailureActions*)p;
                    var actions = new List<string>();
                    // Actions points into the failure buffer, so the loop stays inside fixed. Each
                    // action is written as Type:Delay, for example "1:60000", and actions are
                    // joined with "; ".
                    for (int i = 0; i < f->ActionCount; i++)
                        actions.Add($"{f->Actions[i].Type}:{f->Actions[i].Delay}");
                    Add("FailureActions", string.Join("; ", actions));
                    Add("FailureCommand", Str(f->Command));
                    Add("FailureResetPeriod", f->ResetPeriod.ToString());
                }

            // One extra char is counted for the trailing NUL: the text "A=b\n" has 4 chars and
            // needs 5.
            needed = sb.Length + 1;
            // When the buffer is too small, nothing is written and needed tells the caller what
            // size to pass next time.
            if (needed > length) return -1;
            for (int i = 0; i < sb.Length; i++) buffer[i] = sb[i];
            buffer[sb.Length] = '\0';
            return 0;
        }
        finally
        {
            if (svc != 0) CloseServiceHandle(svc);
            CloseServiceHandle(scm);
        }
    }

    private static string? Str(char* p) => p == null ? null : new string(p);

    /// <summary>Список строк REG_MULTI_SZ: каждая заканчивается NUL, весь список — двойным NUL.</summary>
    private static List<string> MultiSz(char* p)
    {
        var list = new List<string>();
        // Example: "a\0b\0\0" gives ["a", "b"]. The empty string at the double NUL ends the loop,
        // and a null pointer gives an empty list.
        while (p != null && *p != '\0')
        {
            var s = new string(p);
            list.Add(s);
            // Steps past the string and its NUL to the start of the next one.
            p += s.Length + 1;
        }
        return list;
    }

    private static void Copy(char* source, char* target, int capacity)
    {
        int i = 0;
        // Copies at most capacity-1 chars and always writes a terminator. A null source gives an
        // empty string. With capacity 64, a 70-char address keeps its first 63 chars.
        for (; source != null && i < capacity - 1 && source[i] != '\0'; i++) target[i] = source[i];
        target[i] = '\0';
    }

    // ---------------- iphlpapi: таблица TCP ----------------

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte* table, ref int size, bool order, int family, int tableClass, uint reserved);

    [StructLayout(LayoutKind.Sequential)]
    private struct TcpRowOwnerPid
    {
        public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort, OwningPid;
    }

    /// <summary>
    /// IPv6 row layout: 16-byte addresses, each followed by a scope id that is passed on to
    /// IPAddress.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Tcp6RowOwnerPid
    {
        public fixed byte LocalAddr[16];
        public uint LocalScopeId, LocalPort;
        public fixed byte RemoteAddr[16];
        public uint RemoteScopeId, RemotePort, State, OwningPid;
    }

    private const uint TcpClosed = 1, TcpListen = 2;

    /// <summary>Исходящие TCP-соединения IPv4 и IPv6; число, -1 с needed — буфер мал, -2 — таблица недоступна.</summary>
    public static int sl_get_connections(SlNetConnection* buffer, int capacity, out int needed)
    {
        needed = 0;
        var rows = new List<(IPAddress Local, int LocalPort, IPAddress Remote, int RemotePort, uint State, uint Pid)>();
        // The non-short-circuit & reads both families every time. It returns -2 only when both
        // reads fail, and keeps the rows from whichever one succeeded.
        if (!ReadTcpTable(AddressFamily.InterNetwork, rows) & !ReadTcpTable(AddressFamily.InterNetworkV6, rows))
            return -2;

        var names = new Dictionary<uint, string>();
        // Maps PID to image name from a single process snapshot. A PID of 0 or one missing from
        // the map gets an empty name.
        foreach (var (info, name) in QueryProcesses()) names[(uint)info.UniqueProcessId] = name;
        var found = new List<SlNetConnection>();
        foreach (var r in rows)
        {
            var c = new SlNetConnection
            {
                Pid = r.Pid, State = r.State,
                Flags = (r.Remote.AddressFamily == AddressFamily.InterNetworkV6 ? 1u : 0u) | (IsLan(r.Remote) ? 2u : 0u),
                LocalPort = r.LocalPort, RemotePort = r.RemotePort,
            };
            // IPAddress.ToString output, including an IPv6 scope suffix, is cut to 63 chars by
            // Copy.
            Copy(r.Local.ToString(), c.LocalAddr, 64);
            Copy(r.Remote.ToString(), c.RemoteAddr, 64);
            Copy(r.Pid != 0 && names.TryGetValue(r.Pid, out var n) ? n : "", c.ProcessName, 260);
            found.Add(c);
        }

        needed = found.Count;
        if (found.Count > capacity) return -1;
        for (int i = 0; i < found.Count; i++) buffer[i] = found[i];
        return found.Count;
    }

    private static void Copy(string source, char* target, int capacity)
    {
        // Pins the string so the pointer overload can copy from it.
        fixed (char* s = source) Copy(s, target, capacity);
    }

    /// <summary>Строки таблицы с удалённым концом: без LISTEN/CLOSED, без входящих (локальный порт слушается).</summary>
    private static bool ReadTcpTable(AddressFamily family, List<(IPAddress, int, IPAddress, int, uint, uint)> rows)
    {
        const int TcpTableOwnerPidAll = 5;
        int af = (int)family;
        int size = 0;
        // A size probe with a null table: size receives the bytes required.
        GetExtendedTcpTable(null, ref size, true, af, TcpTableOwnerPidAll, 0);
        while (true)
        {
            // Adds 4 KiB of slack because the table can grow between calls. On
            // ERROR_INSUFFICIENT_BUFFER, size holds the new requirement and the loop allocates
            // again.
            var raw = new byte[size + 4096];
            size = raw.Length;
            fixed (byte* p = raw)
            {
                uint rc = GetExtendedTcpTable(p, ref size, true, af, TcpTableOwnerPidAll, 0);
                if (rc == ErrorInsufficientBuffer) continue;
                if (rc != 0) return false;

                // The table starts with a 4-byte row count, and the rows follow at offset 4.
                int count = *(int*)p;
                var all = new List<(IPAddress Local, int LocalPort, IPAddress Remote, int RemotePort, uint State, uint Pid)>();
                for (int i = 0; i < count; i++)
                {
                    if (family == AddressFamily.InterNetwork)
                    {
                        var r = ((TcpRowOwnerPid*)(p + 4))[i];
                        // Port swaps the two low bytes of the raw value: raw 0x5000 becomes 80.
                        all.Add((new IPAddress(r.LocalAddr), Port(r.LocalPort),
                                 new IPAddress(r.RemoteAddr), Port(r.RemotePort), r.State, r.OwningPid));
                    }
                    else
                    {
                        var r = ((Tcp6RowOwnerPid*)(p + 4))[i];
                        all.Add((new IPAddress(new ReadOnlySpan<byte>(r.LocalAddr, 16), r.LocalScopeId), Port(r.LocalPort),
                                 new IPAddress(new ReadOnlySpan<byte>(r.RemoteAddr, 16), r.RemoteScopeId), Port(r.RemotePort),
                                 r.State, r.OwningPid));
                    }
                }
                // Collects local ports in LISTEN state. A connected row on one of these ports
                // counts as incoming and is dropped. The set covers only the family read in this
                // call.
                var listening = all.Where(r => r.State == TcpListen).Select(r => r.LocalPort).ToHashSet();
                foreach (var r in all)
                    if (r.State != TcpListen && r.State != TcpClosed
                        && !r.Remote.Equals(IPAddress.Any) && !r.Remote.Equals(IPAddress.IPv6Any)
                        && !listening.Contains(r.LocalPort))
                        rows.Add(r);
                return true;
            }
        }
    }

    /// <summary>Порт в таблице — в сетевом порядке байт в младшем слове.</summary>
    private static int Port(uint raw) => (int)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF));

    /// <summary>Локальная сеть: loopback, 10/8, 172.16/12, 192.168/16, 169.254/16, fe80::/10, fc00::/7.</summary>
    internal static bool IsLan(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        var b = address.GetAddressBytes();
        // The 172.16/12 test masks the second octet: 172.31 masks to 16 and matches, while 172.32
        // masks to 32 and does not.
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        // fe80::/10 requires a second byte from 0x80 to 0xBF. fc00::/7 ignores the last bit of the
        // first byte, so FC and FD both match.
        return (b[0] == 0xFE && (b[1] & 0xC0) == 0x80) || (b[0] & 0xFE) == 0xFC;
    }
}
