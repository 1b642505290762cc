using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FMBrowser.Services;

/// a picture laid out in equal frames, left to right, top to bottom, with the time each frame
/// stays; what the maker sends is such a sheet beside its own picture
public sealed record LogoSheet
{
	public const int MaxFrames = 64;
	public const int MinTime = 20;
	public const int MaxTime = 5000;
	public const int Side = 128;

	public LogoSheet(int Frames, int Columns, int[] Times)
	{
		this.Frames = Frames;
		this.Columns = Columns;
		this.Times = Times;
	}

	/// the frames
	public int Frames { get; init; }
	/// the frames across
	public int Columns { get; init; }
	/// each frame's time in milliseconds
	public int[] Times { get; init; }
	/// <summary>
	/// rounds up so a part-filled last row still counts: 10 frames in 4 columns give 3 rows
	/// </summary>
	public int Rows => (Frames + Columns - 1) / Columns;

	/// why this won't play, or null; a maker's sheet is read, so it is checked
	public string Problem(int width, int height)
	{
		if (Frames is < 2 or > MaxFrames)
			return $"An animated logo has 2 to {MaxFrames} frames.";
		// Columns is checked before Rows is used below, which divides by it
		if (Columns < 1 || Columns > Frames || Times.Length != Frames)
			return "The logo's animation isn't described right.";
		if (width % Columns != 0 || height % Rows != 0)
			return "The logo's animation doesn't fit its picture.";
		return null;
	}

	/// this with every time kept between MinTime and MaxTime
	public LogoSheet Clamped() => this with
	{ Times = Times.Select(t => Math.Clamp(t, MinTime, MaxTime)).ToArray() };

	/// the sheet cut into its frames, left to right, top to bottom
	/// a frame is a window onto the sheet instead of a copy of it
	public BitmapSource[] Cut(BitmapSource sheet)
	{
		int w = sheet.PixelWidth / Columns;
		int h = sheet.PixelHeight / Rows;
		var cut = new BitmapSource[Frames];
		for (int i = 0; i < Frames; i++)
		{
			var frame = new CroppedBitmap(sheet, new Int32Rect(i % Columns * w, i / Columns * h, w, h));
			frame.Freeze();
			cut[i] = frame;
		}
		return cut;
	}

	/// every frame and how long each stays, joined into one picture as a PNG with its sheet
	public static (byte[] Png, LogoSheet Sheet) Build(
		IReadOnlyList<BitmapSource> frames, IReadOnlyList<int> times, int side = Side)
	{
		if (frames.Count < 2 || frames.Count != times.Count)
			throw new ArgumentException("An animation needs two frames or more, each with its time.");

		// over-long animations thin evenly, each frame kept the time of the run it stands for
		var kept = new List<(BitmapSource Frame, int Time)>();
		// over 64 frames the step exceeds 1: with 100 frames it is 1.5625, so kept frames start at
		// 0, 1, 3, 4, 6…, and the one at 1 also carries frame 2's time
		double step = Math.Max(1, frames.Count / (double)MaxFrames);
		// the count check stops at 64 even if the double steps drift below the end
		for (double i = 0; (int)i < frames.Count && kept.Count < MaxFrames; i += step)
		{
			int first = (int)i, until = Math.Min(frames.Count, (int)(i + step));
			kept.Add((frames[first], Enumerable.Range(first, Math.Max(1, until - first)).Sum(k => times[k])));
		}

		// every frame fits the square side, whatever its own picture
		var firstFrame = kept[0].Frame;
		// scaled from the first frame only and never enlarged: 256×128 gives ratio 0.5, so 128×64
		// cells; other frames are stretched to that size whatever their shape
		double ratio = Math.Min(1.0, side / (double)Math.Max(firstFrame.PixelWidth, firstFrame.PixelHeight));
		int w = Math.Max(1, (int)Math.Round(firstFrame.PixelWidth * ratio));
		int h = Math.Max(1, (int)Math.Round(firstFrame.PixelHeight * ratio));
		// a near-square grid: 10 frames give 4 columns and 3 rows
		int columns = (int)Math.Ceiling(Math.Sqrt(kept.Count));
		var sheet = new LogoSheet(kept.Count, columns,
			kept.Select(p => p.Time).ToArray()).Clamped();

		// the pixels are laid by hand, frame by frame, row by row
		int stride = w * columns * 4, height = h * sheet.Rows;
		// the new array is all zero, so cells past the last frame stay transparent
		var pixels = new byte[stride * height];
		for (int i = 0; i < kept.Count; i++)
		{
			// CopyPixels below assumes 4 bytes a pixel, hence the Bgra32 conversion first
			var bgra = Bgra(Scaled(kept[i].Frame, w, h));
			var cell = new byte[w * 4 * h];
			bgra.CopyPixels(cell, w * 4, 0);
			int x = i % columns * w, y = i / columns * h;
			for (int cellY = 0; cellY < h; cellY++)
				Buffer.BlockCopy(
					cell, cellY * w * 4, pixels, (y + cellY) * stride + x * 4, w * 4);
		}

		var image = BitmapSource.Create(w * columns, h * sheet.Rows,
			96, 96, PixelFormats.Bgra32, null, pixels, stride);
		return (Png(image), sheet);
	}

