/*
 * Tracks GPU memory use. Adapters are read from the registry once, in the constructor, and a PDH
 * query is opened over the Dedicated Usage and Shared Usage counters of each adapter instance.
 * While IsActive is true, a one-second dispatcher timer polls the counters, appends percentages to
 * two histories of up to 60 entries and raises Updated. Because the timer is a DispatcherTimer,
 * Poll and the Updated handlers run on the dispatcher thread. GpuChart draws such histories as two
 * filled lines, with the newest sample at the right edge. Dispose stops the timer and closes the
 * query.
 */
namespace SL_SysMonitor;

using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

/// One display adapter as read from the registry.
public sealed record GpuAdapterInfo(string Name, string Vendor, string DriverVersion,
    string DriverDate, string Chip, string Dac, string DeviceId, ulong DedicatedBytes);

// ============================================================
//  GpuChart — рисует в OnRender две линии,
//  шкала 0–100 % (dedicated и total независимо).
// ============================================================
public sealed class GpuChart : FrameworkElement
{
    private static readonly Color DedicatedColor = (Color)ColorConverter.ConvertFromString("#00D4FF")!;
    private static readonly Color TotalColor = (Color)ColorConverter.ConvertFromString("#FFB300")!;

    /// Colors of the two lines — the chart's legend reuses the same values.
    public static Color DedicatedLineColor => DedicatedColor;
    public static Color TotalLineColor => TotalColor;
    /// <summary>
    /// Frozen once and shared by every render, since a frozen pen can no longer change.
    /// </summary>
    private static readonly Pen GridPen = MakeGrid();

    private static Pen MakeGrid()
    {
        var b = new SolidColorBrush(Color.FromArgb(64, 138, 151, 173));
        b.Freeze();
        var p = new Pen(b, 1);
        p.Freeze();
        return p;
    }

    private IReadOnlyList<double>? _dedicated;
    private IReadOnlyList<double>? _total;

    /// <summary>
    /// Keeps the caller's lists by reference. Call it again after they change to schedule a redraw.
    /// </summary>
    public void SetValues(IReadOnlyList<double> dedicated, IReadOnlyList<double> total)
    {
        _dedicated = dedicated;
        _total = total;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 2 || h < 2) return;

        // Fills the whole area so the element is hit-testable even where no line is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        for (int i = 1; i < 4; i++) // сетка: 25/50/75 %
        {
            // The +0.5 puts a one-pixel line on a pixel center so it stays sharp; for h = 100 and
            // i = 1, y = 25.5.
            double y = Math.Round(h * i / 4.0) + 0.5;
            dc.DrawLine(GridPen, new Point(0, y), new Point(w, y));
        }

        // Total is drawn first so the dedicated line lies on top of it.
        Draw(dc, _total, TotalColor, w, h);
        Draw(dc, _dedicated, DedicatedColor, w, h);
    }

    private static void Draw(DrawingContext dc, IReadOnlyList<double>? values, Color color, double w, double h)
    {
        if (values is null || values.Count == 0) return;

        const int cap = GpuMonitor.HistoryLength; // 60
        // For cap = 60, w = 590 and 20 values: count = 20, skip = 0, step = 10, first = 40, so
        // points run from x = 400 to x = 590. With 75 values, skip = 15 and only the newest 60 are
        // drawn.
        int count = Math.Min(values.Count, cap);
        int skip = values.Count - count;
        double step = w / (cap - 1);
        int first = cap - count;

        // Maps 100 % to y = 1.5 and 0 % to h − 1.5, keeping the 2-pixel stroke inside the bounds;
        // out-of-range values are clamped first.
        Point At(int i) => new((first + i) * step,
            1.5 + (h - 3.0) * (1.0 - Math.Clamp(values[skip + i], 0, 100) / 100.0));

        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            g.BeginFigure(At(0), false, false);
            for (int i = 1; i < count; i++) g.LineTo(At(i), true, true);
        }
        line.Freeze();

        // A single value yields a one-point figure with no visible stroke, and the fill is
        // skipped.
        if (count > 1)
        {
            var fill = new StreamGeometry();
            using (var g = fill.Open())
            {
                var p0 = At(0);
                // The fill is a closed polygon: up from the baseline under the first point,
                // through every point, then down to the baseline; its segments have no stroke.
                g.BeginFigure(new Point(p0.X, h), true, true);
                g.LineTo(p0, false, false);
                for (int i = 1; i < count; i++) g.LineTo(At(i), false, false);
                g.LineTo(new Point(At(count - 1).X, h), false, false);
            }
            fill.Freeze();
            var fillBrush = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B));
            fillBrush.Freeze();
            dc.DrawGeometry(fillBrush, null, fill);
        }

        var stroke = new SolidColorBrush(color);
        stroke.Freeze();
        var pen = new Pen(stroke, 2) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        dc.DrawGeometry(null, pen, line);
    }
}

