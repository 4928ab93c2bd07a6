using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SL_SysMonitor;

/// <summary>
/// Rows are keyed by Pid in _map, so a process that survives between polls keeps the same
/// ProcessItem object.
/// </summary>
public sealed class ProcessesViewModel : IDisposable
{
    public ObservableCollection<ProcessItem> Items { get; } = new();

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// _busy stops polls from overlapping, because the timer tick, IsActive and KillAsync can each
    /// start UpdateAsync while an earlier call is still awaiting.
    /// </summary>
    private bool _busy, _active;
    private string _sortMember = "Name";
    private bool _sortDescending;
    private string _search = "";
    private int _filterIndex;
    /// <summary>
    /// Holds every process from the last poll, while Items holds only the rows that pass the filter
    /// and search.
    /// </summary>
    private readonly Dictionary<uint, ProcessItem> _map = new();

    public ProcessesViewModel()
    {
        // For example, 17179869184 bytes gives 16384 MB.
        TotalMemoryMb = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes
                      / (1024.0 * 1024.0);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += async (_, _) => await UpdateAsync();
    }

    /// <summary>Общий объём оперативной памяти, от которого считается % памяти.</summary>
    public double TotalMemoryMb { get; }

    public bool IsActive
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            // Polls at once, so the table does not stay empty until the first 2-second tick.
            if (value) { _timer.Start(); _ = UpdateAsync(); }
            else _timer.Stop();
        }
    }

    private async Task UpdateAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var list = await Task.Run(NativeProcessService.GetProcesses);
            // The view may have been deactivated during the background read, and a result that
            // arrives late is dropped.
            if (!_active) return;
            Apply(list);
        }
        catch (Exception) { }
        finally { _busy = false; }
    }

    /// <summary>
    /// Обновляет коллекцию на месте: процессы, оставшиеся с прошлого
    /// опроса, остаются теми же объектами, новые добавляются, исчезнувшие
    /// удаляются — плавнее и с меньшим объёмом работы для таблицы.
    /// </summary>
    private void Apply(List<ProcessSnapshot> list)
    {
        var alive = new HashSet<uint>();
        foreach (var p in list)
        {
            alive.Add(p.Pid);
            // Name is set only when the row is created. Later polls for the same Pid update the
            // other fields only.
            if (!_map.TryGetValue(p.Pid, out var row))
            {
                row = new ProcessItem(p.Pid, p.Name);
                _map[p.Pid] = row;
            }
            row.ParentPid = p.ParentPid;
            row.CreationTime = p.CreationTime;
            row.Cpu = Math.Round(p.Cpu, 1);
            row.MemoryMb = Math.Round(p.WorkingSetMb, 1);
            // This value is not rounded. For example, 512 MB of 16384 MB gives 3.125.
            row.MemoryPercent = TotalMemoryMb > 0
                ? p.WorkingSetMb / TotalMemoryMb * 100.0 : 0;
            row.PrivateMb = Math.Round(p.PrivateMb, 1);
            row.Threads = p.Threads;
        }

        // ToList copies the keys first, because removing from the dictionary while enumerating
        // Keys would throw.
        foreach (var gone in _map.Keys.Where(k => !alive.Contains(k)).ToList())
            _map.Remove(gone);

        Rebuild();
    }

    /// <summary>
    /// Число видимых строк и всего процессов — для подсказки, что
    /// показан не весь список (фильтр, поиск).
    /// </summary>
    public event Action<int, int>? ViewChanged;

    public string SearchText
    {
        get => _search;
        set
        {
            if (_search == value) return;
            _search = value;
            Rebuild();
        }
    }

    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            if (_filterIndex == value) return;
            _filterIndex = value;
            Rebuild();
        }
    }

    private bool Matches(ProcessItem p)
    {
        switch (_filterIndex)
        {
            // The thresholds apply to the rounded values, and any other index filters nothing.
            case 1: if (p.Cpu <= 5) return false; break;
            case 2: if (p.MemoryMb <= 500) return false; break;
        }
        // The Pid matches as a substring, so "12" also finds 312 and 1205.
        var q = _search.Trim();
        return q.Length == 0
            || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || p.Pid.ToString().Contains(q, StringComparison.Ordinal);
    }

    /// <returns>null при успехе, иначе текст ошибки для пользователя.</returns>
    public async Task<string?> KillAsync(ProcessItem item)
    {
        // A return of 0 means success and 5 is reported as access denied. Other codes are shown as
        // they are.
        int rc = await Task.Run(() => NativeMethods.sl_kill_process(item.Pid));
        switch (rc)
        {
            case 0:
                // дать системе убрать процесс и обновить список
                await Task.Delay(300);
                // If a poll is already running, this call returns at once, and the removal shows
                // on the next tick.
                _ = UpdateAsync();
                return null;
            case 5:
                return "Отказано в доступе. Для этого процесса нужны "
                     + "права администратора или он защищён системой.";
            default:
                return $"Не удалось завершить процесс (код ошибки {rc}).";
        }
    }

    /// <summary>
    /// Сохраняет текущую сортировку выбранного столбца: сортировка
    /// делается внутри модели, чтобы применяться на каждом обновлении
    /// списка, а не разово при клике по заголовку.
    /// </summary>
    public void SetSort(string member, bool descending)
    {
        _sortMember = member;
        _sortDescending = descending;
        Rebuild();
    }

    private int CompareItems(ProcessItem a, ProcessItem b)
    {
        int c = _sortMember switch
        {
            "Pid" => a.Pid.CompareTo(b.Pid),
            "Cpu" => a.Cpu.CompareTo(b.Cpu),
            "MemoryMb" => a.MemoryMb.CompareTo(b.MemoryMb),
            "PrivateMb" => a.PrivateMb.CompareTo(b.PrivateMb),
            "Threads" => a.Threads.CompareTo(b.Threads),
            "ParentPid" => a.ParentPid.CompareTo(b.ParentPid),
            _ => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
        };
        // The sort is reversed before the tie-break, so equal values stay in ascending Pid order
        // in both directions.
        if (_sortDescending) c = -c;
        // устойчивый порядок при равных значениях — иначе строки
        // "прыгают" между соседями при каждом обновлении
        return c != 0 ? c : a.Pid.CompareTo(b.Pid);
    }

    /// <summary>
    /// Список обновляется на месте (<see cref="Sync"/>), а не пересоздаётся
    /// целиком: выделение строки, её положение и прокрутка таблицы
    /// не сбрасываются при каждом обновлении раз в 2 секунды.
    /// </summary>
    private void Rebuild()
    {
        // Runs on every filter, search or sort change, so the table updates without waiting for
        // the next poll.
        var result = _map.Values.Where(Matches).ToList();
        result.Sort(CompareItems);
        Sync(Items, result);
        ViewChanged?.Invoke(result.Count, _map.Count);
    }

    /// <summary>
    /// Приводит <paramref name="target"/> к виду <paramref name="desired"/>
    /// поэлементно: недостающие элементы вставляются, лишние удаляются,
    /// существующие переставляются на нужные места. Это сохраняет
    /// выделение и прокрутку в таблице, в отличие от полной перезаписи.
    /// </summary>
    private static void Sync(ObservableCollection<ProcessItem> target,
                             List<ProcessItem> desired)
    {
        for (int i = 0; i < desired.Count; i++)
        {
            // Rule: when step i ends, target[0..i] equals desired[0..i]. So the search starts at i
            // + 1, and rows not in desired end up past desired.Count.
            if (i < target.Count && ReferenceEquals(target[i], desired[i]))
                continue;
            int existing = -1;
            for (int j = i + 1; j < target.Count; j++)
                if (ReferenceEquals(target[j], desired[i])) { existing = j; break; }
            if (existing >= 0)
                target.Move(existing, i);
            else
                target.Insert(i, desired[i]);
        }
        while (target.Count > desired.Count)
            target.RemoveAt(target.Count - 1);
    }

    public void Dispose() => _timer.Stop();
}