	/// scaled to exactly w × h; a frame already that size stays as it is
	static BitmapSource Scaled(BitmapSource frame, int w, int h)
	{
		if (frame.PixelWidth == w && frame.PixelHeight == h)
			return frame;
		var scaled = new TransformedBitmap(frame,
			new ScaleTransform((double)w / frame.PixelWidth, (double)h / frame.PixelHeight));
		scaled.Freeze();
		return scaled;
	}

	internal static BitmapSource Bgra(BitmapSource frame)
	{
		if (frame.Format == PixelFormats.Bgra32)
			return frame;
		var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
		converted.Freeze();
		return converted;
	}

	internal static byte[] Png(BitmapSource image)
	{
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(image));
		using var stream = new MemoryStream();
		encoder.Save(stream);
		return stream.ToArray();
	}
}

/// a maker's animated logo: its frames and how long each stays
public sealed record LogoClip
{
	public LogoClip(ImageSource[] Images, TimeSpan[] Times)
	{
		this.Images = Images;
		this.Times = Times;
	}

	public ImageSource[] Images { get; init; }
	public TimeSpan[] Times { get; init; }

	static readonly Dictionary<string, LogoClip> Folders = [];
	/// <summary>
	/// keyed on the array itself, not its bytes; the entry goes when the array is collected
	/// </summary>
	static readonly ConditionalWeakTable<byte[], LogoClip> Sheets = new();

	/// the clip in a maker's own pictures folder, with the times its durations.txt lists;
	/// root is the resource folder the maker folders lie in
	public static LogoClip FromFolder(string folder, string root = "Assets/Makers")
	{
		// trimmed so an empty root or folder leaves no stray slash
		folder = (root + "/" + folder).Trim('/');
		if (Folders.TryGetValue(folder, out var cached))
			return cached; // the folder was scanned and its frames read once

		int[] ms = ReadTimes(folder);
		LogoClip clip = null;
		if (ms.Length != 0)
		{
			var frames = new ImageSource[ms.Length];
			for (int i = 0; i < ms.Length; i++)
			{
				// frames are named from 1 with two digits: frame-01.png
				var image = new BitmapImage(new Uri($"pack://application:,,,/{folder}/frame-{i + 1:00}.png"));
				image.Freeze();
				frames[i] = image;
			}
			clip = new LogoClip(frames, ms.Select(ms => TimeSpan.FromMilliseconds(ms)).ToArray());
		}
		// a folder without frames caches null too, so it isn't looked up again
		return Folders[folder] = clip;
	}

	/// the clip in one of a maker's sheets, cut up; a sheet that doesn't fit its
	/// picture or won't read gives nothing, so the picture plays still
	public static LogoClip FromSheet(byte[] png, LogoSheet sheet)
	{
		if (Sheets.TryGetValue(png, out var cached))
			return cached;
		if (ThemeImage.Decode(png) is not BitmapSource image
			|| sheet.Problem(image.PixelWidth, image.PixelHeight) != null)
			return null;

		// a maker's times are clamped on reading, whatever the sheet says
		var clip = new LogoClip(sheet.Cut(image), sheet.Clamped().Times
			.Select(ms => TimeSpan.FromMilliseconds(ms)).ToArray());
		Sheets.AddOrUpdate(png, clip);
		return clip;
	}

	static int[] ReadTimes(string folder)
	{
		// a missing resource can throw IOException, which counts as no list
		try
		{
			var resource = Application.GetResourceStream(
				new Uri("pack://application:,,,/" + folder + "/durations.txt"));
			if (resource is null)
				return []; // no frames, or no list to say how long each stays
			using var text = new StreamReader(resource.Stream);
			return ParseTimes(text.ReadToEnd());
		}
		catch (IOException) { return []; }
	}

	/// the times a durations.txt lists; an entry that isn't a number ends the list,
	/// for the frames named before it to play
	internal static int[] ParseTimes(string text) =>
		text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(s => int.TryParse(s, out int ms) ? Math.Max(LogoSheet.MinTime, ms) : -1)
			.TakeWhile(ms => ms > 0).ToArray();
}