// ============================================================
//  Pdh — атрибутивный P/Invoke к pdh.dll (.NET не обёртывает PDH).
//  Используются только счётчики «GPU Adapter Memory».
// ============================================================
internal static class Pdh
{
    /// <summary>
    /// Asks PDH for the value as a 64-bit integer, which is the only union member FmtValue
    /// declares.
    /// </summary>
    public const uint FmtLarge = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FmtValue
    {
        public uint Status;
        public long Value;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhOpenQuery(string? source, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhExpandWildCardPathW(string? source, string wildcard,
        [Out] char[]? buffer, ref int size, uint flags);

    [DllImport("pdh.dll")]
    public static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    public static extern uint PdhGetFormattedCounterValue(nint counter, uint format,
        out uint type, out FmtValue value);

    [DllImport("pdh.dll")]
    public static extern uint PdhCloseQuery(nint query);

    /// All real counter paths for the wildcard (PDH returns a double NUL-terminated
    /// list; the first call only queries the buffer size).
    public static List<string> Expand(string wildcard)
    {
        var list = new List<string>();
        int size = 0;
        // The first call passes no buffer and only reports the required size in characters.
        PdhExpandWildCardPathW(null, wildcard, null, ref size, 0);
        if (size <= 0) return list;

        var buf = new char[size];
        // A non-zero status on the second call yields an empty list, and the caller then adds no
        // counters.
        if (PdhExpandWildCardPathW(null, wildcard, buf, ref size, 0) != 0) return list;
        foreach (var s in new string(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries))
            list.Add(s);
        return list;
    }
}

// ============================================================
//  GpuMonitor — активен только когда видим вкладкой «GPU»
//  (IsActive): таймер и PDH не тратят ресурсы, пока вкладка скрыта.
// ============================================================
public sealed class GpuMonitor : IDisposable
{
    /// <summary>
    /// Also sets GpuChart's horizontal scale, so a full history spans the chart's whole width.
    /// </summary>
    public const int HistoryLength = 60;

    private readonly DispatcherTimer _timer;
    private nint _query;
    private readonly List<nint> _dedicated = new();
    private readonly List<nint> _shared = new();
    private bool _active;

    public GpuMonitor()
    {
        Adapters = ReadAdapters();
        // Uses the largest single adapter's memory, while DedicatedUsed sums every counter
        // instance.
        DedicatedTotal = Adapters.Count > 0 ? Adapters.Max(a => a.DedicatedBytes) : 0;
        // The shared pool is taken as half of the memory the GC reports as available.
        SharedTotal = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2;

        OpenCounters();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Poll();
    }

    public IReadOnlyList<GpuAdapterInfo> Adapters { get; }
    public ulong DedicatedTotal { get; }
    public ulong SharedTotal { get; }
    public ulong TotalMemory => DedicatedTotal + SharedTotal;

    public ulong DedicatedUsed { get; private set; }
    public ulong SharedUsed { get; private set; }

    public List<double> DedicatedHistory { get; } = new();
    public List<double> TotalHistory { get; } = new();

    public event Action? Updated;

    public bool CountersAvailable => _query != nint.Zero;

    public bool IsActive
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            if (value) { _timer.Start(); Poll(); }
            else _timer.Stop();
        }
    }

