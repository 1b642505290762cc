using System.Windows;
using System.Windows.Controls;

namespace FMBrowser.Views;

/// The playback-rate and equalizer controls, presented as a popup from the
/// player bar and as an inline drawer in compact mode.
public partial class EqualizerPanel : UserControl {
    public static readonly DependencyProperty AlwaysOpenProperty =
        DependencyProperty.Register(nameof(AlwaysOpen), typeof(bool), typeof(EqualizerPanel),
            new PropertyMetadata(false));

    public bool AlwaysOpen { get => (bool)GetValue(AlwaysOpenProperty); set => SetValue(AlwaysOpenProperty, value); }

    public EqualizerPanel() => InitializeComponent();
}
