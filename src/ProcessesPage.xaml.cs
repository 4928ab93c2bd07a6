/*
 * Binds the processes tab to a ProcessesViewModel: table items, sort requests, search text and
 * filter all go through it. Killing a process first passes the demo check and a confirmation
 * dialog, then awaits KillAsync and shows any error text it returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

public partial class ProcessesPage : UserControl
{
    private ProcessesViewModel? _vm;

    public ProcessesPage() => InitializeComponent();

    public void Attach(ProcessesViewModel vm)
    {
        _vm = vm;
        Table.ItemsSource = vm.Items;
        Table.SortRequested += vm.SetSort;
        // Kill stays disabled while no process is selected.
        Table.SelectedProcessChanged += () => KillButton.IsEnabled = Table.SelectedProcess != null;
        vm.ViewChanged += (shown, total) => CountText.Text = shown == total ? $"Процессов: {total}" : $"Показано {shown} из {total}";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_vm != null) _vm.SearchText = SearchBox.Text;
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        if (sender is RadioButton rb && rb.Tag is string tag && int.TryParse(tag, out var idx))
            _vm.FilterIndex = idx;
    }

    private async void Kill_Click(object sender, RoutedEventArgs e)
    {
        // The selected item is captured before any dialog opens, so the process that was confirmed
        // is the one killed.
        if (_vm == null || Table.SelectedProcess is not { } item) return;
        var owner = Window.GetWindow(this);
        // The demo check comes before the confirmation, so a blocked user never sees that dialog.
        if (DemoGuard.Blocked(owner)) return;
        if (!Dialog.Show(owner, $"Завершить процесс «{item.Name}» (PID {item.Pid})? Несохранённые данные будут потеряны.",
                         "Процессы", true, true))
            return;

        // A null result means success. Any other value is a message shown to the user.
        var error = await _vm.KillAsync(item);
        if (error != null) Dialog.Show(owner, error, "Процессы", false, false);
    }
}
