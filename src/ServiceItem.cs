using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SL_SysMonitor;

public sealed class ServiceItem : INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public string DisplayName { get; private set; } = "";

    private uint _state, _startType, _pid, _controls;

    public uint State
    {
        get => _state;
        private set
        {
            if (_state == value) return;
            _state = value;
            Raise();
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
            Raise(nameof(CanStop));
        }
    }

    public bool IsRunning => State == 4;   // SERVICE_RUNNING
    public bool IsStopped => State == 1;   // SERVICE_STOPPED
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
    private static SlServiceInfo[] _buffer = new SlServiceInfo[512];
}
