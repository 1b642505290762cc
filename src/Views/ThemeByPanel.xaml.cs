/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace FMBrowser.Views;

public partial class ThemeByPanel : UserControl
{
    public ThemeByPanel() => InitializeComponent();
}
