/*
 * Code-behind that binds the services table to a ServicesViewModel. Attach must run first, because
 * the search, filter and menu handlers do nothing while the stored model is null. Right-click
 * selects the row under the pointer, double-click opens a details window, and menu commands pass a
 * demo check before asking the model to start, stop or restart the selected service.
 */
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

public partial class ServicesPage : UserControl
{
    private ServicesViewModel? _vm;

    public ServicesPage() => InitializeComponent();

    public void Attach(ServicesViewModel vm)
    {
        _vm = vm;
        Table.ItemsSource = vm.View;
        // For example, 12 rows shown out of 240 gives "Показано 12 из 240", while an unfiltered
        // view shows just the total.
        vm.ViewChanged += (shown, total) => CountText.Text = shown == total ? $"Служб: {total}" : $"Показано {shown} из {total}";
        vm.Error += msg => Dialog.Show(Window.GetWindow(this), msg, "Службы", false, false);
    }

    private ServiceItem? Selected => Table.SelectedItem as ServiceItem;

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_vm != null) _vm.SearchText = SearchBox.Text;
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Each filter RadioButton carries its index as a string Tag, and a missing or non-numeric
        // tag leaves the filter unchanged.
        if (sender is RadioButton rb && rb.Tag is string tag && int.TryParse(tag, out var idx))
            _vm.FilterIndex = idx;
    }

    // Right-click selects the row under the cursor (and opens the context menu).
    private void Table_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DependencyObject? d = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the clicked element to its row. A click on a header or
        // empty space reaches null instead.
        while (d != null && d is not DataGridRow)
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        if (d is DataGridRow row)
        {
            row.IsSelected = true;
            row.Focus();
        }
        else
        {
            Table.UnselectAll();
        }
    }

    private void Table_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DependencyObject? d = e.OriginalSource as DependencyObject;
        while (d != null && d is not DataGridRow)
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        // Returns unless the click landed on a row whose item is a ServiceItem.
        if (d is not DataGridRow { Item: ServiceItem item }) return;

        var (props, err) = ServiceDetailsService.Get(item.Name);
        var owner = Window.GetWindow(this);
        if (props == null)
        {
            Dialog.Show(owner,
                "Не удалось получить сведения о службе: " + new System.ComponentModel.Win32Exception(err).Message,
                "Службы", false, false);
            return;
        }
        var win = new ServiceDetailsWindow(item, props) { Owner = owner };
        win.ShowDialog();
    }

    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        var s = Selected;
        // These mirror the item's flags: Start needs a stopped service, while Stop and Restart
        // both need a running service that accepts stop.
        StartItem.IsEnabled = s != null && s.IsStopped;
        StopItem.IsEnabled = s != null && s.CanStop;
        RestartItem.IsEnabled = s != null && s.CanStop;
    }

    /// <summary>
    /// The action numbers 0, 1 and 2 are passed unchanged to the native control call as start, stop
    /// and restart.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e) => await Run(0);
    private async void Stop_Click(object sender, RoutedEventArgs e) => await Run(1);
    private async void Restart_Click(object sender, RoutedEventArgs e) => await Run(2);

    private async System.Threading.Tasks.Task Run(int action)
    {
        // The selection is read into `item` before any await, so a later change of selection does
        // not redirect the command.
        if (_vm == null || Selected is not { } item) return;
        if (DemoGuard.Blocked(Window.GetWindow(this))) return;
        await _vm.ControlAsync(item, action);
    }
}
