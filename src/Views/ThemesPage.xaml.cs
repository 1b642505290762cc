using System.Windows.Controls;

namespace FMBrowser.Views;

/// <summary>
/// The Themes page: the default look and the playing station's own, every theme as a card grouped by tag, the theme
/// editor, and the shared-theme gallery with its report and share forms.
/// </summary>
public partial class ThemesPage : UserControl
{
    /// <summary>
    /// The page is markup only.
    /// </summary>
    public ThemesPage() => InitializeComponent();
}
