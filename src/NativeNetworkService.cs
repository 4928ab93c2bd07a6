/*
 * Reads the native connection table into a shared, reused buffer, growing it and retrying when the
 * buffer is too small, then turns each filled entry into an immutable snapshot.
 */
namespace SL_SysMonitor;

// ── снимок соединения, взятый при каждом опросе ──
internal sealed record ConnectionSnapshot(
    uint    Pid,
    uint    State,
    uint    Flags,
    int     LocalPort,
    int     RemotePort,
    string  LocalAddr,
    string  RemoteAddr,
    string  ProcessName);

internal static class NativeNetworkService
{
    // буфер переиспользуется между вызовами
    private static SlNetConnection[] _buffer = new SlNetConnection[1024];

    /// <summary>Исходящие TCP-соединения IPv4 и IPv6; null — таблица недоступна.</summary>
    public static unsafe List<ConnectionSnapshot>? GetConnections()
    {
        int count, needed;
        // A result of -1 means the buffer was too small, and needed gives the required entry
        // count.
        while (true)
        {
            fixed (SlNetConnection* p = _buffer)
                count = NativeMethods.sl_get_connections(p, _buffer.Length, out needed);
            if (count != -1) break;
            // The extra 256 entries leave room for new connections before the retry, e.g. needed
            // 1500 gives 1756.
            _buffer = new SlNetConnection[needed + 256];
        }
        // Any other negative result means the table could not be read.
        if (count < 0) return null;

        var list = new List<ConnectionSnapshot>(count);
        // The buffer is pinned again so that the first count entries can be read and their text
        // fields turned into strings.
        fixed (SlNetConnection* p = _buffer)
            for (int i = 0; i < count; i++)
                list.Add(new ConnectionSnapshot(p[i].Pid, p[i].State, p[i].Flags, p[i].LocalPort, p[i].RemotePort,
                    new string(p[i].LocalAddr), new string(p[i].RemoteAddr), new string(p[i].ProcessName)));
        return list;
    }
}
