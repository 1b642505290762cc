using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FMBrowser.Services;

/// <summary>
/// The logo a person chooses for a theme: one picture is a still logo, a GIF or an animated WebP gives its frames and their
/// times, and several pictures chosen together are the frames of an animation, in the order of their names.
/// </summary>
public static class LogoAnimation
{
    /// <summary>How long a frame stays when nothing says: a frame of each picture chosen, or a GIF frame with no time.</summary>
    private const int FrameTime = 100;

    /// <summary>
    /// The logo's bytes, and for an animation the sheet that cuts them into frames (null for a still logo). Throws
    /// ThemeFileException with the reason when the files can't be a logo.
    /// </summary>
    public static (byte[] Bytes, LogoSheet? Sheet) Load(IReadOnlyList<string> paths)
    {
        if (paths.Count == 1)
        {
            var bytes = Read(paths[0]);
            var frames = Frames(bytes);
            // A still picture is kept as it was chosen; only an animation is redrawn as a sheet.
            return frames.Count < 2 ? (bytes, null) : Sheet(frames.Select(f => f.Frame).ToList(), frames.Select(f => f.Time).ToList());
        }

        // "frame-2" before "frame-10": the shorter name first, then by letter, which orders numbered frames whether or not
        // their numbers have leading zeros.
        var ordered = paths.OrderBy(p => Path.GetFileName(p).Length).ThenBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase);
        var pictures = ordered.Select(p => Frames(Read(p))[0].Frame).ToList();
        return Sheet(pictures, pictures.Select(_ => FrameTime).ToList());
    }

    /// <summary>A chosen file's bytes, once they pass the check every picture passes.</summary>
    private static byte[] Read(string path)
    {
        try
        {
            // The size is checked before the whole file is read.
            if (new FileInfo(path).Length > ThemeImage.MaxBytes)
                throw new ThemeFileException($"“{Path.GetFileName(path)}” is too big: pictures can be up to 2 MB.");
            var bytes = File.ReadAllBytes(path);
            return ThemeImage.Check(bytes) is { } problem ? throw new ThemeFileException($"“{Path.GetFileName(path)}”: {problem}") : bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ThemeFileException("Couldn't read that picture: " + e.Message);
        }
    }

    /// <summary>The animation joined into one sheet, which has to pass the same check as any picture.</summary>
    private static (byte[], LogoSheet?) Sheet(IReadOnlyList<BitmapSource> frames, IReadOnlyList<int> times)
    {
        var (png, sheet) = LogoSheet.Build(frames, times);
        return ThemeImage.Check(png) is { } problem ? throw new ThemeFileException("That animation is too much for a logo. " + problem) : (png, sheet);
    }

    /// <summary>
    /// Every frame of a picture with its time, as it is seen when played. A GIF stores each frame after the first as a patch
    /// laid over the one before at its own place, so the patches are laid over one another here the way a browser plays them.
    /// </summary>
    private static List<(BitmapSource Frame, int Time)> Frames(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        var first = decoder.Frames[0];
        if (decoder.Frames.Count == 1) return [(first, FrameTime)];

        // The whole picture's size, where the format gives one; otherwise the first frame's. Held to the size Check allows,
        // since a GIF can claim a screen far bigger than the frame that was checked.
        int width = Math.Clamp(Number(() => decoder.Metadata, "/logscrdesc/Width") ?? first.PixelWidth, 1, ThemeImage.MaxSide);
        int height = Math.Clamp(Number(() => decoder.Metadata, "/logscrdesc/Height") ?? first.PixelHeight, 1, ThemeImage.MaxSide);
        var canvas = new byte[width * height * 4];
        var frames = new List<(BitmapSource, int)>();
        foreach (var frame in decoder.Frames)
        {
            int left = Number(() => frame.Metadata, "/imgdesc/Left") ?? 0, top = Number(() => frame.Metadata, "/imgdesc/Top") ?? 0;
            // Disposal 3 puts back what was there before the frame once it has been shown; 2 clears the frame's place.
            var disposal = Number(() => frame.Metadata, "/grctlext/Disposal") ?? 0;
            var before = disposal == 3 ? (byte[])canvas.Clone() : null;

            var patch = LogoSheet.Bgra(frame);
            int w = patch.PixelWidth, h = patch.PixelHeight;
            var pixels = new byte[w * h * 4];
            patch.CopyPixels(pixels, w * 4, 0);
            // A patch reaching past the picture is cut off: one 40 wide at left 90 of a picture 100 wide shows 10 across.
            int across = Math.Clamp(width - left, 0, w), down = Math.Clamp(height - top, 0, h);
            // Each pixel that isn't see-through covers the one under it.
            for (int y = 0; y < down; y++)
                for (int x = 0; x < across; x++)
                    if (pixels[(y * w + x) * 4 + 3] != 0)
                        Array.Copy(pixels, (y * w + x) * 4, canvas, ((top + y) * width + left + x) * 4, 4);

            var shown = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, canvas, width * 4);
            shown.Freeze();
            // A GIF keeps times in hundredths of a second; 0 or 1 means "as fast as it goes", which browsers play at 100 ms.
            var delay = Number(() => frame.Metadata, "/grctlext/Delay") ?? 0;
            frames.Add((shown, delay > 1 ? delay * 10 : FrameTime));

            if (before is not null) canvas = before;
            else if (disposal == 2 && across > 0)
                for (int y = 0; y < down; y++)
                    Array.Clear(canvas, ((top + y) * width + left) * 4, across * 4);
        }
        return frames;
    }

    /// <summary>A whole number the picture's metadata holds under a query, or null when it holds none.</summary>
    private static int? Number(Func<ImageMetadata?> metadata, string query)
    {
        try
        {
            return (metadata() as BitmapMetadata)?.GetQuery(query) is { } value and (ushort or byte or int or uint) ? Convert.ToInt32(value) : null;
        }
        catch (NotSupportedException)
        {
            // A format with no metadata reader (the WebP decoder, for one) says nothing.
            return null;
        }
    }
}
