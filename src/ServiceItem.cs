/*
 * ServiceItem holds the latest snapshot of one Windows service and raises change notifications
 * only when a value really changes, including the derived text and flag properties that depend on
 * it. NativeServiceService fills a shared struct buffer through one native call. When the call
 * returns -1, it grows the buffer to the reported size and retries. It then copies each entry into
 * a tuple, which callers pass into ServiceItem.Update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SL_SysMonitor;

public sealed class ServiceItem : INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public string DisplayName { get; private set; } = "";

    /// <summary>
    /// Each setter below compares with its backing field first, so an Update with unchanged values
    /// raises no events and a periodic refresh does not disturb bindings.
    /// </summary>
    private uint _state, _startType, _pid, _controls;

    public uint State
    {
        get => _state;
        private set
        {
            if (_state == value) return;
            _state = value;
            Raise();
            // The derived properties read State, so they must be announced here because nothing
            // else notifies for them.
            Raise(nameof(StateText));
            Raise(nameof(IsRunning));
            Raise(nameof(IsStopped));
            Raise(nameof(CanStop));
        }
    }

    public uint StartType
    {
        get => _startType;
        private set
        {
            if (_startType == value) return;
            _startType = value;
            Raise(nameof(StartTypeText));
        }
    }

    public uint Pid
    {
        get => _pid;
        private set
        {
            if (_pid == value) return;
            _pid = value;
            Raise();
        }
    }

    public uint Controls
    {
        get => _controls;
        private set
        {
            if (_controls == value) return;
            _controls = value;
            // CanStop depends on both State and Controls, so it is raised from each of their
            // setters.
            Raise(nameof(CanStop));
        }
    }

    public bool IsRunning => State == 4;   // SERVICE_RUNNING
    public bool IsStopped => State == 1;   // SERVICE_STOPPED
    /// <summary>
    /// Only bit 0x1 of Controls is tested, for example State 4 with Controls 0x5 gives true, while
    /// State 4 with Controls 0x4 or State 1 with any Controls gives false.
    /// </summary>
    public bool CanStop => State == 4 && (Controls & 0x1u) != 0; // RUNNING + stoppable

    public string StateText => State switch
    {
        1 => "Остановлена",
        2 => "Запускается",
        3 => "Останавливается",
        4 => "Выполняется",
        5 => "Возобновляется",
        6 => "Приостанавливается",
        7 => "Приостановлена",
        _ => "Неизвестно",
    };

    public string StartTypeText => StartType switch
    {
        0 => "Загрузка",
        1 => "Система",
        2 => "Автоматически",
        100 => "Автоматически (отложенный запуск)",
        3 => "Вручную",
        4 => "Отключена",
        _ => "—",
    };

    public void Update(string displayName, uint state, uint startType, uint pid, uint controls)
    {
        // DisplayName uses a plain private setter with no notification logic, so the change check
        // and Raise are done here by hand.
        if (DisplayName != displayName) { DisplayName = displayName; Raise(nameof(DisplayName)); }
        State = state;
        StartType = startType;
        Pid = pid;
        Controls = controls;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

internal static class NativeServiceService
{
    /// <summary>
    /// The buffer is static and stays at its largest size between calls, so later calls reuse it
    /// without reallocating.
    /// </summary>
    private static SlServiceInfo[] _buffer = new SlServiceInfo[512];

    /// <summary>Все службы Win32; null — диспетчер служб недоступен.</summary>
    public static unsafe List<(string Name, string DisplayName, uint State, uint StartType, uint Pid, uint Controls)>? GetServices()
    {
        int count, needed;
        // A result of -1 means the buffer was too small and `needed` gives the required count. The
        // 64 extra slots leave room for services that appear before the retry.
        while (true)
        {
            fixed (SlServiceInfo* p = _buffer)
                count = NativeMethods.sl_get_services(p, _buffer.Length, out needed);
            if (count != -1) break;
            _buffer = new SlServiceInfo[needed + 64];
        }
        // Any negative result other than -1 ends the loop and is reported as null.
        if (count < 0) return null;

        var list = new List<(string, string, uint, uint, uint, uint)>(count);
        // The buffer is pinned again to copy each name into a managed string, so the returned list
        // does not depend on the buffer that the next call overwrites.
        fixed (SlServiceInfo* p = _buffer)
            for (int i = 0; i < count; i++)
                list.Add((new string(p[i].Name), new string(p[i].DisplayName),
                          p[i].State, p[i].StartType, p[i].Pid, p[i].Controls));
        return list;
    }
}
