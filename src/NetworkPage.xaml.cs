/*
 * Binds the network tab's controls to the NetworkViewModel passed to Attach. Search text, filter
 * choice, host resolution and log clearing are pushed into it, and its Updated event rewrites the
 * counter line.
 */
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

public partial class NetworkPage : UserControl
{
    private NetworkViewModel? _vm;

    public NetworkPage() => InitializeComponent();

    public void Attach(NetworkViewModel vm)
    {
        _vm = vm;
        Table.ItemsSource = vm.View;
        // Shows the full count when nothing is filtered out, and the shown and total counts
        // otherwise.
        vm.Updated += (shown, total, active) => CountText.Text =
            (shown == total ? $"Записей: {total}" : $"Показано {shown} из {total}") + $", активных соединений: {active}";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Handlers do nothing until Attach has set _vm.
        if (_vm != null) _vm.SearchText = SearchBox.Text;
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // The filter index comes from the RadioButton's Tag. A tag that is not a number is
        // ignored.
        if (sender is RadioButton rb && rb.Tag is string tag && int.TryParse(tag, out var idx))
            _vm.FilterIndex = idx;
    }

    private void Resolve_Changed(object sender, RoutedEventArgs e)
    {
        if (_vm != null) _vm.ResolveHosts = ResolveBox.IsChecked == true;
    }

    // Очищается только журнал программы, система не меняется — DemoGuard не нужен.
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // ClearHistory runs only when the confirmation dialog returns true.
        if (_vm != null && Dialog.Show(Window.GetWindow(this), "Очистить журнал соединений?", "Сеть", true, false))
            _vm.ClearHistory();
    }
}
