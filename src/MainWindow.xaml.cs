/*
 * Hosts the tab pages and binds each one to its own view model or monitor, all created together
 * with the window. The status bar shows the OS, admin rights and the license or demo end date. Tab
 * switches toggle the IsActive flags, and closing the window disposes all four objects.
 */
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

public partial class MainWindow : Window
{
    private readonly ProcessesViewModel _processes = new();
    private readonly ServicesViewModel _services = new();
    private readonly NetworkViewModel _network = new();
    private readonly GpuMonitor _gpu = new();

    public MainWindow(LicenseManager license)
    {
        InitializeComponent();
        ProcessesView.Attach(_processes);
        ServicesView.Attach(_services);
        NetworkView.Attach(_network);
        GpuView.Attach(_gpu);

        // Demo mode with a known end shows that end date. Otherwise the license expiry is shown,
        // which prints as empty text when ExpiresUtc is null.
        var state = LicenseManager.IsDemoMode && LicenseManager.DemoEndsUtc is { } demoEnds
            ? $"Демо-режим до {demoEnds.ToLocalTime():dd.MM.yyyy HH:mm}"
            : $"Лицензия до {license.ExpiresUtc?.ToLocalTime():dd.MM.yyyy HH:mm}";
        StatusText.Text = $"{OsInfo.Name} · {(OsInfo.IsAdmin ? "администратор" : "без прав администратора")} · {state}";
    }

    // Таймеры вкладок работают, только пока вкладка видна.
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _processes.IsActive = ProcessesTab.IsSelected;
        _services.IsActive = ServicesTab.IsSelected;
        _gpu.IsActive = GpuTab.IsSelected;
    }

    protected override void OnClosed(EventArgs e)
    {
        _processes.Dispose();
        _services.Dispose();
        _network.Dispose();   // сохраняет журнал соединений
        _gpu.Dispose();
        base.OnClosed(e);
    }
}
