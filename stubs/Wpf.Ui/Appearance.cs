// Stand-in for the WPF-UI library (not served here): the theme manager AppBack calls, built on plain WPF.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

public static class ApplicationThemeManager
{
    private static ApplicationTheme _theme = ApplicationTheme.Dark;

    /// <summary>Keeps the theme for the whole app and restyles the windows already open.</summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccent = true)
    {
        _theme = theme;
        if (Application.Current is { } app)
            foreach (Window window in app.Windows) Apply(window);
    }

    /// <summary>Gives the element the text colour of the kept theme.</summary>
    public static void Apply(FrameworkElement element)
    {
        if (element is System.Windows.Controls.Control control)
            control.Foreground = _theme == ApplicationTheme.Light ? Brushes.Black : Brushes.White;
    }
}
