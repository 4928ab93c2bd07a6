/*
 * Keeps an observable list of ServiceItem objects in step with the system's service list. While
 * IsActive is true, a two-second DispatcherTimer calls RefreshAsync. RefreshAsync fetches on a
 * worker thread, then back on the dispatcher it updates existing items in place, adds new ones and
 * removes vanished ones through a name-keyed map. The default collection view filters by state and
 * search text. Each refresh or filter change reports shown and total counts through ViewChanged.
 * ControlAsync runs a native start, stop or restart and reports nonzero codes through Error.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;

namespace SL_SysMonitor;

public sealed class ServicesViewModel : IDisposable
{
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds exactly the same items as Items, keyed by service name ignoring case, and every add or
    /// remove updates both together.
    /// </summary>
    private readonly Dictionary<string, ServiceItem> _map = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _busy stops refreshes from overlapping, so a tick or control request that arrives while a
    /// fetch is running returns at once.
    /// </summary>
    private bool _busy, _active;
    private string _search = "";
    private int _filter;

    public ObservableCollection<ServiceItem> Items { get; } = new();
    public ICollectionView View { get; }

    public event Action<int, int>? ViewChanged;       // shown, total
    public event Action<string>? Error;

    public ServicesViewModel()
    {
        View = CollectionViewSource.GetDefaultView(Items);
        View.Filter = o => o is ServiceItem s && Matches(s);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    public bool IsActive
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            // Refreshes immediately on activation instead of waiting for the first two-second
            // tick.
            if (value) { _ = RefreshAsync(); _timer.Start(); }
            else _timer.Stop();
        }
    }

    public string SearchText
    {
        get => _search;
        set { _search = value ?? ""; ApplyFilter(); }
    }

    public int FilterIndex
    {
        get => _filter;
        set { _filter = value; ApplyFilter(); }
    }

    private bool Matches(ServiceItem s)
    {
        // Filter index 0 shows all services, 1 only running ones and 2 only stopped ones, and the
        // search text is applied after that.
        if (_filter == 1 && !s.IsRunning) return false;
        if (_filter == 2 && !s.IsStopped) return false;
        if (_search.Length == 0) return true;
        // Search also matches the localized state text, so typing "Выполн" lists running services.
        return s.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || s.DisplayName.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || s.StateText.Contains(_search, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyFilter()
    {
        View.Refresh();
        RaiseCount();
    }

    private void RaiseCount()
    {
        int shown = 0;
        // The filtered view exposes no count, so shown rows are counted by enumerating it.
        foreach (var _ in View) shown++;
        ViewChanged?.Invoke(shown, Items.Count);
    }

    public async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // The await resumes on the dispatcher, so Items and the view are changed only on the
            // UI thread.
            var list = await Task.Run(NativeServiceService.GetServices);
            // A null result, meaning the service manager is unavailable, keeps the current list,
            // and the finally block still clears _busy.
            if (list == null) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool structural = false;

            foreach (var (name, disp, state, start, pid, controls) in list)
            {
                seen.Add(name);
                if (_map.TryGetValue(name, out var item))
                {
                    item.Update(disp, state, start, pid, controls);
                }
                else
                {
                    item = new ServiceItem { Name = name };
                    item.Update(disp, state, start, pid, controls);
                    _map[name] = item;
                    Items.Add(item);
                    structural = true;
                }
            }

            // Remove services that disappeared from SCM.
            foreach (var key in _map.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                Items.Remove(_map[key]);
                _map.Remove(key);
                structural = true;
            }

            // In-place updates do not re-filter the view, so it is refreshed only when items were
            // added or removed, or when a state filter is active and a changed state could move an
            // item in or out.
            if (structural || _filter != 0) View.Refresh();
            RaiseCount();
        }
        finally
        {
            _busy = false;
        }
    }

    public async Task ControlAsync(ServiceItem item, int action)
    {
        // A nonzero return is treated as a Win32 error code.
        int code = await Task.Run(() => NativeMethods.sl_control_service(item.Name, action));
        if (code != 0)
            Error?.Invoke($"Не удалось выполнить операцию для службы «{item.DisplayName}»: {Describe(code)}");
        // Reflect new state promptly instead of waiting for the next 2 s tick.
        await RefreshAsync();
    }

    /// <summary>
    /// Known codes get a specific hint, for example 5 suggests running as administrator. Any other
    /// code falls back to the system message from Win32Exception.
    /// </summary>
    private static string Describe(int code) => code switch
    {
        5 =>
            "отказано в доступе (запустите программу от имени администратора).",
        1051 => "от службы зависят другие запущенные службы.",
        1053 => "служба не ответила вовремя.",
        1056 => "служба уже запущена.",
        1058 => "служба отключена.",
        1060 => "служба не существует.",
        1062 => "служба не запущена.",
        1460 => "время ожидания истекло.",
        _ => new Win32Exception(code).Message,
    };

    /// <summary>
    /// Only stops the timer, and the Tick handler stays attached.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
