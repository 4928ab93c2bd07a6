/*
 * Builds a read-only details dialog for one service entirely in code. It merges fields from the
 * ServiceItem with the dictionary from the service manager, turns raw codes into Russian labels
 * through the static helpers, and lays each label/value pair out as a row of a two-column grid
 * inside a scroll viewer, with a Close button docked below. Missing or empty dictionary values are
 * shown as a dash. DialogChrome.Apply receives the assembled panel and a title built from the
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

/// <summary>
/// Подробные свойства службы: конфигурация от диспетчера служб
/// (тип, зависимости, учётная запись, действия при сбое).
/// </summary>
public sealed class ServiceDetailsWindow : Window
{
    public ServiceDetailsWindow(ServiceItem item, Dictionary<string, string> d)
    {
        Width = 640; Height = 620;
        MinWidth = 480; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextBrush");

        // Row order here is display order. LaunchProtected shows "Нет" for "0" or a missing value,
        // otherwise "Да" with the raw value; FailureResetPeriod shows a dash when absent,
        // non-numeric or equal to uint.MaxValue, so "86400" becomes "86400 с".
        var rows = new List<(string, string)>
        {
            ("Имя службы",          item.Name),
            ("Отображаемое имя",    item.DisplayName),
            ("Описание",            V(d, "Description")),
            ("Состояние",           item.StateText),
            ("Тип запуска",         item.StartTypeText),
            ("PID",                 item.Pid == 0 ? "—" : item.Pid.ToString()),
            ("Исполняемый файл",    V(d, "BinaryPath")),
            ("Учётная запись",      V(d, "Account")),
            ("Группа загрузки",     V(d, "LoadOrderGroup")),
            ("Зависимости",         V(d, "Dependencies")),
            ("Контроль ошибок",     ErrorControl(V(d, "ErrorControl"))),
            ("Тип службы",          ServiceType(V(d, "ServiceType"))),
            ("SID службы",          Sid(V(d, "ServiceSid"))),
            ("Привилегии",          V(d, "RequiredPrivileges")),
            ("Защищённый запуск",   V(d, "LaunchProtected") is "0" or "—"
                                        ? "Нет" : "Да (" + V(d, "LaunchProtected") + ")"),
            ("Таймаут preshutdown",
                                    d.TryGetValue("PreshutdownTimeout", out var pt)
                                        ? pt + " мс" : "—"),
            ("Действия при сбое",   Failure(d)),
            ("Команда при сбое",    V(d, "FailureCommand")),
            ("Сброс счётчика сбоев",
                                    d.TryGetValue("FailureResetPeriod", out var rp)
                                        && uint.TryParse(rp, out var r) && r != uint.MaxValue
                                        ? r + " с" : "—"),
        };

        var grid = new Grid { Margin = new Thickness(20, 16, 20, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, System.Windows.GridUnitType.Star) });
        int row = 0;
        // Each pair gets its own auto-height row, with the label in the fixed 180-pixel column and
        // the value in the star column, so long values wrap instead of widening the window.
        foreach (var (k, v) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = new TextBlock
            {
                Text = k,
                Margin = new Thickness(0, 5, 12, 5),
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextDimBrush"),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // TextBox только для чтения — выделяемый и копируемый текст
            var val = new TextBox
            {
                Text = v,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Foreground,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 5),
            };
            Grid.SetRow(key, row); Grid.SetRow(val, row); Grid.SetColumn(val, 1);
            grid.Children.Add(key); grid.Children.Add(val);
            row++;
        }

        // IsDefault and IsCancel let both Enter and Escape trigger this button, which only closes
        // the dialog.
        var close = new Button
        {
            Content = "Закрыть",
            MinWidth = 100,
            Margin = new Thickness(0, 8, 20, 16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            IsDefault = true, IsCancel = true,
            Style = (Style)Application.Current.FindResource("SecondaryButton"),
        };
        close.Click += (_, _) => Close();

        var panel = new DockPanel();
        // The button is added first and docked to the bottom, so the ScrollViewer added last fills
        // the remaining space.
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = grid
        });

        DialogChrome.Apply(this, "Служба: " + item.DisplayName, panel);
    }

    /// <summary>
    /// Returns the stored value, or a dash when the key is missing or empty; the helpers below then
    /// receive the dash and pass it through, since it matches none of their cases.
    /// </summary>
    private static string V(Dictionary<string, string> d, string key)
        => d.TryGetValue(key, out var v) && v.Length > 0 ? v : "—";

    /// <summary>
    /// Maps the numeric error-control code to a label; any other text is shown unchanged.
    /// </summary>
    private static string ErrorControl(string v) => v switch
    {
        "0" => "Игнорировать", "1" => "Обычный",
        "2" => "Серьёзный",    "3" => "Критический",
        _ => v
    };

    /// <summary>
    /// Treats the value as a bit mask and lists a label for each flag set, so "48" (0x10 | 0x20)
    /// yields both the own-process and shared-process labels; non-numeric input, or a number with
    /// none of these bits, is returned raw.
    /// </summary>
    private static string ServiceType(string v)
    {
        if (!uint.TryParse(v, out var t)) return v;
        var parts = new List<string>();
        if ((t & 0x00000001) != 0) parts.Add("Драйвер ядра");
        if ((t & 0x00000002) != 0) parts.Add("Драйвер файловой системы");
        if ((t & 0x00000010) != 0) parts.Add("Собственный процесс");
        if ((t & 0x00000020) != 0) parts.Add("Общий процесс");
        if ((t & 0x00000100) != 0) parts.Add("Взаимодействие с рабочим столом");
        return parts.Count > 0 ? string.Join(", ", parts) : v;
    }

    /// <summary>
    /// Only 0, 1 and 3 get labels; other values are shown as they are.
    /// </summary>
    private static string Sid(string v) => v switch
    {
        "0" => "Нет", "1" => "Неограниченный", "3" => "Ограниченный",
        _ => v
    };

    /// <summary>
    /// Expects entries separated by "; ", each "type:delay in ms", so "1:60000; 0:0" becomes a
    /// restart after 60 s and a no-action line, one per line.
    /// </summary>
    private static string Failure(Dictionary<string, string> d)
    {
        if (!d.TryGetValue("FailureActions", out var v) || v.Length == 0) return "—";
        var names = new[] { "Нет действия", "Перезапуск службы",
                            "Перезагрузка компьютера", "Запуск команды" };
        var list = new List<string>();
        foreach (var act in v.Split("; ", StringSplitOptions.None))
        {
            var kv = act.Split(':');
            // Entries not of that shape or with a type outside the names array are dropped; a
            // delay that does not parse is shown as 0 s.
            if (kv.Length == 2 && int.TryParse(kv[0], out var type)
                && type >= 0 && type < names.Length)
            {
                list.Add(type == 0
                    ? names[type]
                    : $"{names[type]} через {(double.TryParse(kv[1], out var ms) ? ms / 1000.0 : 0)} с");
            }
        }
        // If no entry survived, a dash is shown instead of an empty cell.
        return list.Count > 0 ? string.Join("\n", list) : "—";
    }
}