/// <summary>Таблица процессов с сортировкой по клику на заголовок.</summary>
public partial class ProcessTable : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource), typeof(System.Collections.IEnumerable),
            typeof(ProcessTable),
            new PropertyMetadata(null, (d, e) =>
                ((ProcessTable)d).Table.ItemsSource =
                    (System.Collections.IEnumerable?)e.NewValue));

    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>Запрошена сортировка: столбец (по свойству модели) и порядок.</summary>
    public event Action<string, bool>? SortRequested;

    public event Action? SelectedProcessChanged;

    public ProcessItem? SelectedProcess => Table.SelectedItem as ProcessItem;

    public ProcessTable()
    {
        InitializeComponent();
        Table.SelectionChanged += (_, _) => SelectedProcessChanged?.Invoke();
    }

    private void Table_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // сортировка убрана из DataGrid: применяется внутри модели
        e.Handled = true;

        var col = e.Column;
        // A first click on a column sorts ascending (SortDirection starts null), and each later
        // click flips the order.
        var dir = col.SortDirection == ListSortDirection.Ascending
                  ? ListSortDirection.Descending : ListSortDirection.Ascending;
        // Only the active column keeps a sort arrow.
        foreach (var c in Table.Columns)
            c.SortDirection = null;
        col.SortDirection = dir;

        if (!string.IsNullOrEmpty(col.SortMemberPath))
            SortRequested?.Invoke(col.SortMemberPath,
                                  dir == ListSortDirection.Descending);
    }
}
