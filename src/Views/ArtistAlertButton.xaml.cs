using System.Windows;
using System.Windows.Controls;

namespace FMBrowser.Views;

/// The artist-alert bell, shared by the full and quick player bars.
public partial class ArtistAlertButton : UserControl {
    /// <summary>
    /// Defaults to false. One control serves both the full and quick bars.
    /// </summary>
    public static readonly DependencyProperty QuickProperty =
        DependencyProperty.Register(nameof(Quick), typeof(bool), typeof(ArtistAlertButton),
            new PropertyMetadata(false));

    public bool Quick { get => (bool)GetValue(QuickProperty); set => SetValue(QuickProperty, value); }

    public ArtistAlertButton() => InitializeComponent();
}
