namespace SL_SysMonitor;

/// <summary>Версии Windows, для которых подходит твик.</summary>
[Flags]
public enum OsMask
{
    Win7 = 1,
    Win8 = 2,
    Win10 = 4,
    Win11 = 8,
    All = Win7 | Win8 | Win10 | Win11,
}
