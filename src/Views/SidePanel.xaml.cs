using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FMBrowser.Services;

namespace FMBrowser.Views;

/// <summary>
/// The side panel: the whole player, down one edge of the screen.
/// </summary>
public partial class SidePanel : Window, IDockedWindow
{
    public const double PanelWidth = 320;

    readonly MainViewModel _vm;
    readonly Action _closeApp;
    readonly AppBar _appBar;

    bool _closingApp;

    public SidePanel(MainViewModel vm, DockSide side, PxPoint near, Action closeApp)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _closeApp = closeApp;

        TitleIcon.Follow(AppIcon);

        Width = PanelWidth;
        // The border goes on the inner edge, the one facing the rest of the screen.
        Edge.BorderThickness = side == DockSide.Left ? new Thickness(0, 0, 1, 0) : new Thickness(1, 0, 0, 0);

        WindowStartupLocation = WindowStartupLocation.Manual;      // it docks to its own side rather than asking Windows
        _appBar = new AppBar(this, side, PanelWidth, Monitors.At(near));
        // Closed only runs once OnClosing has let the close through, so the app bar stays in place
        // through a held-back close.
        Closed += (_, _) => _appBar.Remove();
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => _closeApp();

    /// <summary>Only while the panel has the keyboard.</summary>
    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.M when Keyboard.Modifiers == ModifierKeys.Control: _vm.ToggleMiniCommand.Execute(null); break;
            case Key.M when Keyboard.Modifiers == ModifierKeys.None: _vm.ToggleMuteCommand.Execute(null); break;
            // A focused button keeps Space for its own click, so play isn't toggled as well.
            case Key.Space when Keyboard.FocusedElement is Button: return;
            case Key.Space:
            case Key.Pause:
            case Key.MediaPlayPause:
            case Key.Play: _vm.TogglePlayCommand.Execute(null); break;
            case Key.MediaStop: _vm.StopCommand.Execute(null); break;
            case Key.E when Keyboard.Modifiers == ModifierKeys.None: _vm.ToggleEqualizerPanelCommand.Execute(null); break;
            case Key.MediaNextTrack: _vm.NextStationCommand.Execute(null); break;
            case Key.MediaPreviousTrack: _vm.PreviousStationCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// When the panel is closed with its own close button or by Windows, that has to become a quit: the
    /// close is held back and the app is closed instead.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_closingApp)
        {
            e.Cancel = true;
            // The quit is posted, not called, so it runs after this Closing has finished rather
            // than inside it.
            Dispatcher.BeginInvoke(_closeApp);
        }
        base.OnClosing(e);
    }

    /// <summary>Closing for a reason other than the close button asking: the app is going away.</summary>
    public void CloseQuietly()
    {
        // This is set before Close so that OnClosing lets this close through.
        _closingApp = true;
        Close();
    }
}
