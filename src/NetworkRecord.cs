namespace SL_SysMonitor;

// ── 历史记录条目 ──
internal sealed record NetworkRecord(
    string ProcessName,
    uint   Pid,
    string RemoteAddress,
    int    RemotePort,
    string Host,
    string Protocol,
    bool   IsLan,
    bool   IsIpv6,
    DateTime FirstSeen,
    DateTime LastSeen,
    int    Count);        // 出现次数
