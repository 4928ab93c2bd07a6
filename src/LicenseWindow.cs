/*
 * Builds the modal licensing dialog entirely in code. It shows a freshly built activation request
 * with a copy button, plus a key box whose text is passed to LicenseManager.ActivateFake. Success
 * sets DialogResult to true and closes the window. Exit sets it to false. A failed activation
 * keeps the window open and shows the message in red.
 */
using System.Windows;
using System.Windows.Controls;

namespace SL_SysMonitor;

public sealed class LicenseWindow : Window
{
    private readonly LicenseManager _manager;
    private readonly TextBox _keyBox;
    private readonly TextBlock _status;

    /// <summary>
    /// DialogResult is assigned in the handlers, which WPF allows only for a window shown with
    /// ShowDialog.
    /// </summary>
    public LicenseWindow(LicenseManager manager, LicenseStatus reason)
    {
        _manager = manager;
        Width = 760;      
        MinWidth = 640;   
        MinHeight = 480;
        Height = 560;  
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The request is built once here. The copy button later copies this same string, not a new
        // one with a new nonce.
        string request = manager.BuildActivationRequest();

        // Missing, Demo and Valid all fall through to the default instruction text.
        string title = reason switch
        {
            LicenseStatus.Expired => "Срок лицензии истёк. Введите новый лицензионный ключ.",
            LicenseStatus.HardwareMismatch => "Лицензия не соответствует оборудованию. Нужен новый ключ для этого ПК.",
            LicenseStatus.Corrupted => "Файл лицензии повреждён. Повторите активацию.",
            _ => "Для запуска требуется лицензия. Скопируйте код оборудования и передайте его на сервер лицензирования."
        };

        var top = new TextBlock
        {
            Text = title,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 20, 20, 10),

            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextBrush")
        };

        var requestLabel = new TextBlock
        {
            Text = "Код оборудования (зашифрованный запрос)",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(20, 8, 20, 6),
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextBrush")
        };
        var requestBox = new TextBox
        {
            Text = request,
            Margin = new Thickness(20, 0, 20, 0),
            Height = 88,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("SurfaceBrush"),
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextBrush"),
            BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("BorderBrushDim")
        };
        var copyButton = new Button
        {
            Content = "Копировать код",
            Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("SecondaryButton"),

            MinWidth = 140,
            Margin = new Thickness(20, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The handler uses _status, which is assigned further down the constructor. This works
        // because clicks are handled only after construction finishes.
        copyButton.Click += (_, _) =>
        {
            System.Windows.Clipboard.SetText(request);
            _status.Text = "Код оборудования скопирован.";
            _status.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextDimBrush");
        };

        var keyLabel = new TextBlock
        {
            Text = "Лицензионный ключ",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(20, 18, 20, 6),
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextBrush")
        };
        _keyBox = new TextBox
        {
            Margin = new Thickness(20, 0, 20, 0),
            Height = 34,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("SurfaceBrush"),
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextBrush"),
            BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("BorderBrushDim")
        };

        _status = new TextBlock
        {
            Margin = new Thickness(20, 10, 20, 0),
            TextWrapping = TextWrapping.Wrap,

            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextDimBrush")
        };

        var exitButton = new Button
        {
            Content = "Выход",
            Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("SecondaryButton"),

            MinWidth = 120,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true
        };
        exitButton.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };

        var okButton = new Button
        {
            Content = "Активировать",
            Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("ActionButton"),

            MinWidth = 120,
            IsDefault = true
        };
        okButton.Click += (_, _) => Activate();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 14, 20, 20)
        };
        buttons.Children.Add(exitButton);
        buttons.Children.Add(okButton);

        var content = new DockPanel();
        // The buttons are docked first at the bottom. The scroll viewer added last then fills the
        // remaining space, keeping the buttons visible when the content scrolls.
        DockPanel.SetDock(buttons, Dock.Bottom);
        content.Children.Add(buttons);

        var stack = new StackPanel();
        stack.Children.Add(top);
        stack.Children.Add(requestLabel);
        stack.Children.Add(requestBox);
        stack.Children.Add(copyButton);
        stack.Children.Add(keyLabel);
        stack.Children.Add(_keyBox);
        stack.Children.Add(_status);

        content.Children.Add(new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        DialogChrome.Apply(this, "Лицензирование", content);
    }

    /// <summary>
    /// On failure the window stays open and the message is shown in orange-red, so the user can
    /// correct the key. On success the message turns green, but the window closes straight away
    /// with a true result.
    /// </summary>
    private void Activate()
    {
        if (!_manager.ActivateFake(_keyBox.Text, out string message))
        {
            _status.Text = message;
            _status.Foreground = System.Windows.Media.Brushes.OrangeRed;
            return;
        }

        _status.Text = message;
        _status.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(76, 217, 100));
        DialogResult = true;
        Close();
    }
}
