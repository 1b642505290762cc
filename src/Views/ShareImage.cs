using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FMBrowser.Views;

/// <summary>
/// Turns the share card into what leaves the program: the picture, its PNG bytes, a file name for
/// saving it, and the words for a post without a picture.
/// </summary>
public static class ShareImage
{
    /// <summary>The name a file gets when no station is playing, and the name left when a station's is all symbols.</summary>
    private const string AppName = "FM Browser";

    /// <summary>
    /// Characters Windows refuses in a file name. Written out rather than taken from
    /// Path.GetInvalidFileNameChars, which on other systems lists only '/' and the null character.
    /// </summary>
    private static readonly char[] Refused = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// The card drawn at the format's full size in pixels, whatever size it is shown at in the window.
    /// Frozen, so the clipboard and the encoder may read it from anywhere.
    /// </summary>
    public static BitmapSource Render(ShareCard card, ShareFormat format)
    {
        var face = card.Face;
        var size = new Size(format.Width, format.Height);
        // The window shows the face shrunk to fit; laying it out here at its own size brings it up
        // to date at once, even if the format changed just before and no layout pass has run yet.
        face.Width = format.Width;
        face.Height = format.Height;
        face.Measure(size);
        face.Arrange(new Rect(size));
        face.UpdateLayout();

        // Drawn through a brush so the picture starts at the face's own top-left corner: rendered
        // directly, the face would carry any offset it has inside the window.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new VisualBrush(face) { Stretch = Stretch.Fill }, null, new Rect(size));
        }

        // 96 dpi makes one device-independent unit one pixel, so a 1080-wide card is 1080 pixels.
        var bitmap = new RenderTargetBitmap(format.Width, format.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The picture as the bytes of a PNG file.</summary>
    public static byte[] Png(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The name the save dialog offers: the station and the minute, such as
    /// "Jazz FM 2026-12-14 2041.png". Characters Windows won't take in a name are dropped, so
    /// "AC/DC Radio" gives "ACDC Radio 2026-12-14 2041.png"; with no station, or nothing left of its
    /// name, it is "FM Browser 2026-12-14 2041.png".
    /// </summary>
    public static string FileName(string? stationName, DateTime when)
    {
        var kept = new StringBuilder();
        foreach (var c in stationName ?? "")
        {
            if (!char.IsControl(c) && Array.IndexOf(Refused, c) < 0) kept.Append(c);
        }
        // Spaces run together where a character was dropped, and Windows trims trailing dots from
        // names, so both are tidied here to keep the name as it will be written.
        var name = string.Join(' ', kept.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
        if (name.Length == 0) name = AppName;
        return $"{name} {when.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)}.png";
    }

    /// <summary>
    /// The words for a post: "Listening to Blue in Green on Jazz FM" with a title,
    /// "Listening to Jazz FM" without one, "Listening to Blue in Green" with a title but no station,
    /// and nothing when neither is known.
    /// </summary>
    public static string Caption(string? stationName, string? nowPlaying)
    {
        var station = stationName?.Trim() ?? "";
        var title = nowPlaying?.Trim() ?? "";
        return (station.Length, title.Length) switch
        {
            (> 0, > 0) => $"Listening to {title} on {station}",
            (> 0, 0) => $"Listening to {station}",
            (0, > 0) => $"Listening to {title}",
            _ => "",
        };
    }
}