    private void OpenCounters()
    {
        try
        {
            // A zero handle is what Poll, CountersAvailable and Dispose read as "no counters".
            if (Pdh.PdhOpenQuery(null, nint.Zero, out _query) != 0)
            {
                _query = nint.Zero;
                return;
            }

            // Each adapter instance gets its own counter; paths that fail to add are skipped.
            foreach (var path in Pdh.Expand(@"\GPU Adapter Memory(*)\Dedicated Usage"))
                if (Pdh.PdhAddEnglishCounterW(_query, path, nint.Zero, out var c) == 0)
                    _dedicated.Add(c);
            foreach (var path in Pdh.Expand(@"\GPU Adapter Memory(*)\Shared Usage"))
                if (Pdh.PdhAddEnglishCounterW(_query, path, nint.Zero, out var c) == 0)
                    _shared.Add(c);

            Pdh.PdhCollectQueryData(_query); // первый сбор — база для счётчиков-дельт
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _query = nint.Zero;
        }
    }

    private static ulong Sum(List<nint> counters)
    {
        ulong total = 0;
        foreach (var c in counters)
        {
            // Failed reads and values of zero or less add nothing.
            if (Pdh.PdhGetFormattedCounterValue(c, Pdh.FmtLarge, out _, out var val) == 0
                && val.Value > 0)
                total += (ulong)val.Value; // сумма по всем инстансам счётчика
        }
        return total;
    }

    private void Poll()
    {
        if (_query == nint.Zero) return;
        // If collection fails, the previous values and histories stay as they were and Updated is
        // not raised.
        if (Pdh.PdhCollectQueryData(_query) != 0) return;

        DedicatedUsed = Sum(_dedicated);
        SharedUsed = Sum(_shared);

        // Max(1, …) avoids division by zero when no total is known. For 2 GiB used out of 8 GiB,
        // the value is 25. Push clamps it, so usage summed over several adapters above the largest
        // one's size shows as 100.
        Push(DedicatedHistory, DedicatedUsed / Math.Max(1, (double)DedicatedTotal) * 100);
        Push(TotalHistory, (DedicatedUsed + SharedUsed) / Math.Max(1, (double)TotalMemory) * 100);
        Updated?.Invoke();
    }

    private static void Push(List<double> list, double v)
    {
        list.Add(Math.Clamp(v, 0, 100));
        // Drops the oldest sample, so each list holds at most HistoryLength entries.
        if (list.Count > HistoryLength) list.RemoveAt(0);
    }

    private static List<GpuAdapterInfo> ReadAdapters()
    {
        var list = new List<GpuAdapterInfo>();
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\" +
                @"{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (classKey is null) return list;

            foreach (var sub in classKey.GetSubKeyNames())
            {
                using var k = classKey.OpenSubKey(sub);
                // Subkeys without a string DriverDesc are skipped.
                if (k?.GetValue("DriverDesc") is not string name) continue;

                // qwMemorySize точнее MemorySize (у части адаптеров 32-бит урезан)
                ulong mem = k.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long l => (ulong)l,
                    int i => (uint)i,
                    byte[] b when b.Length >= 8 => BitConverter.ToUInt64(b, 0),
                    byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                    _ => 0UL
                };
                // Falls back to the 32-bit value only when the 64-bit one is absent or zero.
                if (mem == 0)
                    if (k.GetValue("HardwareInformation.MemorySize") is byte[] b4 && b4.Length >= 4)
                        mem = BitConverter.ToUInt32(b4, 0);

                // Missing string values become "—".
                list.Add(new GpuAdapterInfo(name,
                    k.GetValue("ProviderName") as string ?? "—",
                    k.GetValue("DriverVersion") as string ?? "—",
                    k.GetValue("DriverDate") as string ?? "—",
                    Text(k.GetValue("HardwareInformation.ChipType")),
                    Text(k.GetValue("HardwareInformation.DACType")),
                    k.GetValue("MatchingDeviceId") as string ?? "—",
                    mem));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
        }
        return list;
    }

    /// <summary>
    /// Binary values are decoded as UTF-16 with trailing NULs trimmed; empty results become "—".
    /// </summary>
    private static string Text(object? v) => v switch
    {
        string s when s.Length > 0 => s,
        byte[] b => Encoding.Unicode.GetString(b).TrimEnd('\0') is { Length: > 0 } s ? s : "—",
        _ => "—"
    };

    /// <summary>
    /// A second call skips PdhCloseQuery because _query is already zero; Updated subscribers are
    /// not removed.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        if (_query != nint.Zero)
        {
            Pdh.PdhCloseQuery(_query);
            _query = nint.Zero;
        }
    }
}
