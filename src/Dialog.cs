/*
 * Shows a modal message box in a dark style, built in code. The message wraps inside a scroll
 * area, and a right-aligned button row sits below it. DialogChrome.Apply adds the title bar and
 * the border, and then the window is shown with ShowDialog. Only the affirmative button's click
 * handler sets the result, so closing with "Нет", with the chrome's close button or with Escape
 * returns false. Every brush and style is looked up in Application.Current's resources, so those
 * keys must exist before Show is called.
 */
namespace SL_SysMonitor;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// ============================================================
//  Dialog — стилизованные модальные окна взамен MessageBox
//  (тёмная тема, кнопки в фирменном стиле)
// ============================================================
public static class Dialog
{
    /// <summary>Возвращает true, когда нажата утверждающая кнопка. yesNo → «Да/Нет», иначе «OK».</summary>
    public static bool Show(Window? owner, string message, string title,
                            bool yesNo = false, bool danger = false)
    {
        // Captured by the click handler below and read only after ShowDialog returns, so it stays
        // false unless the affirmative button was pressed.
        bool result = false;

        var win = new Window
        {
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380, MaxWidth = 560,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner
        };

        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 20, 20, 8),
            Foreground = (Brush)Application.Current.FindResource("TextBrush")
        };

        // Enter confirms only a plain OK notice and never a Yes/No question. The danger flag only
        // swaps the button's style key.
        var yes = new Button
        {
            Content = yesNo ? "Да" : "OK",
            MinWidth = 90,
            Margin = new Thickness(8, 0, 0, 0),
            IsDefault = !yesNo,
            Style = (Style)Application.Current.FindResource(danger ? "DangerButton" : "ActionButton")
        };
        yes.Click += (_, _) => { result = true; win.Close(); };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 8, 20, 20)
        };
        // "Нет" is added before the affirmative button, so in the right-aligned row it sits to its
        // left.
        if (yesNo)
        {
            var no = new Button { Content = "Нет", MinWidth = 90, Style = (Style)Application.Current.FindResource("SecondaryButton") };
            no.Click += (_, _) => win.Close();
            row.Children.Add(no);
        }
        row.Children.Add(yes);

        var body = new DockPanel();
        // The row is docked to the bottom and added first, because a DockPanel's last child fills
        // the space that remains, and that last child is the scroll viewer.
        DockPanel.SetDock(row, Dock.Bottom);
        body.Children.Add(row);
        body.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 420,
            Content = text // длинный отчёт не растягивает окно за экран, а листается
        });
        DialogChrome.Apply(win, title, body);

        // Blocks until the window closes, so the return value reflects whatever click closed it.
        win.ShowDialog();
        return result;
    }
}
