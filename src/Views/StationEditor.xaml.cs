using System.Windows;
using System.Windows.Controls;
using FMBrowser.Services;

namespace FMBrowser.Views;

/// <summary>
/// The form for adding and correcting a station of one's own, bound to the main view model.
/// </summary>
public partial class StationEditor : UserControl
{
    public StationEditor() => InitializeComponent();

    /// <summary>
    /// Puts a found stream's address in the address box. A list whose selection is bound to EditorUrl
    /// would write null into it the moment a new scan clears the list with that stream selected, and
    /// the scan then reads the address and the fields, so a click sets the address instead.
    /// </summary>
    private void OnStreamChosen(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && sender is FrameworkElement { DataContext: StreamCandidate stream })
            vm.EditorUrl = stream.Url;
    }

    /// <summary>
    /// Names the station with a found name, set by a click for the same reason as a stream: a new scan
    /// clears the found names first and then reads EditorName, which a bound selection would have
    /// emptied.
    /// </summary>
    private void OnNameChosen(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && sender is FrameworkElement { DataContext: string name })
            vm.EditorName = name;
    }
}
