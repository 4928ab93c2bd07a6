namespace SL_SysMonitor;

// ── запись журнала в файле истории ──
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
    int    Count);        // сколько раз встречалось
