/*
 * Shows the startup entries and rereads them each time the page becomes visible. Recommendations
 * are computed from the list currently shown. Removing an entry requires the demo check and a
 * confirmation, and the list is reloaded afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

public partial class StartupPage : UserControl
{
    private List<StartupItem> _items = new();

    public StartupPage() => InitializeComponent();

    // Список читается заново при каждом показе вкладки.
    private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible) Reload();
    }

    private void Reload()
    {
        // Replacing _items keeps the recommendations based on the same list the table shows.
        _items = StartupManager.GetItems();
        Table.ItemsSource = _items;
    }

    private void Recommendations_Click(object sender, RoutedEventArgs e)
    {
        var result = StartupManager.GetRecommendations(_items);
        // An empty result gets a fixed message, and otherwise each item goes on its own "Name —
        // Reason" line.
        var text = result.Count == 0
            ? "Рекомендаций нет: в автозагрузке нет известных тяжёлых программ."
            : string.Join("\n", result.Select(i => $"{i.Name} — {i.Reason}"));
        Dialog.Show(Window.GetWindow(this), text, "Рекомендации");
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row is selected.
        if (Table.SelectedItem is not StartupItem item) return;
        var owner = Window.GetWindow(this);
        if (DemoGuard.Blocked(owner)) return;
        if (!Dialog.Show(owner, $"Удалить «{item.Name}» из автозагрузки ({item.Location})?", "Автозагрузка", true, true))
            return;

        var error = StartupManager.Remove(item);
        if (error != null) Dialog.Show(owner, error, "Автозагрузка");
        // Reloads even after an error, so the table matches what GetItems reports now.
        Reload();
    }
}
