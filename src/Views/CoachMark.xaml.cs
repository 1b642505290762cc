using System.Windows;
using System.Windows.Controls;

namespace FMBrowser.Views;

/// <summary>
/// The first-run walkthrough: a card with the Coach's current step and its words, placed near the
/// part of the window the step points at. The main window lays it over its whole area; the card
/// moves on by itself as the view model reports each step done.
/// </summary>
public partial class CoachMark : UserControl
{
    /// <summary>Loads the card; its words and place come from the view model's Coach.</summary>
    public CoachMark() => InitializeComponent();

    /// <summary>
    /// Skip ends the walkthrough where it stands. The Coach's Finished event then marks the user as
    /// onboarded, so it doesn't come back on the next start.
    /// </summary>
    private void OnSkipClick(object sender, RoutedEventArgs e) => (DataContext as MainViewModel)?.Coach.Skip();
}
