/*
 * Builds the process list from one native snapshot. Each process's CPU share comes from the growth
 * in its kernel plus user time since the previous call. The previous times and timestamp are kept
 * in static fields shared by all callers.
 */
using System.Diagnostics;

namespace SL_SysMonitor;

/// <summary>Снимок процессов для вкладки «Процессы»: одним вызовом, без открытия процессов.</summary>
internal static class NativeProcessService
{
    // время ЦП (100 нс) каждого процесса на прошлом вызове; ключ — PID и время создания
    private static Dictionary<(uint Pid, long Created), long> _previous = new();
    private static long _previousStamp;

    public static List<ProcessSnapshot> GetProcesses()
    {
        long stamp = Stopwatch.GetTimestamp();
        double elapsed = _previousStamp == 0 ? 0
            : Stopwatch.GetElapsedTime(_previousStamp, stamp).Ticks * (double)Environment.ProcessorCount;
        var current = new Dictionary<(uint, long), long>();
        var list = new List<ProcessSnapshot>();

        foreach (var (p, name) in NativeMethods.QueryProcesses())
        {
            uint pid = (uint)p.UniqueProcessId;
            if (pid == 0) continue;   // System Idle Process
            long cpuTime = p.KernelTime + p.UserTime;
            // Create time is part of the key, so a reused PID does not inherit the old process's
            // CPU time.
            var key = (pid, p.CreateTime);
            current[key] = cpuTime;
            // Example: 2 cores over 1 s give an elapsed of 20,000,000 ticks. A process that used
            // 5,000,000 ticks shows 25. New processes show 0.
            double cpu = elapsed > 0 && _previous.TryGetValue(key, out var before)
                ? Math.Clamp((cpuTime - before) / elapsed * 100.0, 0, 100) : 0;
            list.Add(new ProcessSnapshot(pid, (uint)p.InheritedFromUniqueProcessId, p.NumberOfThreads,
                p.WorkingSetSize / 1048576.0, p.PrivatePageCount / 1048576.0,
                cpu, (ulong)p.CreateTime, name));
        }

        // Replaces the map, which drops entries for processes that have exited.
        _previous = current;
        _previousStamp = stamp;
        return list;
    }
}
