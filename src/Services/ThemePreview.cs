using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FMBrowser.Services;

/// <summary>
/// A theme's card as a picture: drawn to a PNG to go with a theme shared to the gallery, and shown back as the card of a shared
/// theme the program hasn't fetched yet.
/// </summary>
public static class ThemePreview
{
    /// <summary>The picture's size: the card's own 2885 x 1000 canvas at three tenths, well inside the gallery's 1 MB for a preview.</summary>
    private const int Width = 866, Height = 300;

    /// <summary>
    /// A shared theme's preview picture as a card background, placed as ThemeManager.CardBrush places a theme's own card: filling
    /// the card and cut from the left, so the dial at the right stays in view. Null with no picture.
    /// </summary>
    public static Brush? CardOf(ImageSource? preview)
    {
        if (preview is null) return null;
        var brush = new ImageBrush(preview) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Center };
        brush.Freeze();
        return brush;
    }

    /// <summary>The theme's card, drawn as ThemeManager.CardBrush draws it, as a PNG.</summary>
    public static byte[] Png(Theme theme)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(ThemeManager.CardBrush(theme), null, new Rect(0, 0, Width, Height));
        var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return LogoSheet.Png(bitmap);
    }
}
