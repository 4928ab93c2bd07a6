/*
 * Keeps a persistent log of outgoing TCP connections for a WPF list. A one-second DispatcherTimer
 * polls NativeNetworkService off the UI thread, and Apply merges each snapshot into _map and
 * Entries, marks entries active or finished, and raises Updated with counts. Connection tuples are
 * linked to the entry key from their first sighting, so a drifting PID does not split the log.
 * Host names are resolved in the background through a shared cache. The log is loaded from a JSON
 * file under LocalApplicationData, saved at most every 30 seconds while dirty, and saved
 * synchronously on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;

namespace SL_SysMonitor;

/// <summary>Журнал исходящих соединений.</summary>
public sealed class NetworkViewModel : IDisposable
{
    private const int MaxEntries = 20000;
    private const int TimeWait = 11;  // MIB_TCP_STATE_TIME_WAIT
    private const string UnknownProcess = "Неизвестно (соединение закрыто)";
    private const string ClosedText = "Завершено";

    /// <summary>
    /// Entry key is "pid|remoteAddress|remotePort", so one entry gathers every connection a process
    /// made to the same remote endpoint; Load rebuilds keys in this same format so persisted
    /// entries merge with live ones.
    /// </summary>
    private readonly Dictionary<string, NetworkEntry> _map = new();
    private readonly Dictionary<string, TupleInfo> _tuples = new();   // кортеж соединения → ключ записи; PID дрейфует между опросами
    /// <summary>
    /// Remote address to host name; an empty value marks a failed or timed-out lookup and stops it
    /// from being retried.
    /// </summary>
    private readonly Dictionary<string, string> _hostCache = new();
    /// <summary>
    /// Allows at most four reverse DNS lookups at a time, so a burst of new addresses does not
    /// start dozens of lookups at once.
    /// </summary>
    private readonly SemaphoreSlim _dnsGate = new(4);
    private readonly object _ioLock = new();
    private readonly DispatcherTimer _timer;
    private readonly string _path;
    /// <summary>
    /// _busy stops a tick from starting a poll while the previous one is still running; _dirty
    /// marks unsaved changes.
    /// </summary>
    private bool _busy, _dirty;
    private int _ticks, _activeCount;
    private string _search = "";
    private int _filterIndex;
    private DateTime _lastSave = DateTime.UtcNow;

    public ObservableCollection<NetworkEntry> Entries { get; } = new();
    public ICollectionView View { get; }
    public bool ResolveHosts { get; set; } = true;

    /// <summary>(показано, всего записей, активных соединений).</summary>
    public event Action<int, int, int>? Updated;

    public NetworkViewModel()
    {
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SL-SysMonitor", "network-history.json");
        // Load runs before the view is created, so restored history is in Entries from the first
        // display.
        Load();
        View = CollectionViewSource.GetDefaultView(Entries);
        View.Filter = Matches;
        View.SortDescriptions.Add(new SortDescription(nameof(NetworkEntry.LastSeen), ListSortDirection.Descending));
        if (View is ICollectionViewLiveShaping live && live.CanChangeLiveFiltering)   // фильтры следят за IsActive точечно,
        {                                                                             // без полного Refresh 1-секундного журнала
            live.LiveFilteringProperties.Add(nameof(NetworkEntry.IsActive));
            live.IsLiveFiltering = true;
        }
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
        // Polls once at once so the list fills without waiting for the first one-second tick.
        _ = PollAsync();
    }

    public string SearchText
    {
        get => _search;
        set
        {
            if (_search == value) return;
            _search = value;
            RefreshView();
        }
    }

    /// <summary>Фильтр: 0 — все, 1 — только активные, 2 — только внешние адреса.</summary>
    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            if (_filterIndex == value) return;
            _filterIndex = value;
            RefreshView();
        }
    }

    private void RefreshView()
    {
        View.Refresh();
        RaiseUpdated();
    }

    /// <summary>
    /// Shown count comes from the filtered view when it is a ListCollectionView, otherwise the
    /// unfiltered count is reported.
    /// </summary>
    private void RaiseUpdated() =>
        Updated?.Invoke(View is ListCollectionView lv ? lv.Count : Entries.Count, _map.Count, _activeCount);

    /// <summary>
    /// Filter index 1 hides inactive entries and 2 hides LAN entries. The trimmed search text is
    /// then matched case-insensitively against process, address, host, protocol, port and PID, so
    /// searching "443" finds port 443 and any PID containing 443.
    /// </summary>
    private bool Matches(object item)
    {
        var e = (NetworkEntry)item;
        if (_filterIndex == 1 && !e.IsActive) return false;
        if (_filterIndex == 2 && e.IsLan) return false;
        var q = _search.Trim();
        if (q.Length == 0) return true;
        static bool Has(string s, string q) => s.Contains(q, StringComparison.OrdinalIgnoreCase);
        return Has(e.ProcessName, q) || Has(e.RemoteAddress, q) || Has(e.Host, q) || Has(e.Protocol, q)
            || Has(e.RemotePort.ToString(), q) || Has(e.Pid.ToString(), q);
    }

    private async Task PollAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // The native query runs on the thread pool; ConfigureAwait(true) returns to the
            // dispatcher thread so Apply can change the bound collection.
            var list = await Task.Run(NativeNetworkService.GetConnections).ConfigureAwait(true);
            if (list is not null) Apply(list);
        }
        catch
        {
            // опрос сетевой таблицы не удался — пробуем на следующем тике
        }
        finally { _busy = false; }
    }

    /// <summary>Свежий снимок отражается в журнале: новые соединения добавляются, ушедшие помечаются
    /// как завершенные.</summary>
    private void Apply(List<ConnectionSnapshot> list)
    {
        var now = DateTime.Now;
        var current = new HashSet<string>();
        foreach (var c in list)
        {
            // The tuple key leaves out the PID, so a connection reported under a different PID on
            // a later poll still maps to the entry it was first logged under.
            var tupleKey = $"{c.LocalAddr}|{c.LocalPort}|{c.RemoteAddr}|{c.RemotePort}";
            // TIME_WAIT rows count as not active; every other state keeps the entry active for
            // this tick.
            var active = c.State != TimeWait;
            bool newTuple;
            string key;
            if (_tuples.TryGetValue(tupleKey, out var info))
            {
                key = info.EntryKey;
                info.LastSeen = now;
                newTuple = false;
            }
            else
            {
                key = $"{c.Pid}|{c.RemoteAddr}|{c.RemotePort}";
                _tuples[tupleKey] = new TupleInfo(key, now);
                newTuple = true;
            }
            if (!_map.TryGetValue(key, out var entry))
            {
                entry = new NetworkEntry
                {
                    ProcessName = c.Pid == 0 ? UnknownProcess : c.ProcessName,
                    Pid = c.Pid,
                    RemoteAddress = c.RemoteAddr,
                    RemotePort = c.RemotePort,
                    Protocol = ProtocolName(c.RemotePort),
                    IsLan = (c.Flags & 2u) != 0,
                    IsIpv6 = (c.Flags & 1u) != 0,
                    FirstSeen = now,
                    LastSeen = now,
                    State = StateName(c.State),
                };
                _map[key] = entry;
                Entries.Add(entry);
                if (ResolveHosts && !entry.IsLan) _ = ResolveHostAsync(entry);
            }
            // Count grows once per new tuple, not once per poll. A connection seen for 50 ticks
            // adds 1, and two sockets to the same endpoint add 2.
            if (newTuple) entry.Count++;
            if (active)
            {
                current.Add(key);
                entry.LastSeen = now;
                entry.State = StateName(c.State);
            }
            else if (!current.Contains(key))
            {
                entry.State = ClosedText;
            }
        }
        // Если этот процесс успел снова установить соединение с тем же адресом, ключ попадет в current, и запись
        // остается активной.
        foreach (var (key, entry) in _map)
        {
            var active = current.Contains(key);
            entry.IsActive = active;
            if (!active && entry.State != ClosedText) entry.State = ClosedText;
        }
        // Active count is the number of distinct entry keys, not raw rows, so two live sockets
        // sharing a key count once.
        _activeCount = current.Count;
        // Empty snapshots leave _dirty unchanged, so an idle poll does not cause a save.
        if (list.Count > 0) _dirty = true;
        if (_map.Count > MaxEntries) Trim();
        // Every 60th tick, about once a minute at the one-second interval, stale tuples are
        // pruned.
        if (++_ticks % 60 == 0) PruneTuples(now);
        if (_dirty && DateTime.UtcNow - _lastSave > TimeSpan.FromSeconds(30)) SaveNow(false);
        RaiseUpdated();
    }

    /// <summary>Очищает закрытые записи при переполнении (активные соединения не трогаются).</summary>
    private void Trim()
    {
        // Trims down to 18000 rather than to MaxEntries, leaving headroom. With 20005 entries, up
        // to 2005 of the oldest inactive entries by LastSeen are removed. Active entries are
        // skipped, so fewer may be removed.
        var count = _map.Count - 18000;
        foreach (var pair in _map.Where(p => !p.Value.IsActive).OrderBy(p => p.Value.LastSeen).Take(count).ToList())
        {
            _map.Remove(pair.Key);
            Entries.Remove(pair.Value);
        }
    }

    /// <summary>Удаляет из кэша соединения, не встречавшиеся 10 мин, чтобы он не рос неограниченно
    /// при длительной работе.</summary>
    private void PruneTuples(DateTime now)
    {
        // Once a tuple is pruned and later reappears, it gets a fresh entry key built from the PID
        // seen at that time.
        var limit = now - TimeSpan.FromMinutes(10);
        foreach (var key in _tuples.Where(p => p.Value.LastSeen < limit).Select(p => p.Key).ToList())
            _tuples.Remove(key);
    }

    private async Task ResolveHostAsync(NetworkEntry entry)
    {
        var addr = entry.RemoteAddress;
        if (_hostCache.TryGetValue(addr, out var cached))
        {
            entry.Host = cached;
            return;
        }
        // The IPv6 zone suffix is dropped only for parsing; the cache key stays the full address
        // string.
        if (!IPAddress.TryParse(addr.Split('%')[0], out var ip)) return;   // зона IPv6 (%id) отбрасывается
        await _dnsGate.WaitAsync().ConfigureAwait(true);
        try
        {
            // Checked again after the wait, because another lookup for the same address may have
            // finished while this one queued.
            if (_hostCache.TryGetValue(addr, out cached))
            {
                entry.Host = cached;
                return;
            }
            var host = "";
            var task = Dns.GetHostEntryAsync(ip);
            // The lookup gets 3 seconds; on timeout or failure an empty name is cached. A name
            // equal to the address is cached but not shown.
            if (await Task.WhenAny(task, Task.Delay(3000)).ConfigureAwait(true) == task && task.IsCompletedSuccessfully)
                host = task.Result.HostName;
            _hostCache[addr] = host;
            if (host.Length > 0 && host != addr) entry.Host = host;
        }
        catch
        {
            _hostCache[addr] = "";   // не искать повторно
        }
        finally { _dnsGate.Release(); }
    }

    private static readonly Dictionary<int, string> Protocols = new()
    {
        { 80, "HTTP" }, { 8080, "HTTP" }, { 8000, "HTTP" }, { 443, "HTTPS" }, { 8443, "HTTPS" },
        { 53, "DNS" }, { 853, "DNS/TLS" }, { 22, "SSH" }, { 21, "FTP" }, { 23, "Telnet" },
        { 25, "SMTP" }, { 465, "SMTPS" }, { 587, "SMTP" }, { 110, "POP3" }, { 995, "POP3S" },
        { 143, "IMAP" }, { 993, "IMAPS" }, { 445, "SMB" }, { 3389, "RDP" }, { 5222, "XMPP" },
        { 1883, "MQTT" }, { 8883, "MQTT/TLS" },
    };

    private static string ProtocolName(int port) =>
        Protocols.TryGetValue(port, out var name) ? name : "TCP";

    /// <summary>
    /// Every state not listed, including the closing states, maps to the generic closing text.
    /// </summary>
    private static string StateName(uint s) => s switch
    {
        3 or 4 => "Подключение", // SYN_SENT, SYN_RCVD
        5 => "Установлено",      // ESTABLISHED
        TimeWait => ClosedText,  // TIME_WAIT
        _ => "Закрытие",
    };

    public void ClearHistory()
    {
        _map.Clear();
        _tuples.Clear();
        Entries.Clear();
        _activeCount = 0;
        // Saves the now empty log at once, so the cleared history stays cleared after a restart.
        SaveNow(false);
        RaiseUpdated();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var records = JsonSerializer.Deserialize<NetworkRecord[]>(File.ReadAllText(_path));
            if (records is null) return;
            foreach (var r in records)
            {
                var entry = new NetworkEntry
                {
                    ProcessName = r.ProcessName, Pid = r.Pid,
                    RemoteAddress = r.RemoteAddress, RemotePort = r.RemotePort,
                    Protocol = r.Protocol, IsLan = r.IsLan, IsIpv6 = r.IsIpv6,
                    FirstSeen = r.FirstSeen, LastSeen = r.LastSeen, Count = r.Count,
                    Host = r.Host, State = ClosedText,
                };
                // All restored entries start as finished; the next poll marks them active again if
                // their key reappears.
                _map[$"{r.Pid}|{r.RemoteAddress}|{r.RemotePort}"] = entry;
                Entries.Add(entry);
                if (r.Host.Length > 0) _hostCache[r.RemoteAddress] = r.Host;
            }
        }
        catch
        {
            // повреждённый файл истории не должен мешать запуску
        }
    }

    private void SaveNow(bool sync)
    {
        // The snapshot is built on the calling thread, so the background write never enumerates
        // _map while Apply changes it.
        NetworkRecord[] records = _map.Values
            .Select(e => new NetworkRecord(e.ProcessName, e.Pid, e.RemoteAddress, e.RemotePort, e.Host,
                e.Protocol, e.IsLan, e.IsIpv6, e.FirstSeen, e.LastSeen, e.Count)).ToArray();
        _dirty = false;
        _lastSave = DateTime.UtcNow;
        // Dispose passes true so the final save completes before shutdown; periodic saves run on
        // the thread pool.
        if (sync)
            Write(records);
        else
            _ = Task.Run(() => Write(records));
    }

    private void Write(NetworkRecord[] records)
    {
        // The lock serializes overlapping background and shutdown writes to the same temp and
        // target files.
        lock (_ioLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var tmp = _path + ".tmp";
                // Writing to a temp file and then moving it over the target means a failed write
                // leaves the previous history file untouched.
                File.WriteAllText(tmp, JsonSerializer.Serialize(records));
                File.Move(tmp, _path, true);
            }
            catch
            {
                _dirty = true;   // запись повторится позже
            }
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        SaveNow(true);
    }

    private sealed class TupleInfo
    {
        public TupleInfo(string entryKey, DateTime lastSeen) { EntryKey = entryKey; LastSeen = lastSeen; }
        public string EntryKey { get; }
        public DateTime LastSeen { get; set; }
    }
}
