// Stand-in for the WPF-UI library (package WPF-UI), written from the callers: only what the
// program's files use.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Appearance")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui;

/// <summary>
/// The application resource keys the light or dark look is written under: ApplicationThemeManager
/// writes them and every FluentWindow reads them, so a theme switch reaches all open windows.
/// </summary>
public static class ThemeKeys
{
    /// <summary>The key of the window background brush.</summary>
    public const string WindowBackground = "WpfUiWindowBackground";

    /// <summary>The key of the brush for text in a window.</summary>
    public const string WindowForeground = "WpfUiWindowForeground";
}
