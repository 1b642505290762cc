using System.Windows.Controls;

namespace FMBrowser.Views;

/// <summary>
/// Settings and about: updates, start-up and crash-report choices, logs, help and credits. The
/// main window shows it over the station list while the view model's IsSettingsOpen is set.
/// </summary>
public partial class SettingsPage : UserControl
{
    /// <summary>Only loads its markup; every choice is bound to the view model.</summary>
    public SettingsPage() => InitializeComponent();
}
