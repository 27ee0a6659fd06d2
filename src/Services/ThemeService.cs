/*
 * Switches the WPF UI library theme and swaps the app's own color dictionary between light and
 * dark. It then applies the result again to each open window and resets that window's background
 * brush.
 */
using System;
using System.Linq;
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace AppBack.Services;

public static class ThemeService
{
    /// <summary>
    /// Only "Light", in any casing, gives light. Null, "System" or anything else gives dark.
    /// </summary>
    public static bool ResolveDark(string theme)
    {
        return !string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase);
    }

    public static void Apply(string theme)
    {
        var dark = ResolveDark(theme);
        ApplicationThemeManager.Apply(dark ? ApplicationTheme.Dark : ApplicationTheme.Light, WindowBackdropType.Mica, true);

        var merged = Application.Current.Resources.MergedDictionaries;
        // Removes only the first merged dictionary whose source contains "Colors.".
        var old = merged.FirstOrDefault(d => d.Source?.OriginalString.Contains("Colors.", StringComparison.OrdinalIgnoreCase) == true);
        if (old is not null) merged.Remove(old);

        var colors = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/Colors.{(dark ? "Dark" : "Light")}.xaml")
        };
        // Inserted at position 2, or at the end when fewer dictionaries exist. For example, with
        // one merged dictionary it goes to index 1.
        var index = Math.Min(2, merged.Count);
        merged.Insert(index, colors);

        var app = Application.Current;
        if (app is not null)
        {
            foreach (Window window in app.Windows)
            {
                try
                {
                    ApplicationThemeManager.Apply(window);
                    if (window.TryFindResource("AppBackgroundBrush") is System.Windows.Media.Brush brush)
                        window.Background = brush;
                }
                catch { }
            }
        }
    }
}
