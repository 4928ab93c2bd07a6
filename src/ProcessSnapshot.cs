/*
 * Immutable record carrying one process's identifiers, thread count, memory figures, CPU value,
 * creation time and name.
 */
namespace SL_SysMonitor;

internal sealed record ProcessSnapshot(uint Pid, uint ParentPid, uint Threads,
                                       double WorkingSetMb, double PrivateMb,
                                       double Cpu, ulong CreationTime,
                                       string Name);
