using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FMBrowser.Services;

/// <summary>
/// A theme's pictures: its logo, the plates in front of and behind the dial, and the background picture with where it sits.
/// Strength is the background's opacity, X and Y place its centre as fractions of the 1900 x 1000 canvas, and Size is its
/// width as a fraction of the canvas width. The logo can be a sheet of frames that LogoSheet describes.
/// </summary>
public sealed record ThemeImages(
    byte[]? Logo, byte[]? Front, byte[]? Behind, byte[]? Background,
    double Strength, double X, double Y, double Size,
    LogoSheet? LogoSheet)
{
    /// <summary>No picture in any of the four places: the same as a theme with no images at all.</summary>
    public bool IsEmpty => Logo is null && Front is null && Behind is null && Background is null;

    /// <summary>Whether the dial has a plate in front of it or behind it.</summary>
    public bool HasDialLayers => Front is not null || Behind is not null;

    /// <summary>
    /// The placement kept within what can be drawn: strength and position from 0 to 1, and a size from a tenth of the canvas to
    /// twice its width. A theme file asking for a size of 40 gets 2.
    /// </summary>
    public ThemeImages Clamped() => this with
    {
        Strength = Math.Clamp(Strength, 0, 1),
        X = Math.Clamp(X, 0, 1),
        Y = Math.Clamp(Y, 0, 1),
        Size = Math.Clamp(Size, 0.1, 2),
    };
}

/// <summary>
/// Pictures as bytes: the ones shipped with the program, the check every picture from outside passes, and decoding.
/// </summary>
public static class ThemeImage
{
    /// <summary>The most a picture can be, the same as ThemeFile allows for one inside a theme package.</summary>
    public const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>The widest or tallest a picture can be: a small file can still unpack to a huge picture.</summary>
    public const int MaxSide = 4096;

    /// <summary>A picture shipped in Assets/Themes, such as "Daylight-front.png".</summary>
    public static byte[] BuiltIn(string fileName)
    {
        // The assets are built into the program as resources, so a missing one is a broken build and the IOException stands.
        var resource = Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/Themes/{fileName}"))
            ?? throw new IOException($"The picture {fileName} isn't in the program.");
        using var stream = resource.Stream;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Why these bytes aren't a picture a theme can use, in words to show the person, or null when they are: a PNG, JPEG, GIF or
    /// WebP picture of at most 2 MB and <see cref="MaxSide"/> pixels a side that decodes.
    /// </summary>
    public static string? Check(byte[] bytes)
    {
        if (bytes.Length > MaxBytes)
            return "That picture is too big: pictures can be up to 2 MB.";
        if (Kind(bytes) is null)
            return "That isn't a picture FM Browser opens: use a PNG, JPEG, GIF or WebP picture.";
        try
        {
            // Only the first frame's header is read for its size; the pixels are decoded after, once the size is known to be sane.
            using var stream = new MemoryStream(bytes, writable: false);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
            if (frame.PixelWidth > MaxSide || frame.PixelHeight > MaxSide)
                return $"That picture is too large: pictures can be up to {MaxSide} pixels wide and tall.";
            return Decode(bytes) is null ? "That picture is damaged, or FM Browser can't read it." : null;
        }
        catch (Exception e) when (e is NotSupportedException or FormatException or IOException or ArgumentException)
        {
            return "That picture is damaged, or FM Browser can't read it.";
        }
    }

    /// <summary>The picture the bytes hold (the first frame of an animation), frozen so any thread can draw it; null for none.</summary>
    public static BitmapSource? Decode(byte[]? bytes)
    {
        if (bytes is null) return null;
        try
        {
            // OnLoad reads every pixel now, so the stream can close and the picture can be frozen.
            using var stream = new MemoryStream(bytes, writable: false);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception e) when (e is NotSupportedException or FormatException or IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether the bytes start as a PNG does.</summary>
    public static bool IsPng(byte[] bytes) => Kind(bytes) == ".png";

    /// <summary>
    /// The name a picture is stored under in a theme package: the slot and the picture's own extension, such as "logo.gif".
    /// </summary>
    public static string NameFor(string slot, byte[] bytes) => slot + (Kind(bytes) ?? ".png");

    /// <summary>The extension of the format the bytes start with, or null when they are none of the four.</summary>
    private static string? Kind(byte[] b) => b switch
    {
        [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, ..] => ".png",
        [0xFF, 0xD8, 0xFF, ..] => ".jpg",
        [(byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'7' or (byte)'9', (byte)'a', ..] => ".gif",
        [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] => ".webp",
        _ => null,
    };
}
