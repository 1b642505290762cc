using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FMBrowser.Services;

/// <summary>Something that kept a theme file from opening, and what was wrong. The message is shown as it is.</summary>
public sealed class ThemeFileException : Exception
{
    public ThemeFileException(string message) : base(message) { }
}

/// <summary>
/// Reads and writes theme files.
///
/// A theme file is an ordinary JSON document, or a zip package holding that JSON and the pictures it names. This reader takes
/// exactly what it knows how to make pixels from: a description in a theme file never becomes a program, a path, or a network call.
/// </summary>
public static class ThemeFile
{
    public const string Extension = ".fmtheme";
    public const string Format = "fmbrowser-theme";

    /// <summary>
    /// The version this build writes, and the newest it can read.
    ///
    /// Version 2 added the pictures the face is drawn on, the placement of the background picture, and the animated logo. A theme
    /// with none of those is still written as version 1, so an older FM Browser still opens it.
    /// </summary>
    public const int Version = 2;

    /// <summary>Far more than any real theme is, and small enough that opening one can't become a problem.</summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// A packaged theme file can carry pictures with it, but still not a heap. Every picture in it is checked against the same limits
    /// as one opened on its own.
    /// </summary>
    public const int MaxPackageBytes = 8 * 1024 * 1024;
    public const int MaxEntries = 8;

    /// <summary>The one file in a packaged theme that has to be in it.</summary>
    private const string Json = "theme.json";

    /// <summary>The longest a name can be.</summary>
    public const int MaxName = 40;

    /// <summary>The longest a maker's line can be.</summary>
    public const int MaxLine = 60;

    /// <summary>The line of writing a theme opens with when somebody never wrote one, and the one you get when you clear it.</summary>
    public const string DefaultLine = "A custom theme";

    /// <summary>
    /// How many words a theme can be found by, and how long one can be. A handful of little tags, not a paragraph to search through --
    /// and a limit so a theme file can't be made to carry an essay just by its search tags.
    /// </summary>
    public const int MaxTags = 8;
    public const int MaxTag = 24;

    /// <summary>The picture a theme is on, by the word a theme file writes for it. One answer, wherever a theme is put away.</summary>
    public static string BackgroundOf(Theme t)
    {
        // The order decides between flags: a theme marked both camo and flag is written as camo,
        // and picture beats all.
        if (t.Picture) return "picture";
        if (t.Camo) return "camo";
        if (t.Flag) return "flag";
        return t.Sky ? "sky" : "glow";
    }

    /// <summary>The colours a theme file writes, in the order it writes them.</summary>
    public static readonly IReadOnlyList<(string Name, Func<Theme, Color> Get)> Colors =
    [
        ("accent1", t => t.Accent1), ("accent2", t => t.Accent2), ("accent3", t => t.Accent3),
        ("nightTop", t => t.Top), ("nightMiddle", t => t.Mid), ("nightBottom", t => t.Bottom),
        ("cards", t => t.Card),
        ("ink", t => t.Ink), ("inkSoft", t => t.InkSoft), ("inkFaint", t => t.InkFaint),
        ("inkAccent", t => t.InkAccent), ("line", t => t.Stroke),
    ];

    /// <summary>
    /// The JSON of a theme. <paramref name="pictures"/> says which files in a package hold its pictures; null writes no pictures at all.
    /// </summary>
    static string WriteJson(Theme theme, bool includeMaker, Dictionary<string, (string FileName, byte[] Bytes)>? pictures)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("format", Format);
            // A theme with pictures, or on a picture background, is version 2. Version 1 stays for themes with no art at all,
            // so the oldest reader still opens those.
            w.WriteNumber("version", pictures is null && !theme.Picture ? 1 : 2);
            w.WriteString("name", theme.Name);
            w.WriteBoolean("light", theme.Light);
            w.WriteString("background", BackgroundOf(theme));

            var tags = ThemeManager.TagsOf(theme);
            if (tags is { Count: > 0 })
            {
                w.WriteStartArray("tags");
                foreach (var t in tags) w.WriteStringValue(t);
                w.WriteEndArray();
            }

            w.WriteStartObject("colors");
            foreach (var (name, get) in Colors) w.WriteString(name, Hex(get(theme)));

            // The camouflage's printed shade, where one is written for it. Left out when the theme leaves it to be mixed.
            if (theme.Camo && theme.CamoShade is Color shade)
                w.WriteString("camoShade", Hex(shade));
            w.WriteEndObject();

