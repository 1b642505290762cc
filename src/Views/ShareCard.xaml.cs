using System.Windows.Controls;

namespace FMBrowser.Views;

/// <summary>
/// The card the share window shows and turns into a picture: the playing station's logo and name, the
/// title on air and the program's name, in the theme's colours. Its DataContext is the view model.
/// </summary>
public partial class ShareCard : UserControl
{
    /// <summary>Builds the card in the first format, until the window picks the saved one.</summary>
    public ShareCard()
    {
        InitializeComponent();
        Arrange(ShareFormat.Named(""));
    }

    /// <summary>The format the card is laid out in; pictures are drawn at its size.</summary>
    public ShareFormat Format { get; private set; } = ShareFormat.Named("");

    /// <summary>
    /// Lays the card out in a format: the face takes the format's size in pixels, and the window shows
    /// it shrunk to fit, so a Story is tall and narrow on screen just as in the picture.
    /// </summary>
    public void Arrange(ShareFormat format)
    {
        Format = format;
        Face.Width = format.Width;
        Face.Height = format.Height;
    }
}
