using System.Windows.Controls;

namespace FMBrowser.Views;

/// <summary>
/// The alerts: the list of artists and songs to be told about, and the form that makes or edits
/// one. Shown over the station list while the view model's IsAlertsOpen is set.
/// </summary>
public partial class AlertsPanel : UserControl
{
    /// <summary>
    /// Only loads its markup; everything it does goes through the view model's commands.
    /// </summary>
    public AlertsPanel() => InitializeComponent();
}
