/*
 * Replaces a dialog window's Windows frame with a custom one. It builds a 36-pixel title bar
 * holding the title text and a close button, docks it above the caller's body, and wraps both in a
 * one-pixel border. All colors and styles come from application resources. Apply sets properties
 * such as WindowStyle and AllowsTransparency, which WPF refuses to change once a window is shown,
 * so it must run before ShowDialog. Without the Windows frame, dragging is done by the title bar's
 * own mouse handler.
 */
namespace SL_SysMonitor;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

// ============================================================
//  DialogChrome — общий «корпус» модальных диалогов в стиле панели:
//  без хрома Windows, тонкая рамка, материал как у панели.
// ============================================================
public static class DialogChrome
{
    /// <summary>
    /// FindResource throws when a key is missing, so every key used here must be defined in the
    /// application's resources.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key)!;

    /// <summary>Оборачивает содержимое диалога в свой заголовок и кнопку закрытия.</summary>
    public static void Apply(Window window, string title, UIElement body)
    {
        window.Title = title;
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = false;
        window.ShowInTaskbar = false;
        window.Background = Res<Brush>("BgBrush");
        window.Foreground = Res<Brush>("TextBrush");

        // ---- своя строка заголовка ----
        var caption = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res<Brush>("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // IsCancel makes Escape press this button, which gives the frameless window its only
        // keyboard way to close.
        var close = new Button { Content = "\uE8BB", Style = Res<Style>("DialogCloseButton"), IsCancel = true };
        close.Click += (_, _) => window.Close();

        var bar = new DockPanel { Background = Res<Brush>("SurfaceBrush"), Height = 36 };
        // The close button is docked right and added first, so the caption added last fills the
        // rest of the bar and is cut with an ellipsis when the title is long.
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(caption);
        bar.MouseLeftButtonDown += (_, e) =>
        {
            // Presses that start on a button are ignored so the close button still gets its click.
            // DragMove throws InvalidOperationException when the left button is no longer down,
            // and that exception is swallowed.
            if (e.OriginalSource is not DependencyObject ds || ds is Button) return;
            if (e.ButtonState == MouseButtonState.Pressed)
                try { window.DragMove(); } catch (InvalidOperationException) { }
        };

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        // Added last, the body fills everything below the title bar.
        root.Children.Add(body);

        window.Content = new Border
        {
            BorderBrush = Res<Brush>("BorderBrushDim"),
            BorderThickness = new Thickness(1),
            Child = root
        };
    }
}
