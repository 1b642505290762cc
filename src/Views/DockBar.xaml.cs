using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FMBrowser.Views;

/// The player bar docked to the top or bottom edge of a monitor, reserving
/// that strip of the desktop. Closing it closes the app.
public partial class DockBar : Window, IDockedWindow {
    public const double BarHeight = 84;
    private readonly MainViewModel _vm;
    private readonly Action _closeApp;
    private readonly Services.AppBar _appBar;
    private bool _closingApp;

    public DockBar(MainViewModel vm, DockSide side, PxPoint near, Action closeApp) {
        InitializeComponent();
        DataContext = _vm = vm;
        _closeApp = closeApp;
        Height = BarHeight;

        // The edge stripe sits on the side facing the desktop.
        Edge.VerticalAlignment = side == DockSide.Top ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        // The popup opens toward the desktop, away from the screen edge.
        EqualizerPopup.Placement = side == DockSide.Top
            ? System.Windows.Controls.Primitives.PlacementMode.Bottom
            : System.Windows.Controls.Primitives.PlacementMode.Top;
        // The view model is shared, so its popup flag is cleared when this bar goes away.
        Closed += (_, _) => _vm.IsEqualizerPopupOpen = false;

        // The app bar positions the window itself.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Reserves the strip on the monitor under `near`.
        _appBar = new Services.AppBar(this, side, BarHeight, Monitors.At(near));
        // Runs on every close, including CloseQuietly.
        Closed += (_, _) => _appBar.Remove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => _closeApp();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        switch (e.Key) {
            case Key.Space:
                if (Keyboard.FocusedElement is Button) return;  // let the button keep its own click
                _vm.TogglePlayCommand.Execute(null); break;
            // Modifiers must match exactly, so Shift+M or Alt+M is ignored.
            case Key.M when Keyboard.Modifiers == ModifierKeys.None:
                _vm.ToggleMuteCommand.Execute(null); break;
            case Key.M when Keyboard.Modifiers == ModifierKeys.Control:
                _vm.ToggleMiniCommand.Execute(null); break;
            case Key.E when Keyboard.Modifiers == ModifierKeys.None:
                _vm.IsEqualizerPopupOpen = !_vm.IsEqualizerPopupOpen; break;
            case Key.MediaPlayPause: case Key.Play: case Key.Pause:
                _vm.TogglePlayCommand.Execute(null); break;
            case Key.MediaStop:
                _vm.StopCommand.Execute(null); break;
            case Key.MediaNextTrack:
                _vm.NextStationCommand.Execute(null); break;
            case Key.MediaPreviousTrack:
                _vm.PreviousStationCommand.Execute(null); break;
            // Other keys are left unhandled so focused controls still get them.
            default: return;
        }
        e.Handled = true;
    }

    /// Closes the bar without closing the app.
    public void CloseQuietly() { _closingApp = true; Close(); }

    /// <summary>
    /// A close not started by CloseQuietly is cancelled and becomes a whole-app close. BeginInvoke
    /// runs that after this Closing handler returns.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) {
        if (!_closingApp) {
            e.Cancel = true;
            Dispatcher.BeginInvoke(_closeApp);
        }
        base.OnClosing(e);
    }
}