            if (pictures is not null && theme.Images is { } art)
            {
                w.WriteStartObject("images");
                foreach (var (slot, (file, _)) in pictures) w.WriteString(slot, file);
                w.WriteNumber("backgroundStrength", Math.Round(art.Strength, 3));
                w.WriteNumber("backgroundX", Math.Round(art.X, 3));
                w.WriteNumber("backgroundY", Math.Round(art.Y, 3));
                w.WriteNumber("backgroundSize", Math.Round(art.Size, 3));
                // Sheet numbers are written only when the logo picture itself ships, since the
                // reader only reads a sheet alongside a logo.
                if (pictures.ContainsKey("logo") && art.LogoSheet is { } sheet)
                {
                    w.WriteNumber("logoFrames", sheet.Frames);
                    w.WriteNumber("logoColumns", sheet.Columns);
                    w.WriteStartArray("logoTimes");
                    foreach (var t in sheet.Times) w.WriteNumberValue(t);
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }

            if (includeMaker && theme.Maker is { } who)
            {
                w.WriteStartObject("madeBy");
                w.WriteString("name", who.Name);
                if (who.Url.Length > 0) w.WriteString("url", who.Url);
                // The default line is left out, and reading it back gives the default anyway.
                if (who.Line is { Length: > 0 } line && line != DefaultLine) w.WriteString("line", line);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        // The writer's using block has ended, so everything is flushed before the bytes are taken.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>The bare JSON file for a theme, with no pictures in it.</summary>
    public static string Write(Theme theme, bool includeMaker) => WriteJson(theme, includeMaker, null);

    /// <summary>
    /// Packages a theme as one file: <c>theme.json</c> plus the pictures it uses, copied into the file rather than named on this
    /// computer.
    ///
    /// A theme with no pictures isn't packaged -- it's still the small JSON file it always was, so a theme that doesn't need the
    /// container doesn't get it.
    /// </summary>
    public static byte[] WriteFile(Theme theme, bool includeMaker)
    {
        // Images that are there but empty are written as the bare JSON file.
        var art = theme.Images is { IsEmpty: false } i ? i : null;
        if (art is null) return Encoding.UTF8.GetBytes(Write(theme, includeMaker));

        // Which slots hold a picture, and the name each is stored under. An empty slot ships nothing.
        var pictures = new Dictionary<string, (string FileName, byte[] Bytes)>();
        foreach (var slot in Slots)
        {
            var bytes = Picture(art, slot);
            // Slot names are the keys the reader looks up in the images object, so they must match
            // Slots on both sides.
            if (bytes is not null) pictures[slot] = (ThemeImage.NameFor(slot, bytes), bytes);
        }

        using var output = new MemoryStream();
        // leaveOpen keeps the stream alive, and the archive must be disposed before ToArray: its
        // central directory is only written on dispose.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The JSON is compressed. The pictures are already compressed, so they are stored as they are.
            void Add(string name, byte[] bytes, CompressionLevel level)
            {
                using var to = zip.CreateEntry(name, level).Open();
                to.Write(bytes);
            }

            Add(Json, Encoding.UTF8.GetBytes(WriteJson(theme, includeMaker, pictures)), CompressionLevel.Optimal);
            foreach (var (fileName, bytes) in pictures.Values) Add(fileName, bytes, CompressionLevel.NoCompression);
        }
        return output.ToArray();
    }

    /// <summary>The picture a theme has in the place <paramref name="slot"/> names, or null if it has none.</summary>
    static byte[]? Picture(ThemeImages i, string slot) => slot switch
    {
        "logo" => i.Logo,
        "frontOfDial" => i.Front,
        "behindDial" => i.Behind,
        "background" => i.Background,
        _ => null,
    };

    /// <summary>The theme inside an <c>.fmtheme</c> file, the art and all -- a package or a bare JSON file.</summary>
    public static Theme ReadFile(byte[] data)
    {
        // This is checked before anything is decoded, so a bare JSON file gets this 8 MiB check
        // first and is held to MaxBytes later in ReadJson.
        if (data.Length > MaxPackageBytes)
            throw new ThemeFileException("That file is too big to be a theme.");

        // Not a zip container: then it is the bare JSON theme file, and this is what the reader was before pictures came with a theme.
        if (data.Length < 4 || data[0] != 'P' || data[1] != 'K' || data[2] != 3 || data[3] != 4)
            return Read(Encoding.UTF8.GetString(data));

        // A damaged container surfaces as InvalidDataException and becomes a ThemeFileException.
        // ThemeFileExceptions thrown inside pass through unchanged.
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);
            if (zip.Entries.Count > MaxEntries)
                throw new ThemeFileException("That theme package has too many files in it.");

            long unpacked = 0;
            // The entry stream is closed on return. The total counter is shared by every call.
            byte[] ReadEntry(ZipArchiveEntry e, int max)
            {
                using var from = e.Open();
                var to = new MemoryStream();
                var buffer = new byte[81920];
                int n;
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, n);
                    // The count runs across every entry read, and it is checked on each chunk.
                    // Unpacking stops as soon as the total passes MaxPackageBytes, whatever sizes
                    // the package claims for its entries.
                    unpacked += n;
                    // The limit is per entry: MaxBytes (64 KiB) for theme.json and 2 MiB for a
                    // picture.
                    if (to.Length > max) throw new ThemeFileException($"“{e.Name}” in that theme package is too big.");
                    if (unpacked > MaxPackageBytes) throw new ThemeFileException("That theme package is too big unpacked.");
                }
                return to.ToArray();
            }

            // The match is exact on the full path, so a theme.json inside a folder doesn't count.
            var json = zip.Entries.FirstOrDefault(e => e.FullName == Json) ?? throw new ThemeFileException("That theme package has no theme.json.");

            // Only the entries the theme names are read, and a name that could reach outside the package is refused.
            byte[] Picture(string name)
            {
                // A name is refused if it is empty or over 64 characters, has a separator or a
                // colon, contains "..", or names theme.json itself.
                if (name.Length is > 64 or 0 || name.IndexOfAny(['/', '\\', ':']) >= 0 || name.Contains("..") || name == Json)
                    throw new ThemeFileException("That theme package names a picture FM Browser won't open.");
                // A name in the JSON that no entry has refuses the whole theme rather than
                // dropping that picture.
                var entry = zip.Entries.FirstOrDefault(e => e.FullName == name) ?? throw new ThemeFileException($"That theme package is missing “{name}”.");
                var bytes = ReadEntry(entry, ThemeImage.MaxBytes);
                if (ThemeImage.Check(bytes) is { } problem) throw new ThemeFileException($"“{name}”: {problem}");
                return bytes;
            }

            return ReadJson(Encoding.UTF8.GetString(ReadEntry(json, MaxBytes)), Picture);
        }
        catch (InvalidDataException) { throw new ThemeFileException("That theme package is damaged."); }
    }

    /// <summary>
    /// Reads a theme file, or says what was wrong with it.
    ///
    /// Unknown names are IGNORED rather than refused: a file made by a later FM Browser still opens in this one, with its colours that
    /// this one knows and nothing that would become a program. Values that are the right name but the wrong KIND are refused -- a colour
    /// that isn't a colour isn't a thing this reader can draw, and quietly guessing would be a saved theme nobody wrote.
    /// </summary>
    public static Theme Read(string text) => ReadJson(text, null);

    /// <summary>
    /// <paramref name="picture"/> turns a picture slot's file name into its bytes, already checked -- or throws explaining why it
    /// couldn't. Null is the bare-JSON reader, which reads no pictures.
    /// </summary>
    static Theme ReadJson(string text, Func<string, byte[]>? picture)
    {
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
            throw new ThemeFileException("That file is too big to be a theme.");

        JsonDocument doc;
        try { doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 }); }
        catch (JsonException) { throw new ThemeFileException("That isn't an FM Browser theme file."); }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Str(root, "format") != Format)
                throw new ThemeFileException("That isn't an FM Browser theme file.");

            // The version must be a whole number of at least 1 that fits in an int.
            if (!root.TryGetProperty("version", out var ver) || ver.ValueKind != JsonValueKind.Number || !ver.TryGetInt32(out var version) || version < 1)
                throw new ThemeFileException("That theme file is missing its version.");
            if (version > Version)
                throw new ThemeFileException("That theme was made by a newer FM Browser. Update FM Browser to use it.");

            var name = CleanName(Str(root, "name")) ?? throw new ThemeFileException("That theme has no name, or a name FM Browser can't use.");
            // Only a JSON true makes a light theme; a missing value, or the string "true", gives a
            // dark one.
            var light = root.TryGetProperty("light", out var lt) && lt.ValueKind == JsonValueKind.True;

            var background = Str(root, "background") ?? "glow";
            // A background this FM Browser doesn't know is refused.
            if (background is not ("glow" or "sky" or "camo" or "flag" or "picture"))
                throw new ThemeFileException($"That theme's background, \"{Shorten(background)}\", isn't one FM Browser knows.");

            if (!root.TryGetProperty("colors", out var colors) || colors.ValueKind != JsonValueKind.Object)
                throw new ThemeFileException("That theme file has no colors.");

            // The index order follows Colors, and the Theme constructor below takes
            // built[0]..built[11] by position. Reordering Colors changes both what is written and
            // what each colour becomes.
            var built = new Color[Colors.Count];
            for (var i = 0; i < Colors.Count; i++)
            {
                var (colorName, _) = Colors[i];
                built[i] = ParseHex(Str(colors, colorName)) is { } c
                    ? c
                    : throw new ThemeFileException($"That theme's color \"{colorName}\" is missing or isn't a color like #22E6FF.");
            }

            // The shade is only read for a camo background. A missing or malformed one is null,
            // meaning the shade is mixed.
            var camoShade = background == "camo" ? ParseHex(Str(colors, "camoShade")) : null;

            // version 2's extras are all optional, and a theme without any of them is still one that opens: nothing about the face
            // or the logo is part of what defines one. Read only when the picture reader is there to turn them into pictures.
            ThemeImages? images = null;
            if (picture is not null && root.TryGetProperty("images", out var im) && im.ValueKind == JsonValueKind.Object)
            {
                // The logo is read first because ReadSheet needs its bytes to check the sheet
                // against the picture's size.
                var logo = Image("logo");
                // Numbers that are missing or not numbers fall back to .5, .3, .3 and .8, and
                // Clamped then limits whatever was read.
                images = new ThemeImages(logo, Image("frontOfDial"), Image("behindDial"), Image("background"),
                    Number("backgroundStrength", .5), Number("backgroundX", .3), Number("backgroundY", .3), Number("backgroundSize", .8), logo is null ? null : ReadSheet(im, logo)).Clamped();
                // An images object that names no picture is the same as having none.
                if (images.IsEmpty) images = null;

                byte[]? Image(string slot) => Str(im, slot) is { } file ? picture(file) : null;
                double Number(string key, double fallback)
                    => im.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d) ? d : fallback;
            }

            // The words a theme is found by. A theme made by an older FM Browser has none, and a word over the length is cut rather
            // than refused.
            var tags = new List<string>();
            // Tags that aren't strings, clean to nothing, or repeat another ignoring case are
            // skipped, and the first one wins. Past MaxTags the rest are dropped, not refused.
            if (root.TryGetProperty("tags", out var tagList) && tagList.ValueKind == JsonValueKind.Array)
                foreach (var t in tagList.EnumerateArray())
                    if (t.ValueKind == JsonValueKind.String && CleanTag(t.GetString()) is { } tag
                        && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase) && tags.Count < MaxTags)
                        tags.Add(tag);

            // A picture background with no picture to show opens as glow.
            if (background == "picture" && images?.Background is null) background = "glow";

            ThemeMaker? maker = null;
            if (root.TryGetProperty("madeBy", out var mk) && mk.ValueKind == JsonValueKind.Object)
                maker = Maker(CleanName(Str(mk, "name")), Str(mk, "url"), CleanLine(Str(mk, "line")));

            // With no madeBy object the maker is Maker(null, null): "You", no link, the default
            // line.
            return new Theme(name,
                built[0], built[1], built[2], built[3], built[4], built[5], built[6],
                built[7], built[8], built[9], built[10], built[11], light,
                Sky: background == "sky", Camo: background == "camo", Flag: background == "flag", CamoShade: camoShade,
                Maker: maker ?? Maker(null, null), background == "picture", Images: images, Tags: tags);
        }
    }

    /// <summary>The animated logo's sheet, checked against the size of the logo picture it cuts into frames.</summary>
    static LogoSheet? ReadSheet(JsonElement im, byte[] logo)
    {
        // The single bars are deliberate: all three lookups must run so f, c and t are all set. If
        // none of the three keys is there, the logo is still; if any one is there, all three must
        // be valid.
        if (!(im.TryGetProperty("logoFrames", out var f) | im.TryGetProperty("logoColumns", out var c) | im.TryGetProperty("logoTimes", out var t)))
            return null;
        if (f.ValueKind != JsonValueKind.Number || !f.TryGetInt32(out var frames)
            || c.ValueKind != JsonValueKind.Number || !c.TryGetInt32(out var columns)
            || t.ValueKind != JsonValueKind.Array || t.GetArrayLength() > LogoSheet.MaxFrames)
            throw new ThemeFileException("That theme's animated logo isn't described right.");
        var times = new List<int>();
        // The array length was capped at 64 above, before it is walked.
        foreach (var v in t.EnumerateArray()) { if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var x)) throw new ThemeFileException("That theme's animated logo isn't described right."); times.Add(x); }

        var sheet = new LogoSheet(frames, columns, times.ToArray());
        using var stream = new MemoryStream(logo, writable: false);
        // Only the first frame is decoded, for its pixel size.
        var picture = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
        var problem = sheet.Problem(picture.PixelWidth, picture.PixelHeight);
        return problem is null ? sheet.Clamped() : throw new ThemeFileException(problem);
    }

    /// <summary>
    /// The maker, from the name, link and line a theme gives. With no name it is "You", with no link and the default line.
    /// </summary>
    public static ThemeMaker Maker(string? name, string? url, string? line = null)
    {
        // A link that isn't plain https is dropped, never repaired -- "javascript:" must not survive as "0" or "https:///".
        var link = url is not null && SafeUrl.TryWeb(url, out var uri, false) && uri.Scheme == Uri.UriSchemeHttps ? uri.AbsoluteUri : "";
        // A maker with no name gets no link even if one was given, and always the default line.
        return new(name ?? "You", name is null ? "" : link, ThemeMaker.ProgramIcon, name is { } ? CleanLine(line) ?? DefaultLine : DefaultLine, null);
    }

    /// <summary>
    /// A maker's line, tidied the same way a name is, with one line and no line breaks; one too long for <see cref="MaxLine"/>
    /// characters is cut, not refused.
    /// </summary>
    public static string? CleanLine(string? raw) => CleanText(raw, MaxLine);

    /// <summary>
    /// Counts up from the name until it finds one no theme already has: "Night Watch" becomes "Night Watch 2", then 3, and so on.
    /// Cut at 36 so a name that was already at the limit still fits its number.
    /// </summary>
    public static string UniqueName(string name, IEnumerable<string> taken)
    {
        // The comparison ignores case, and "Windows" and "Match Windows" are always taken, along
        // with every loaded theme and every renamed one.
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase) { "Windows", "Match Windows" };
        foreach (var other in ThemeManager.All) used.Add(other.Name);
        foreach (var stored in ThemeManager.Renamed.Keys) used.Add(stored);
        if (!used.Contains(name)) return name;

        // MaxName - 4 is 36. A 40-character name is cut to 36, trailing space trimmed, and " 2"
        // brings it to 38, leaving room up to " 999".
        var stem = name.Length > MaxName - 4 ? name[..(MaxName - 4)].TrimEnd() : name;
        // This always ends, since the set of used names is finite.
        for (var n = 2; ; n++) if (!used.Contains($"{stem} {n}")) return $"{stem} {n}";
    }

    public static string? CleanName(string? raw) => CleanText(raw, MaxName);

    /// <summary>
    /// One piece of a name, a maker's line, or a tag, tidied, or null if nothing usable is left. Control characters, format
    /// characters such as line direction marks, surrogates, private-use and unassigned characters come off.
    /// </summary>
    static string? CleanText(string? raw, int max)
    {
        if (raw is null) return null;
        var sb = new StringBuilder();
        // Composing first means an accented letter counts as one character toward the limit.
        // Surrogates are dropped, so every character outside the Basic Multilingual Plane, such as
        // most emoji, comes off.
        var s = raw.Normalize(NormalizationForm.FormC);
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (char.IsControl(ch)) continue;
            var cat = char.GetUnicodeCategory(ch);
            if (cat is UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned) continue;
            if (char.IsWhiteSpace(ch))
            {
                // Only whitespace that passed the control check reaches here. Nothing is added
                // while the builder is empty, so leading whitespace never appears.
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');  // no tabs, no several spaces running, none at the end
                continue;
            }
            sb.Append(ch);
        }

        var result = sb.ToString().Trim();
        // The cut comes after collapsing spaces, and TrimEnd keeps the cut from ending on a space.
        if (result.Length > max) result = result[..max].TrimEnd();
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// A tag, tidied and given a capital. One that is empty is nothing. A comma or semicolon is taken out, not kept -- the box a theme's
    /// tags are typed into is split on both, and one inside a tag would split it in half the next time somebody edited the row.
    /// </summary>
    public static string? CleanTag(string? raw)
    {
        // CleanName has already cut the tag to MaxName; this cuts it again to MaxTag.
        var tag = CleanName(raw?.Replace(",", " ").Replace(";", " "));
        if (tag is null) return null;
        if (tag.Length > MaxTag) tag = tag[..MaxTag].TrimEnd();
        // tag is non-empty here because CleanName returns null for an empty result. The capital
        // follows the current culture.
        return char.ToUpper(tag[0], CultureInfo.CurrentCulture) + tag[1..];
    }

    /// <summary>
    /// Splits a tag row as somebody typed it -- commas or semicolons between the words -- tidying each one and getting rid of the ones it can't
    /// use: a duplicate, one over the limit, or nothing.
    /// </summary>
    public static IReadOnlyList<string> ParseTags(string? typed)
    {
        var tags = new List<string>();
        foreach (var part in (typed ?? "").Split(',', ';'))
            if (CleanTag(part) is { } tag && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase) && tags.Count < MaxTags) tags.Add(tag);
        return tags;
    }

    /// <summary>A colour as #RRGGBB. The alpha byte is not written, on purpose: a theme is opaque by design.</summary>
    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>#RRGGBB with or without the #, capitals or lower, spaces around it. Anything else is null.</summary>
    public static Color? ParseHex(string? s)
    {
        if (s is null) return null;
        s = s.Trim();
        if (s.StartsWith('#')) s = s[1..];
        // The length check keeps the value within 24 bits. HexNumber accepts no sign or "0x", so
        // "0x22E6" is refused.
        if (s.Length != 6 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
        // Each cast keeps the low byte: 22E6FF gives R 0x22, G 0xE6, B 0xFF. FromRgb makes it
        // fully opaque.
        return Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>A name with none of the characters a file name can't have, and the theme's own extension.</summary>
    public static string FileNameFor(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Trailing dots are trimmed because Windows drops them from file names. A name with
        // nothing left becomes "theme".
        var safe = new string(name.Where(ch => !bad.Contains(ch)).ToArray()).Trim().TrimEnd('.');
        return (safe.Length == 0 ? "theme" : safe) + Extension;
    }

    static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Twenty characters keeps an odd background word from filling the message.
    /// </summary>
    static string Shorten(string s) => s.Length <= 20 ? s : s[..20] + "…";

    /// <summary>The picture slots a packaged theme writes, by the names a reader finds them under.</summary>
    static readonly string[] Slots = ["logo", "frontOfDial", "behindDial", "background"];
}

/// <summary>
/// How legible a theme's ink is against its own background. WCAG's contrast ratio: 4.5 to 1 is "normal text" everywhere else on a
/// computer, and is what this checks a theme's own look against.
/// </summary>
public static class Contrast
{
    /// <summary>The least a colour can be against another and still be readable text.</summary>
    public const double Enough = 4.5;

    public static double Ratio(Color a, Color b)
    {
        var (hi, lo) = (Luminance(a), Luminance(b));
        // The swap keeps the ratio at 1 or more. Black on white gives 1.05 / 0.05 = 21, the most
        // it can be.
        if (lo > hi) (hi, lo) = (lo, hi);
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>
    /// The least legible use a theme puts its ink to, against any background it actually sits on -- every gradient stop and the card
    /// fill, and for a camouflage the printed shade too, since it prints one colour ON TOP of another and the ink sits on THAT. A value
    /// under <see cref="Enough"/> is text somebody can't read.
    /// </summary>
    public static double Worst(Theme t, Color ink)
    {
        var backgrounds = new List<Color> { t.Top, t.Mid, t.Bottom, t.Card };
        // Without a written shade a fixed one is mixed in, so a camo theme is always checked
        // against a printed colour.
        if (t.Camo) backgrounds.Add(ThemeManager.Mix(t.Top, t.CamoShade ?? Color.FromRgb(107, 91, 58), 0.45));
        return backgrounds.Min(bg => Ratio(ink, bg));
    }

    /// <summary>WCAG's relative luminance.</summary>
    static double Luminance(Color c)
    {
        static double Lin(byte v)
        {
            var s = v / 255.0;
            // This is the sRGB-to-linear step WCAG uses, with its 0.03928 threshold.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return .2126 * Lin(c.R) + .7152 * Lin(c.G) + .0722 * Lin(c.B);
    }
}
