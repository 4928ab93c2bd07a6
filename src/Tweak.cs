using Microsoft.Win32;

namespace SL_SysMonitor;

/// <summary>Запись в реестре: значение «включения» и следующее за ней значение «выключения».</summary>
public sealed record RegOp(RegistryHive Hive, string Path, string Name, object On, object Off,
    RegistryValueKind Kind = RegistryValueKind.DWord);

/// <summary>Один твик интерфейса. Apply/Undo возвращают (успех, сообщение для журнала).</summary>
public sealed class Tweak
{
    /// <summary>
    /// The required members must be set in the initializer, or the code does not compile.
    /// </summary>
    public required string Category { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    /// <summary>Требует прав администратора.</summary>
    public bool Admin { get; init; }
    /// <summary>Перед применением спрашивается подтверждение, строка сообщения.</summary>
    public string? Confirm { get; init; }
    /// <summary>
    /// Without an explicit mask, the tweak is offered on every OS version.
    /// </summary>
    public OsMask Os { get; init; } = OsMask.All;

    /// <summary>Применить. (ok, log).</summary>
    public required Func<(bool ok, string log)> Apply { get; init; }
    /// <summary>Откатить. null — откат невозможен.</summary>
    public Func<(bool ok, string log)>? Undo { get; init; }
    /// <summary>Текущее фактическое состояние из системы.</summary>
    public Func<bool>? IsApplied { get; init; }
}
