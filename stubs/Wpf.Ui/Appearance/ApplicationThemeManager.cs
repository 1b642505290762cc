// Stand-in for the WPF-UI library (package WPF-UI), written from the callers: only what the
// program's files use.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>The two looks a window can have.</summary>
public enum ApplicationTheme
{
    /// <summary>Dark text on a light background.</summary>
    Light,

    /// <summary>Light text on a dark background.</summary>
    Dark,
}

/// <summary>
/// Switches the whole application between the light and the dark look.
/// </summary>
public static class ApplicationThemeManager
{
    /// <summary>
    /// Writes the look's window background and text brushes into the application's resources. Every
    /// FluentWindow takes its colours from those keys, so open windows change at once.
    /// </summary>
    /// <param name="theme">Light or Dark.</param>
    /// <param name="backdrop">This stand-in draws no backdrop, so None is the only kind there is.</param>
    /// <param name="updateAccent">This stand-in keeps no accent colour, so there is none to update.</param>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent)
    {
        if (Application.Current is not { } app) return;

        // For example Light gives near-white #FAFAFA behind near-black #1B1B1B text.
        var (background, foreground) = theme is ApplicationTheme.Light
            ? (Color.FromRgb(0xFA, 0xFA, 0xFA), Color.FromRgb(0x1B, 0x1B, 0x1B))
            : (Color.FromRgb(0x20, 0x20, 0x20), Colors.White);
        app.Resources[ThemeKeys.WindowBackground] = Frozen(background);
        app.Resources[ThemeKeys.WindowForeground] = Frozen(foreground);
    }

    /// <summary>A frozen brush can be shared by every window.</summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
