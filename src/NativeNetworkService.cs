namespace SL_SysMonitor;

// ── 每次列举捕获的连接快照 ──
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
    // 复用缓冲区
    private static SlNetConnection[] _buffer = new SlNetConnection[1024];
}
