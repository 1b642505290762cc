/*
 * Loads its markup-defined content; the code adds nothing beyond that.
 */
using System.Windows.Controls;

namespace FMBrowser.Views;

public partial class DialLayers : UserControl {
    public DialLayers() => InitializeComponent();
}
