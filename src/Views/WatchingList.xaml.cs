using System.Windows.Controls;

namespace FMBrowser.Views;

/// <summary>
/// The Watching list: each watched station with what it is playing, in place of the tiles while
/// Watching is the list on screen.
/// </summary>
public partial class WatchingList : UserControl
{
    /// <summary>
    /// Only loads its markup; everything it does goes through the view model's commands.
    /// </summary>
    public WatchingList() => InitializeComponent();
}
