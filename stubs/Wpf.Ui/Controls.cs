// Stand-in for the WPF-UI library (not served here): the controls AppBack's XAML uses, built on plain WPF.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>
/// The backdrop kinds are only names here; nothing in this stub draws Mica, Acrylic or any other
/// backdrop, unlike WPF-UI, which applies them to its windows on Windows 11.
/// </summary>
public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }

/// <summary>A window that takes the app palette and, when asked, draws its own title bar.</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, e) => ((FluentWindow)d).UpdateChrome((bool)e.NewValue)));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        Loaded += (_, _) => Appearance.ApplicationThemeManager.Apply(this);
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    private void UpdateChrome(bool extend) =>
        WindowChrome.SetWindowChrome(this, extend ? new WindowChrome { CaptionHeight = 32, GlassFrameThickness = new Thickness(0) } : null);
}

/// <summary>The window's title with its minimize, maximize and close buttons.</summary>
public class TitleBar : DockPanel
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata("", (d, e) => ((TitleBar)d)._title.Text = (string)e.NewValue));
    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true, (d, e) => ((TitleBar)d)._minimize.Visibility = Visible(e)));
    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true, (d, e) => ((TitleBar)d)._maximize.Visibility = Visible(e)));

    private readonly TextBlock _title = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _minimize, _maximize;

    public TitleBar()
    {
        Height = 32;
        LastChildFill = true;
        _minimize = AddButton("\uE921", w => w.WindowState = WindowState.Minimized);
        _maximize = AddButton("\uE922", w => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        var close = AddButton("\uE8BB", w => w.Close());
        foreach (var button in new[] { close, _maximize, _minimize })
        {
            SetDock(button, Dock.Right);
            Children.Add(button);
        }
        Children.Add(_title);
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }
    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }

    private static Visibility Visible(DependencyPropertyChangedEventArgs e) => (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;

    private Button AddButton(string glyph, Action<Window> action)
    {
        var button = new Button
        {
            Content = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Width = 46,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false,
        };
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) => { if (Window.GetWindow(this) is { } window) action(window); };
        return button;
    }
}

/// <summary>A text box that shows its placeholder while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata("", (d, _) => ((TextBox)d).InvalidatePlaceholder()));

    private PlaceholderAdorner? _adorner;

    public TextBox()
    {
        Loaded += (_, _) =>
        {
            if (_adorner is null && AdornerLayer.GetAdornerLayer(this) is { } layer)
                layer.Add(_adorner = new PlaceholderAdorner(this));
        };
        TextChanged += (_, _) => InvalidatePlaceholder();
    }

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

    private void InvalidatePlaceholder() => _adorner?.InvalidateVisual();

    private sealed class PlaceholderAdorner(TextBox box) : Adorner(box)
    {
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (box.Text.Length > 0 || string.IsNullOrEmpty(box.PlaceholderText)) return;
            var text = new FormattedText(box.PlaceholderText, CultureInfo.CurrentUICulture, box.FlowDirection,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize,
                box.Foreground, VisualTreeHelper.GetDpi(box).PixelsPerDip);
            drawingContext.PushOpacity(0.5);
            drawingContext.DrawText(text, new Point(box.Padding.Left + box.BorderThickness.Left + 3, (box.ActualHeight - text.Height) / 2));
            drawingContext.Pop();
        }
    }
}

/// <summary>A busy indicator; IsIndeterminate comes from ProgressBar.</summary>
public class ProgressRing : ProgressBar
{
}
