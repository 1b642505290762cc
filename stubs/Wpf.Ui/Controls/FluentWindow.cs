// Stand-in for the WPF-UI library (package WPF-UI), written from the callers: only what the
// program's files use.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window that follows the application's light or dark look (see ApplicationThemeManager.Apply).
/// </summary>
public class FluentWindow : Window
{
    /// <summary>
    /// Takes the background and text colours from the application resources by key, so a later
    /// theme switch recolours this window too.
    /// </summary>
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, ThemeKeys.WindowBackground);
        SetResourceReference(ForegroundProperty, ThemeKeys.WindowForeground);
    }
}
