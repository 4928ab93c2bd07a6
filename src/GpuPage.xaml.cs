/*
 * Shows the GPU memory page: the adapter details as static text, plus a live chart and memory
 * figures fed by a GpuMonitor. Attach wires the page to the monitor once and builds the details
 * text. It then decides whether the chart can run. Only then does it subscribe Refresh to the
 * monitor's Updated event. Refresh relies on that decision: once the "unavailable" message is
 * shown, the chart and values are left empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

public partial class GpuPage : UserControl
{
    private GpuMonitor? _gpu;

    public GpuPage()
    {
        InitializeComponent();
        ChartTitle.Text = "Память GPU";
        DetailsTitle.Text = "Графическая система";
        ChartNote.Text = "60 секунд, % от своего объёма: выделенная — от выделенной памяти, общая — от выделенной + общей";
        // Both legend texts take their colours from GpuChart's line colours, so each legend
        // matches its curve.
        DedicatedLegend.Foreground = new System.Windows.Media.SolidColorBrush(GpuChart.DedicatedLineColor);
        TotalLegend.Foreground = new System.Windows.Media.SolidColorBrush(GpuChart.TotalLineColor);
    }

    /// <summary>
    /// Order matters. UpdateAvailability must run before the first Refresh, because Refresh reads
    /// UnavailableText.Visibility to decide whether to draw anything.
    /// </summary>
    public void Attach(GpuMonitor gpu)
    {
        _gpu = gpu;
        BuildDetails();
        UpdateAvailability();
        gpu.Updated += Refresh;
        Refresh();
    }

    /// <summary>
    /// True for Windows 10 build 16299 or later, and for any major version above 10.
    /// </summary>
    private static bool OsSupportsGpuCounters => Environment.OSVersion.Version.Major > 10
        || (Environment.OSVersion.Version.Major == 10 && Environment.OSVersion.Version.Build >= 16299);

    /// <summary>
    /// Runs only from Attach. Availability is decided once and never rechecked on later updates.
    /// </summary>
    private void UpdateAvailability()
    {
        if (_gpu is null) return;
        var osUnsupported = !OsSupportsGpuCounters;
        var counters = _gpu.CountersAvailable;

        if (!osUnsupported && counters)
        {
            UnavailableText.Visibility = Visibility.Collapsed;
            Chart.Visibility = Visibility.Visible;
            return;
        }

        UnavailableText.Text = osUnsupported
            ? "График памяти GPU недоступен в этой версии Windows.\nТребуется Windows 10 (версия 1709) или новее."
            : "Счётчики памяти GPU недоступны на этом компьютере.";
        UnavailableText.Visibility = Visibility.Visible;
        Chart.Visibility = Visibility.Collapsed;
        TotalValue.Text = "";
        DedicatedLegend.Text = "";
        TotalLegend.Text = "";
        ChartNote.Text = "";
    }

    /// <summary>
    /// Uses GB with two decimals from 1 GiB up, and whole MB below that. For example, 1,610,612,736
    /// bytes gives 1.50 GB and 536,870,912 bytes gives 512 MB.
    /// </summary>
    private static string Fmt(ulong bytes) =>
        bytes >= 1024UL * 1024 * 1024
            ? $"{bytes / 1_073_741_824.0:0.00} ГБ"
            : $"{bytes / 1_048_576.0:0} МБ";

    private void BuildDetails()
    {
        if (_gpu is null) return;
        var sb = new System.Text.StringBuilder();
        // With no adapters, the per-adapter loop adds nothing, but the memory totals below are
        // still printed.
        if (_gpu.Adapters.Count == 0)
            sb.AppendLine("Видеоадаптеры не найдены.");
        foreach (var a in _gpu.Adapters)
        {
            sb.AppendLine(a.Name);
            sb.AppendLine($"Производитель: {a.Vendor}");
            sb.AppendLine($"Драйвер: {a.DriverVersion} ({a.DriverDate})");
            // A size of zero prints a dash rather than "0 MB".
            sb.AppendLine($"Видеопамять: {(a.DedicatedBytes > 0 ? Fmt(a.DedicatedBytes) : "—")}");
            sb.AppendLine($"Чип: {a.Chip}");
            sb.AppendLine($"DAC: {a.Dac}");
            sb.AppendLine($"ID устройства: {a.DeviceId}");
            sb.AppendLine();
        }
        sb.AppendLine($"Выделенная память: {Fmt(_gpu.DedicatedTotal)}");
        sb.AppendLine($"Общая память (системная): {Fmt(_gpu.SharedTotal)}");
        sb.Append($"Всего доступно: {Fmt(_gpu.TotalMemory)}");
        if (!_gpu.CountersAvailable)
            sb.Append("\n\nСчётчики памяти GPU недоступны.");
        Details.Text = sb.ToString();
    }

    private void Refresh()
    {
        if (_gpu is null) return;
        if (UnavailableText.Visibility == Visibility.Visible)
            return;

        Chart.SetValues(_gpu.DedicatedHistory, _gpu.TotalHistory);

        // The combined figure adds dedicated and shared usage. For example, 2 GiB dedicated plus 1
        // GiB shared shows 3.00 GB out of TotalMemory.
        var usedCombined = _gpu.DedicatedUsed + _gpu.SharedUsed;
        TotalValue.Text = Fmt(usedCombined) + " / " + Fmt(_gpu.TotalMemory);
        DedicatedLegend.Text = "Выделенная: " + Fmt(_gpu.DedicatedUsed) + " из " + Fmt(_gpu.DedicatedTotal);
        TotalLegend.Text = "Общая (выделенная + системная): " + Fmt(usedCombined);
    }
}
