using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FMBrowser.Views;

/// The compact player window that remembers where the user left it.
public partial class MiniPlayer : Window {
    private const double EdgeGap = 16;
    private readonly MainViewModel _vm;
    private readonly Action _closeApp;
    private bool _closingApp;
    private bool _placing;

    public MiniPlayer(MainViewModel vm, Action closeApp) {
        InitializeComponent();
        DataContext = _vm = vm;
        _closeApp = closeApp;
        TitleIcon.Follow(AppIcon);
        Loaded += (_, _) => Place();
    }

    /// Where the player was when summoned, used to choose its monitor.
    public PxPoint Near { get; set; }

    /// Mini-player keys work everywhere in this window except a focused
    /// Slider, whose own arrow keys adjust the setting instead.
    private void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        switch (e.Key) {
            case Key.Space:
                if (Keyboard.FocusedElement is Button) return;  // let the button keep its own click
                _vm.TogglePlayCommand.Execute(null); break;
            case Key.M when Keyboard.Modifiers == ModifierKeys.None:
                _vm.ToggleMuteCommand.Execute(null); break;
            case Key.M when Keyboard.Modifiers == ModifierKeys.Control:
                _vm.ToggleMiniCommand.Execute(null); break;
            case Key.MediaPlayPause: case Key.Play: case Key.Pause:
                _vm.TogglePlayCommand.Execute(null); break;
            case Key.MediaStop:
                _vm.StopCommand.Execute(null); break;
            // Arrow keys change station unless a Slider has focus. The when guard covers the media
            // key on this line too.
            case Key.MediaNextTrack or Key.Right when Keyboard.FocusedElement is not Slider:
                _vm.NextStationCommand.Execute(null); break;
            case Key.MediaPreviousTrack or Key.Left when Keyboard.FocusedElement is not Slider:
                _vm.PreviousStationCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }

    /// Places the window on the working area of the monitor at Near: at the
    /// remembered position, clamped into the area, when that still falls on
    /// this monitor, otherwise EdgeGap in from the bottom-right corner.
    public void Place() {
        // Stops OnLocationChanged from saving the intermediate moves. The final position is saved
        // once afterwards.
        _placing = true;
        try { PlaceOn(Monitors.At(Near)); }
        finally { _placing = false; }
        Remember();
    }

    private void PlaceOn(nint monitor) {
        var area = Monitors.WorkArea(monitor);
        if (Monitors.Of(this) != monitor)
            Monitors.MoveTo(this, area.Left, area.Top);      // onto the monitor before sizing
        // The size is read after the move, so it is measured on the target monitor.
        var size = Monitors.BoundsOf(this);
        // The saved spot counts only if the window's centre would land on this monitor. Otherwise
        // the window goes to the corner.
        if (_vm.Settings is { MiniLeft: { } left, MiniTop: { } top } &&
            Monitors.At(new PxPoint(left + size.Width / 2, top + size.Height / 2)) == monitor) {
            Monitors.MoveTo(this,
                Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - size.Width)),
                Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - size.Height)));
        } else {
            // EdgeGap is scaled to pixels for the monitor. At scale 1.5, 16 becomes 24 px.
            int gap = (int)Math.Round(EdgeGap * Monitors.ScaleOf(monitor));
            Monitors.MoveTo(this,
                area.Right - size.Width - gap,
                area.Bottom - size.Height - gap);
        }
    }

    private void Remember() {
        var bounds = Monitors.BoundsOf(this);   // anchor on the physical rectangle
        _vm.Settings.MiniLeft = bounds.Left;
        _vm.Settings.MiniTop = bounds.Top;
    }

    private void OnLocationChanged(object sender, EventArgs e) {
        // Moves before load or during Place are not saved.
        if (!IsLoaded || _placing) return;
        Remember();
    }

    private void OnDrag(object sender, MouseButtonEventArgs e) {
        // DragMove needs the button to be held down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// Double-click toggles back to the full window; single press still drags.
    private void OnGaugeClick(object sender, MouseButtonEventArgs e) {
        // Handled keeps the press from reaching the window's own drag handler.
        e.Handled = true;
        if (e.ClickCount == 2) _vm.ToggleMiniCommand.Execute(null);
        else if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => _closeApp();

    /// Closes the window as part of closing the app.
    public void CloseWithApp() { _closingApp = true; Close(); }

    /// <summary>
    /// A close not started by CloseWithApp is cancelled and becomes a whole-app close, deferred
    /// until after this handler returns.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) {
        if (!_closingApp) {
            e.Cancel = true;
            Dispatcher.BeginInvoke(_closeApp);
        }
        base.OnClosing(e);
    }
}
