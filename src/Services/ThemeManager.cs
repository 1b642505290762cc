using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BravoTra.Diagnostics;

namespace FMBrowser.Services;

/// <summary>
/// State is process-wide. OnWindowsChanged hands Show to the dispatcher; Apply, Preview and Reapply
/// call Show directly, so callers are expected on the UI thread.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// The theme choice that means “whatever the system is set to”.
    /// </summary>
    public const string FollowWindows = "Windows";

    /// <summary>
    /// Listed after the built-ins in Every, in the order SetCustom received them.
    /// </summary>
    private static readonly List<Theme> _custom = new();

    // Tags for the built-in themes only, so a custom theme with none of
    // its own joins "Your themes" instead of some half-true group.
    private static readonly Dictionary<string, string[]> BuiltInTags =
        new()
        {
            ["Neon Orbit"] = new[] { "Tech", "Dark" },
            ["Daylight"] = new[] { "Light" }
        };

    /// <summary>The order the theme groups appear in.</summary>
    public static readonly IReadOnlyList<string> GroupOrder = new[]
    {
        "Custom", "Tech", "Colors", "Seasonal", "Weird", "Minimal",
        "Dark", "Light"
    };

    /// <summary>The group for custom themes that carry no tags.</summary>
    public const string YourThemes = "Your themes";

    /// <summary>
    /// Not in GroupOrder, so GroupRank places it at 100, after every listed group.
    /// </summary>
    public const string SharedGroup = "Shared";

    /// <summary>The group pinned before all others.</summary>
    public const string NewGroup = "New";

    /// <summary>
    /// Stays FollowWindows until Apply is given another choice. Preview never changes it.
    /// </summary>
    private static string _choice = FollowWindows;

    // The Orbit resources, captured the first time a theme is shown, so
    // every theme is recoloured from the same originals.
    private static Dictionary<object, object>? _originals;

    private static bool _watching;

    // Old names a saved choice may still hold — they stay resolvable, so
    // a theme can be renamed without resetting anyone.
    internal static readonly IReadOnlyDictionary<string, string> Renamed =
        new Dictionary<string, string>
        {
            ["Carrier Deck"] = "Aircraft Carriers"
        };

    // Light themes don't invert their glass — the tints that read on the
    // dark gradient (a white wash over white vanishes) are restated over
    // white instead.
    private static readonly Dictionary<string, (byte Top, byte Bottom)> LightGlass =
        new()
        {
            ["GlassDimWhiteBrush"] = (0x33, 0x06)
        };

    // Where the flag sits on the flag backdrop.
    internal static readonly System.Windows.Rect FlagArea =
        new(49.48, 198.97, 94.5, 52.8);

    // The flag image shipped in Assets/Themes.
    internal const string FlagImage = "Assets/Themes/usa-flag.jpg";

    // The camo tile — square and repeating, so the fabric reads the same
    // wherever the card's width stops it. The shapes run past the tile
    // edges and are drawn again one tile over, or they would leave
    // straight seams.
    private const double CamoTile = 520;
    // Fixed, or consecutive launches would each draw a different print
    // of the same theme.
    private const int CamoSeed = 11;

    /// <summary>
    /// Takes 0xRRGGBB and ignores the top byte. Example: C(0x2DE2FF) gives R 0x2D, G 0xE2, B 0xFF
    /// at alpha 255.
    /// </summary>
    private static System.Windows.Media.Color C(uint rgb, byte a = 255) =>
        System.Windows.Media.Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>The original look — what the app has always been.</summary>
    public static Theme NeonOrbit { get; } = new()
    {
        Name = "Neon Orbit",
        Top = C(0x1B115E), Mid = C(0x0B0A36), Bottom = C(0x070618),
        Accent1 = C(0x2DE2FF), Accent2 = C(0xB196FF), Accent3 = C(0xFF3DF0),
        Card = C(0x121433),
        Stroke = C(0xA1A0EB), Ink = C(0xF2F4FF),
        InkSoft = C(0xCED1FF), InkFaint = C(0x9EA4E7),
        InkAccent = C(0x9FE6FF)
    };

    /// <summary>A clean light theme, for those who tolerate daylight.</summary>
    public static Theme Daylight { get; } = new()
    {
        Name = "Daylight",
        Light = true,
        Picture = false,
        Images = Rings("Daylight"),
        Top = C(0xFFFFFF), Mid = C(0xEDF1FF), Bottom = C(0xC8D3FF),
        Accent1 = C(0x2687D6), Accent2 = C(0x6B58C8), Accent3 = C(0xFF3DF0),
        // Orbit's near-white rather than its dark card fill: a light theme draws its cards and dial
        // face from Card, under this dark ink.
        Card = C(0xEBF5FF),
        Stroke = C(0x8E9AD6),
        Ink = C(0x1A1F3D), InkSoft = C(0x3D4470),
        InkFaint = C(0x70789E), InkAccent = C(0x1A6FA8)
    };

    // A theme's own ring plates: the glass in front of the dial and the
    // art behind it.

    private static ThemeImages Rings(string name) => new(
        null, ThemeImage.BuiltIn(name + "-front.png"), ThemeImage.BuiltIn(name + "-behind.png"), null, 0.5, 0.3, 0.3, 0.8, null);

    private static ThemeImages Layered(string name, double strength) => new(
        null, ThemeImage.BuiltIn(name + "-front.png"), ThemeImage.BuiltIn(name + "-behind.png"),
        ThemeImage.BuiltIn(name + "-bg.jpg"), strength, 0.5, 0.5, 1, null);

    /// <summary>The app's own maker, credited for themes that name no other.</summary>
    public static ThemeMaker BravoTra { get; } = new(
        "BravoTra",
        "https://github.com/maker-one",
        new[]
        {
            new ThemeMakerExperience(
                "Maker of this theme",
                "https://x.com/maker-one",
                new[]
                {
                    new ThemeMakerPlatform(
                        "X",
                        "https://x.com/maker-one",
                        "10th Anniversary Edition of XCOM 2"),
                    new ThemeMakerPlatform(
                        "GitHub",
                        "https://github.com/maker-one"),
                    new ThemeMakerPlatform("Itch.io", "https://maker-one.example")
                }),
            new ThemeMakerExperience(
                "FM-related work",
                "https://docs.google.com/spreadsheets/d/SHEET_ID",
                new[]
                {
                    new ThemeMakerPlatform(
                        "Google Sheets",
                        "https://docs.google.com/spreadsheets/d/SHEET_ID",
                        "FMTracker: compare a pilot’s combat flights against the fleet average")
                })
        });

    /// <summary>MiveVex’s credits as a theme maker.</summary>
    public static ThemeMaker MiveVex { get; } = new(
        "MiveVex",
        null,
        new[]
        {
            new ThemeMakerExperience(
                "Maker of this theme",
                null,
                new[]
                {
                    new ThemeMakerPlatform(
                        "GitHub",
                        "https://github.com/maker-two"),
                    new ThemeMakerPlatform(
                        "Museum of Simulation Games",
                        "https://maker-two.example/museum"),
                    new ThemeMakerPlatform("YouTube", "https://www.youtube.com/@maker-two")
                })
        });

    /// <summary>TorsaTra’s credits as a theme maker.</summary>
    public static ThemeMaker ChimneyRun { get; } = new(
        "TorsaTra",
        null,
        new[]
        {
            new ThemeMakerExperience(
                "Maker of this theme",
                null,
                new[]
                {
                    new ThemeMakerPlatform("X", "https://x.com/maker-three"),
                    new ThemeMakerPlatform("Twitch", "https://twitch.tv/maker-three"),
                    new ThemeMakerPlatform("Itch.io", "https://maker-three.example"),
                    new ThemeMakerPlatform("GitHub", "https://github.com/maker-three"),
                    new ThemeMakerPlatform("YouTube", "https://www.youtube.com/@maker-three"),
                    new ThemeMakerPlatform("Bluesky", "https://bsky.app/profile/maker-three.example"),
                    new ThemeMakerPlatform("Mastodon", "https://mastodon.gamedev.place/@maker-three"),
                    new ThemeMakerPlatform("Itch.io jam", "https://itch.io/jam/platform-jam-b")
                })
        });

    /// <summary>SelmeLin’s credits as a theme maker.</summary>
    public static ThemeMaker SelmeLin { get; } = new(
        "SelmeLin",
        null,
        new[]
        {
            new ThemeMakerExperience(
                "Maker of this theme",
                null,
                new[]
                {
                    new ThemeMakerPlatform("X", "https://x.com/maker-four"),
                    new ThemeMakerPlatform("Apple", "https://apps.apple.com/us/developer/maker-four/id0000000000")
                })
        });

    /// <summary>ObriVel’s credits as a theme maker.</summary>
    public static ThemeMaker ObriVel { get; } = new(
        "ObriVel",
        null,
        new[]
        {
            new ThemeMakerExperience(
                "Maker of this theme",
                null,
                new[]
                {
                    new ThemeMakerPlatform("Bluesky", "https://bsky.app/profile/maker-five.example")
                })
        });

    /// <summary>A theme’s maker — themes that carry one name theirs.</summary>
    public static ThemeMaker MakerOf(Theme theme) => theme.Maker ?? BravoTra;

    /// <summary>Every built-in theme, the default first.</summary>
    public static IReadOnlyList<Theme> All { get; } = new[]
    {
        NeonOrbit,
        Daylight
    };

    /// <summary>Themes that came with a shared user configuration.</summary>
    public static IReadOnlyList<Theme> Custom => _custom;

    /// <summary>The built-in and custom themes together.</summary>
    public static IEnumerable<Theme> Every => All.Concat(_custom);

    /// <summary>
    /// Replaces the shared themes.
    /// </summary>
    internal static void SetCustom(IEnumerable<Theme> themes)
    {
        // Nothing is shown again here. The screen keeps Current until Apply or Reapply runs.
        _custom.Clear();
        _custom.AddRange(themes);
    }

    /// <summary>Whether a theme had to be installed from another user.</summary>
    public static bool IsCustom(Theme theme) => _custom.Contains(theme);

    /// <summary>A theme's own tags, or the built-in ones it is listed with.</summary>
    public static IReadOnlyList<string> TagsOf(Theme t) =>
        t.Tags ?? (BuiltInTags.TryGetValue(t.Name, out var tags) ? tags : System.Array.Empty<string>());

    /// <summary>The group a theme is listed under: its first tag.</summary>
    public static string GroupOf(Theme t, bool custom)
    {
        var tags = TagsOf(t);
        // An untagged custom theme goes to Your themes and any other untagged theme to Colors.
        if (tags == null || tags.Count <= 0)
            return custom ? YourThemes : "Colors";
        return tags[0];
    }

    /// <summary>Where a group sorts: New first, Your themes last.</summary>
    public static int GroupRank(string group)
    {
        if (group == NewGroup)
            return -1;
        if (group == YourThemes)
            return 1000;
        var index = GroupOrder.ToList().IndexOf(group);
        // Example: Dark ranks 6. Shared and any other unlisted group rank 100, between the listed
        // groups and Your themes at 1000.
        return index < 0 ? 100 : index;
    }

    /// <summary>The theme on screen right now.</summary>
    public static Theme? Current { get; private set; }

    /// <summary>
    /// Raised after every Show, previews and repeats of the same theme included.
    /// </summary>
    public static event System.Action? Changed;

    /// <summary>The theme named by a saved choice, or null.</summary>
    public static Theme? Find(string name)
    {
        // The null check is needed because Dictionary.TryGetValue throws on a null key. A null
        // name then matches no theme.
        if (name != null && Renamed.TryGetValue(name, out var now))
            name = now;
        // Built-ins come first in Every, so a custom theme sharing a built-in's name resolves to
        // the built-in.
        return Every.FirstOrDefault(t => t.Name == name);
    }

    /// <summary>Which theme a saved choice asks for right now.</summary>
    public static Theme Resolve(string choice)
    {
        if (choice != null && Renamed.TryGetValue(choice, out var now))
            choice = now;
        // An unknown choice follows Windows.
        var resolved = Every.FirstOrDefault(t => t.Name == choice);
        if (resolved != null)
            return resolved;
        // Reached for null, for FollowWindows and for any name that matches no theme.
        return WindowsUsesLight() ? Daylight : NeonOrbit;
    }

    /// <summary>Applies the user's choice and watches for Windows changes.</summary>
    public static void Apply(string choice)
    {
        // A null choice is stored as FollowWindows.
        _choice = choice ?? FollowWindows;
        // The handler is attached once for the life of the process. Later calls only change
        // _choice.
        if (!_watching)
        {
            SystemEvents.UserPreferenceChanged += OnWindowsChanged;
            _watching = true;
        }
        Show(Resolve(_choice));
    }

    /// <summary>Shows a theme as a preview, without remembering it.</summary>
    public static void Preview(Theme theme) => Show(theme);

    /// <summary>Puts back whatever theme the choice asks for.</summary>
    public static void Reapply() => Show(Resolve(_choice));

    private static void OnWindowsChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // An explicit choice ignores Windows entirely, Daylight included.
        if (_choice != FollowWindows)
            return;
        // The check runs on the event's thread, before anything is queued to the dispatcher.
        if (e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle))
            return;
        // This fires on a worker thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            new System.Action(() => Show(Resolve(FollowWindows))));
    }

    private static void Show(Theme theme)
    {
        var app = System.Windows.Application.Current;
        // Without a running Application nothing is shown, Current is left as it was, and Changed
        // is not raised.
        if (app == null)
            return;
        // Captured on the first Show only, so every later theme is recoloured from Orbit's values
        // and never from the theme shown before it.
        _originals ??= Capture(app);

        foreach (var (key, original) in _originals)
        {
            // Orbit itself just means the built-ins — no copying needed.
            if (theme == NeonOrbit)
            {
                // Removing the app-level override lets lookups fall through to the merged Orbit
                // dictionary again, so Orbit needs no copies.
                app.Resources.Remove(key);
                continue;
            }
            var value = Recolor(key, original, theme);
            // Null leaves any earlier value for this key in place. Only GlassShineBrush returns
            // null here, and it is never written.
            if (value != null)
                app.Resources[key] = value;
        }

        // Runs after the resources are written, on every Show, so Wpf.Ui's own light or dark
        // resources follow the theme's Light flag.
        Wpf.Ui.Appearance.ApplicationThemeManager.Apply(
            theme.Light
                ? Wpf.Ui.Appearance.ApplicationTheme.Light
                : Wpf.Ui.Appearance.ApplicationTheme.Dark,
            Wpf.Ui.Controls.WindowBackdropType.None,
            false);

        // Compared before Current is updated. Changed still fires below on every call, including
        // repeats of the same theme and previews.
        var switched = theme != Current;
        Current = theme;
        // Logged only on a switch, not on every repeat of the same theme.
        if (switched)
            AppLog.Info($"Theme: {theme.Name}" + (_choice == FollowWindows ? " (following Windows)" : ""));
        Changed?.Invoke();
    }

    // What the theme's own resources are, before anything has been put
    // over them — captured once, so Orbit can be shown at any time.
    private static Dictionary<object, object> Capture(System.Windows.Application app)
    {
        // First throws if no merged dictionary's Source contains Orbit.xaml (matched ignoring
        // case), so that dictionary must be merged before any theme is shown.
        var dict = app.Resources.MergedDictionaries
            .First(d => d.Source?.OriginalString.Contains("Orbit.xaml", System.StringComparison.OrdinalIgnoreCase) ?? false);
        // Only these four value types are recoloured; every other Orbit resource is left to the
        // merged dictionary under every theme.
        return dict.Keys.Cast<object>()
            .Where(k => dict[k] is Color or SolidColorBrush or GradientBrush or System.Windows.Media.Effects.DropShadowEffect)
            .ToDictionary(k => k, k => dict[k]);
    }

    // Light tracks Windows too — only the automatic choice. Someone who
    // picked Daylight sees daylight whatever Windows thinks.
    private static bool WindowsUsesLight()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value, or one that is not a DWORD, counts as dark. Only exactly 1
            // means light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 1;
        }
        catch (System.Exception ex) when (ex is System.Security.SecurityException
                                              or System.UnauthorizedAccessException
                                              or System.IO.IOException)
        {
            // No registry: fall back to dark.
            return false;
        }
    }

    // Null hands the original resource back untouched.
    private static object? Recolor(object key, object original, Theme t)
    {
        // Non-string keys become "" and so match none of the named rules; they go straight to the
        // type-based mapping below.
        var name = key as string ?? "";

        // Light themes restate the glass as a white wash, rather than
        // adding keys to the shared resources.
        if (t.Light && LightGlass.TryGetValue(name, out var glass) && original is GradientBrush gradient)
        {
            // The captured original is shared and may be frozen, so the wash is written onto a
            // clone.
            var brush = gradient.CloneCurrentValue();
            // With fewer than two stops the clone is returned uncoloured. Stops between the first
            // and the last keep their cloned colours.
            if (brush.GradientStops.Count >= 2)
            {
                brush.GradientStops[0].Color = Color.FromArgb(glass.Top, 255, 255, 255);
                var stops = brush.GradientStops;
                stops[stops.Count - 1].Color = Color.FromArgb(glass.Bottom, 255, 255, 255);
            }
            brush.Freeze();
            return brush;
        }

        // The panel's backdrop: camo, the flag, the theme's picture, or
        // a sky band.
        if (name == "PanelBackdropBrush" && t.Camo)
            return CamoBrush(t);
        // The order sets precedence: camo beats the flag, the flag beats a picture, and a picture
        // counts only when there is background art. A theme with none of these falls through, and
        // its PanelBackdropBrush is recoloured like any other brush.
        if (name == "PanelBackdropBrush" && t.Flag)
            return FlagBrush(t);
        if (name == "PanelBackdropBrush" && t.Picture && t.Images?.Background != null)
            return PictureBrush(t);
        if (name == "PanelBackdropBrush" && t.Sky)
        {
            var band = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            band.GradientStops.Add(new GradientStop(t.Top, 0));
            band.GradientStops.Add(new GradientStop(t.Mid, 0.55));
            band.GradientStops.Add(new GradientStop(t.Bottom, 1));
            return Frozen(band);
        }

        // The shine keeps whatever the resources already hold.
        if (name == "GlassShineBrush")
            return null;

        // The cards' tags: white normally, the theme's ink on light themes.
        if (name == "InkStrong")
            return Frozen(new SolidColorBrush(t.Light ? t.Ink : System.Windows.Media.Colors.White));

        if (original is Color color)
            return Map(color, t);
        if (original is SolidColorBrush solidBrush)
        {
            // Only Color and Opacity carry over to the new brush. Any other property of the
            // original is dropped.
            var copy = new SolidColorBrush(Map(solidBrush.Color, t)) { Opacity = solidBrush.Opacity };
            return Frozen(copy);
        }
        if (original is GradientBrush gradientBrush)
        {
            // The stop offsets and the geometry are cloned unchanged; only the stop colours pass
            // through Map.
            var copy = gradientBrush.CloneCurrentValue();
            foreach (var stop in copy.GradientStops)
                stop.Color = Map(stop.Color, t);
            return Frozen(copy);
        }
        if (original is System.Windows.Media.Effects.DropShadowEffect shadow)
        {
            // Blur, depth and direction are kept; only the shadow's colour changes.
            var copy = shadow.CloneCurrentValue();
            copy.Color = Map(copy.Color, t);
            return Frozen(copy);
        }
        // Capture keeps only the four types handled above, so values coming from Show never reach
        // this line.
        return null;
    }

    /// <summary>
    /// The flag laid over the theme's own gradient — faded back, tinted
    /// toward the theme, and darkening toward the panel's own edges.
    /// </summary>
    public static Brush FlagBrush(Theme t)
    {
        const int w = 1900, h = 1000;

        var group = new DrawingGroup { ClipGeometry = new RectangleGeometry(new System.Windows.Rect(0, 0, w, h)) };
        var children = group.Children;

        var background = new RadialGradientBrush
        {
            Center = new Point(0.32, 0.42),
            GradientOrigin = new Point(0.32, 0.42),
            RadiusX = 0.75,
            RadiusY = 0.9
        };
        background.GradientStops.Add(new GradientStop(t.Top, 0.0));
        background.GradientStops.Add(new GradientStop(t.Mid, 0.55));
        background.GradientStops.Add(new GradientStop(t.Bottom, 1.0));
        children.Add(new GeometryDrawing(background, null, new RectangleGeometry(new System.Windows.Rect(0, 0, w, h))));

        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // A pack URI, so the image must be built into the app as a resource. OnLoad reads it at
        // EndInit, which lets the bitmap be frozen.
        bitmap.UriSource = new System.Uri($"pack://application:,,,/{FlagImage}");
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();

        // The flag shows at half strength, and the tint laid over it covers it at 120/255, about
        // 47%.
        var flag = new DrawingGroup { Opacity = 0.5 };
        flag.Children.Add(new ImageDrawing(bitmap, FlagArea));

        // Tints the flag toward the theme's bottom colour.
        flag.Children.Add(new GeometryDrawing(
            new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, t.Bottom.R, t.Bottom.G, t.Bottom.B)),
            null, new RectangleGeometry(FlagArea)));

        // Faded out toward the flag's edges.
        flag.OpacityMask = new RadialGradientBrush
        {
            Center = new Point(0.48, 0.45),
            GradientOrigin = new Point(0.4, 0.42),
            RadiusX = 0.55,
            RadiusY = 0.68,
            GradientStops =
            {
                new GradientStop(Colors.Black, 0.0),
                new GradientStop(System.Windows.Media.Color.FromArgb(144, 0, 0, 0), 0.5),
                new GradientStop(Colors.Transparent, 1.0)
            }
        };
        // The flag goes over the gradient and under the two glows added next.
        group.Children.Add(flag);

        children.Add(new GeometryDrawing(new RadialGradientBrush
        {
            Center = new Point(0.2, 0.24),
            GradientOrigin = new Point(0.2, 0.24),
            RadiusX = 0.3,
            RadiusY = 0.45,
            GradientStops =
            {
                new GradientStop(System.Windows.Media.Color.FromArgb(72, t.Accent1.R, t.Accent1.G, t.Accent1.B), 0),
                new GradientStop(System.Windows.Media.Color.FromArgb(0, t.Accent1.R, t.Accent1.G, t.Accent1.B), 1)
            }
        }, null, new RectangleGeometry(new System.Windows.Rect(0, 0, w, h))));
        // Clear out to the middle, then darkening to 128/255 black at the rim.
        children.Add(new GeometryDrawing(new RadialGradientBrush
        {
            Center = new Point(0.45, 0.45),
            GradientOrigin = new Point(0.45, 0.45),
            RadiusX = 0.85,
            RadiusY = 0.9,
            GradientStops =
            {
                new GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0.5),
                new GradientStop(System.Windows.Media.Color.FromArgb(128, 0, 0, 0), 1)
            }
        }, null, new RectangleGeometry(new System.Windows.Rect(0, 0, w, h))));

        // UniformToFill aligned top-left crops only the right or bottom, so the flag's corner
        // keeps its place.
        return Frozen(new DrawingBrush(group)
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = System.Windows.Media.AlignmentX.Left,
            AlignmentY = System.Windows.Media.AlignmentY.Top,
            Viewbox = new System.Windows.Rect(0, 0, w, h),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute
        });
    }

    /// <summary>
    /// The theme's background art placed over the theme's gradient and
    /// faded toward its edges.
    /// </summary>
    public static Brush PictureBrush(Theme t)
    {
        const int width = 1900, height = 1000;

        var group = new DrawingGroup { ClipGeometry = new RectangleGeometry(new System.Windows.Rect(0, 0, width, height)) };
        var children = group.Children;

        // Sky themes get a plain top-to-bottom gradient here (angle 90), without Mid.
        System.Windows.Media.GradientBrush background = t.Sky
            ? new LinearGradientBrush(t.Top, t.Bottom, 90)
            : new RadialGradientBrush
            {
                Center = new Point(0.32, 0.42),
                GradientOrigin = new Point(0.32, 0.42),
                RadiusX = 0.75,
                RadiusY = 0.9,
                GradientStops =
                {
                    new GradientStop(t.Top, 0),
                    new GradientStop(t.Mid, 0.55),
                    new GradientStop(t.Bottom, 1)
                }
            };
        children.Add(new GeometryDrawing(background, null, new RectangleGeometry(new System.Windows.Rect(0, 0, width, height))));

        // With no background art, or art that does not decode, only the gradient is drawn.
        if (t.Images is { Background: { } artwork })
        if (ThemeImage.Decode(artwork) is System.Windows.Media.Imaging.BitmapSource image)
        {
            // Size is a fraction of the 1900 width, and Max guards against a zero-width image.
            // Example: Size 0.5 and a 1000 px wide image give scale 0.95, so the image is drawn
            // 950 wide.
            var scale = width * t.Images.Size / System.Math.Max(1, image.PixelWidth);
            var size = new System.Windows.Size(
                image.PixelWidth * scale, image.PixelHeight * scale);
            // X and Y place the image's centre as fractions of the canvas. Example: X 0.5 centres
            // it at 950.
            var rect = new System.Windows.Rect(
                width * t.Images.X - size.Width / 2,
                height * t.Images.Y - size.Height / 2,
                size.Width, size.Height);

            var layer = new DrawingGroup { Opacity = t.Images.Strength };
            layer.Children.Add(new ImageDrawing(image, rect));
            // With no Center or radius set, the mask fades from the middle of the layer's own
            // bounds to its edges.
            layer.OpacityMask = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Colors.Black, 0),
                    new GradientStop(System.Windows.Media.Color.FromArgb(176, 0, 0, 0), 0.6),
                    new GradientStop(Colors.Transparent, 1)
                }
            };
            group.Children.Add(layer);
        }

        return Frozen(new DrawingBrush(group)
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = System.Windows.Media.AlignmentX.Left,
            AlignmentY = System.Windows.Media.AlignmentY.Top,
            Viewbox = new System.Windows.Rect(0, 0, width, height),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute
        });
    }

    /// <summary>
    /// A theme's preview card: its backdrop, with the dial and the ring
    /// art behind and in front of it at the right.
    /// </summary>
    public static Brush CardBrush(Theme t)
    {
        // What the panel shows without its image, at the panel's own size.
        Brush background = t.Picture && t.Images?.Background != null
            ? PictureBrush(t)
            : t.Camo
                ? CamoBrush(t)
                : t.Flag
                    ? FlagBrush(t)
                    : Frozen(new LinearGradientBrush(t.Top, t.Bottom, 90));

        // A wider canvas than the 1900 × 1000 backdrop brushes, which are stretched to fill it.
        const double width = 2885, height = 1000;
        // The dial and the arc behind it and in front of it, over the
        // panel's own plain background, clipped to its bounds.
        var images = t.Images;
        var group = new DrawingGroup
        {
            ClipGeometry = new RectangleGeometry(new System.Windows.Rect(0, 0, width, height))
        };
        group.Children.Add(new GeometryDrawing(background, null,
            new RectangleGeometry(new System.Windows.Rect(0, 0, width, height))));

        const double size = 920;
        // Example: the ring rect is 1472 × 920, placed 40 in from the right and top edges at x
        // 1373, so its centre is (2109, 500). The dial radius is 460 × 136/150 ≈ 417.
        var rect = new System.Windows.Rect(width - 40 - size * 1.6, 40, size * 1.6, size);
        // The behind art is drawn before the dial and the front art after it; this order is what
        // layers the dial between the two plates.
        var arc = ThemeImage.Decode(images?.Behind);
        if (arc != null)
            group.Children.Add(new ImageDrawing(arc, rect));

        // The dial drawn anew, centred on the ring art.
        group.Children.Add(CardDial(t,
            new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2),
            size / 2 * 136.0 / 150.0));

        var front = ThemeImage.Decode(images?.Front);
        if (front != null)
            group.Children.Add(new ImageDrawing(front, rect));

        // Aligned right, so UniformToFill crops from the left and the dial stays in view.
        return Frozen(new DrawingBrush(group)
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = System.Windows.Media.AlignmentX.Right,
            AlignmentY = System.Windows.Media.AlignmentY.Center,
            Viewbox = new System.Windows.Rect(0, 0, width, height),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute
        });
    }

    // The round dial, drawn anew in the theme's colours: the face, its
    // ticks, a gradient sweep up to the needle and the reading.
    private static Drawing CardDial(Theme t, Point center, double radius)
    {
        // Colours are written as Orbit's and pass through Map, so the dial takes the theme's
        // palette. Pen colours passed to Solid are mapped too.
        System.Windows.Media.Color M(System.Windows.Media.Color color) => Map(color, t);
        Brush Solid(System.Windows.Media.Color color) => new SolidColorBrush(M(color));

        // Light themes draw the needle and reading in their ink, where
        // white would vanish.
        var daylight = t.Light;

        // Works in a 300 × 300 box centred on (150, 150). Since y grows downward, angles run
        // clockwise from the right.
        Point On(double degrees, double r) => new(
            150 + r * System.Math.Cos(degrees * System.Math.PI / 180),
            150 + r * System.Math.Sin(degrees * System.Math.PI / 180));

        // The large-arc flag is set for sweeps over 180°, which the 240° track needs.
        Geometry Arc(double from, double to, double r) => new PathGeometry(new[]
        {
            new PathFigure(On(from, r), new PathSegment[]
            {
                new ArcSegment(On(to, r), new System.Windows.Size(r, r), 0, to - from > 180, SweepDirection.Clockwise, true)
            }, false)
        });

        var group = new DrawingGroup();

        // The face, then ticks from 88 to 108 in half steps, long ones on
        // every even number.
        var faceBrush = new RadialGradientBrush { GradientOrigin = new Point(0.38, 0.28), Center = new Point(0.42, 0.36), RadiusX = 0.8, RadiusY = 0.8 };
        faceBrush.GradientStops.Add(new GradientStop(M(System.Windows.Media.Color.FromRgb(0x3B, 0x3A, 0x8F)), 0));
        faceBrush.GradientStops.Add(new GradientStop(M(System.Windows.Media.Color.FromRgb(0x14, 0x12, 0x3F)), 0.6));
        faceBrush.GradientStops.Add(new GradientStop(M(System.Windows.Media.Color.FromRgb(0x07, 0x06, 0x1C)), 1));
        group.Children.Add(new GeometryDrawing(faceBrush,
            new Pen(Solid(System.Windows.Media.Color.FromArgb(89, 0xA0, 0xDC, 0xFF)), 2.5),
            new EllipseGeometry(new Point(150, 150), 136, 136)));
        // Steps of 0.5 are exact in binary, and the 108.0001 bound lets 108 itself through, giving
        // 41 ticks.
        for (var i = 88.0; i <= 108.0001; i += 0.5)
        {
            var major = System.Math.Abs(i % 2) < 0.001;
            // Maps 88 to 150° and 108 to 390° (30°), 12° per unit. Example: 98 lands at 270°,
            // straight up.
            var a = 150 + 240 * (i - 88) / 20;
            group.Children.Add(new GeometryDrawing(null,
                new Pen(Solid(major
                    ? System.Windows.Media.Color.FromArgb(217, 0xEB, 0xF5, 0xFF)
                    : System.Windows.Media.Color.FromArgb(96, 0xDC, 0xEB, 0xFF)), major ? 3 : 1.6),
                new LineGeometry(On(a, 124 - (major ? 8 : 4)), On(a, 127))));
        }

        // The sweep: a faint track over the whole range, then the
        // gradient from cyan to magenta up to the needle.
        var sweep = new GradientStopCollection();
        sweep.Add(new GradientStop(M(System.Windows.Media.Color.FromRgb(0x22, 0xE6, 0xFF)), 0));
        sweep.Add(new GradientStop(M(System.Windows.Media.Color.FromRgb(0x8A, 0x6B, 0xFF)), 0.55));
        sweep.Add(new GradientStop(M(System.Windows.Media.Color.FromRgb(0xFF, 0x3D, 0xF0)), 1));
        var sweepBrush = new LinearGradientBrush(sweep, new Point(0, 1), new Point(1, 0));
        System.Func<Pen, Pen> roundCap = pen =>
        {
            pen.StartLineCap = pen.EndLineCap = PenLineCap.Round;
            return pen;
        };
        group.Children.Add(new GeometryDrawing(null,
            roundCap(new Pen(Solid(System.Windows.Media.Color.FromArgb(26, 0xFF, 0xFF, 0xFF)), 14)),
            Arc(150, 390, 110)));
        // The lit part of the track, up to the needle at 312 degrees.
        var needle = 312;
        // The needle at 312° reads (312 − 150) / 12 + 88 = 101.5, the same figure the digits show.
        group.Children.Add(new GeometryDrawing(null,
            roundCap(new Pen(sweepBrush, 14)), Arc(150, needle, 110)));
        var needleBrush = new SolidColorBrush(daylight ? t.Ink : System.Windows.Media.Colors.White);
        group.Children.Add(new GeometryDrawing(null,
            roundCap(new Pen(needleBrush, 4)),
            new LineGeometry(On(needle, 58), On(needle, 100))));
        group.Children.Add(new GeometryDrawing(needleBrush, null,
            new EllipseGeometry(On(needle, 110), 9, 9)));

        // The reading at the centre, in the number font.
        var numberFont = System.Windows.Application.Current?.TryFindResource("NumberFont") as System.Windows.Media.FontFamily;
        // Without a NumberFont resource the dial is drawn with no digits.
        if (numberFont != null)
        {
            var digits = new System.Windows.Media.FormattedText(
                101.5.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(numberFont, System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal),
                54, needleBrush, 1.0);
            group.Children.Add(new GeometryDrawing(needleBrush, null,
                digits.BuildGeometry(new Point(150 - digits.Width / 2, 120))));
        }

        // Scales the 136-unit face to the requested radius and moves the box centre onto center.
        // Example: radius 417 gives a scale of about 3.07.
        var scale = radius / 136;
        group.Transform = new MatrixTransform(
            scale, 0, 0, scale,
            center.X - 150 * scale, center.Y - 150 * scale);
        return group;
    }

    /// <summary>
    /// Camouflage as wallpaper — blobby patches in the theme's colours and
    /// scattered branches, tiled edge to edge over a square.
    /// </summary>
    public static Brush CamoBrush(Theme t)
    {
        // One square of the print, repeated edge to edge.
        const double s = CamoTile;

        // The patch colours come from the theme, one of them tinted
        // toward the theme's camo shade.
        var shade = Mix(t.Top, t.CamoShade ?? System.Windows.Media.Color.FromRgb(0x6B, 0x5B, 0x3A), 0.45);
        // Shade and Top appear twice each. Over 26 patches that gives 11 shade, 10 Top and 5 of
        // the Mid–Bottom mix.
        var dark = new[]
        {
            shade,
            t.Top,
            Mix(t.Mid, t.Bottom, 0.6),
            shade,
            t.Top
        };
        var darkest = Mix(t.Bottom, Colors.Black, 0.2);

        var group = new DrawingGroup();

        // Drawn again one tile over in each direction, or the shapes would
        // stop dead at an edge and leave a straight seam.
        void Tiled(Geometry shape, System.Windows.Media.Color color)
        {
            var brush = new SolidColorBrush(color);
            // Nine copies (the tile plus its eight neighbours) suffice because no patch or branch
            // reaches anywhere near 520 from its origin.
            foreach (var dx in new[] { -s, 0, s })
            foreach (var dy in new[] { -s, 0, s })
                group.Children.Add(new GeometryDrawing(brush, null, Shifted(shape, dx, dy)));
        }

        // Mid fills the tile first, showing between the patches.
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(t.Mid), null,
            new RectangleGeometry(new System.Windows.Rect(0, 0, s, s))));

        // Seeded, so every launch draws the same print.
        var random = new System.Random(CamoSeed);
        // Patches and branches draw from one seeded sequence, so changing a count, or how many
        // numbers Patch or Branch takes, changes every shape drawn after it.
        const int patches = 26;
        for (var i = 0; i < patches; i++)
            Tiled(Patch(new Point(random.NextDouble() * s, random.NextDouble() * s),
                44 + random.NextDouble() * 58, random), dark[i % dark.Length]);

        // Branches in the darkest shade.
        const int branches = 16;
        for (var i = 0; i < branches; i++)
            Tiled(Branch(new Point(random.NextDouble() * s, random.NextDouble() * s),
                50 + random.NextDouble() * 70, random), darkest);

        // Nothing of the print may spill past the tile, or the gaps show.
        group.ClipGeometry = new RectangleGeometry(new System.Windows.Rect(0, 0, s, s));

        // An absolute 520 viewport with Stretch None keeps the print at the same scale on every
        // card width.
        return Frozen(new DrawingBrush(group)
        {
            TileMode = System.Windows.Media.TileMode.Tile,
            Stretch = Stretch.None,
            Viewport = new System.Windows.Rect(0, 0, s, s),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewbox = new System.Windows.Rect(0, 0, s, s),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute
        });
    }

    private static Geometry Patch(Point center, double size, System.Random random)
    {
        // Patches are stretched 1.4–2.0 times across, squashed to 0.7 down, and tilted up to ±0.3
        // rad. With a size up to 102 and reach up to 1.1, the farthest point stays within about
        // 225 of the centre.
        var stretch = 1.4 + random.NextDouble() * 0.6;
        var tilt = (random.NextDouble() - 0.5) * 0.6;

        var points = Enumerable.Range(0, 16).Select(k =>
        {
            // A quarter-step of jitter, so no two patches come out the
            // same shape.
            var angle = k * 2 * System.Math.PI / 16 + random.NextDouble() * 0.25;
            var reach = size * (0.35 + random.NextDouble() * 0.75);
            var dx = reach * System.Math.Cos(angle) * stretch;
            var dy = reach * System.Math.Sin(angle) * 0.7;
            return new Point(center.X + dx * System.Math.Cos(tilt) - dy * System.Math.Sin(tilt),
                             center.Y + dx * System.Math.Sin(tilt) + dy * System.Math.Cos(tilt));
        }).ToArray();

        var figure = new PathFigure { StartPoint = points[0], IsClosed = true };
        figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
        var path = new PathGeometry();
        path.Figures.Add(figure);
        return path;
    }

    private static Geometry Branch(Point start, double length, System.Random random)
    {
        var geometry = new GeometryGroup();
        void Stroke(Point from, double angle, double len, double width)
        {
            const int steps = 5;
            var left = new List<Point>();
            var right = new List<Point>();
            for (var i = 0; i <= steps; i++)
            {
                var t = (double)i / steps;
                // The angle drifts by up to ±0.2 on every step, the first included, so even the
                // base of a branch bends.
                angle += (random.NextDouble() - 0.5) * 0.4;
                var spine = new Point(from.X + System.Math.Cos(angle) * len * t,
                                      from.Y + System.Math.Sin(angle) * len * t);
                // Tapers from the full width at the start to 30% at the tip.
                var half = width * (1 - t * 0.7);
                left.Add(new Point(spine.X - System.Math.Sin(angle) * half,
                                   spine.Y + System.Math.Cos(angle) * half));
                right.Add(new Point(spine.X + System.Math.Sin(angle) * half,
                                    spine.Y - System.Math.Cos(angle) * half));
            }
            // The right edge is reversed so the outline runs out along one side and back along the
            // other.
            right.Reverse();
            var points = left.Concat(right).ToArray();
            var figure = new PathFigure { StartPoint = points[0], IsClosed = true };
            figure.Segments.Add(new PolyLineSegment(points.Skip(1), true));
            var path = new PathGeometry();
            path.Figures.Add(figure);
            geometry.Children.Add(path);
        }
        // Within ±0.45 rad of horizontal, flipped to face left half the time.
        var heading = (random.NextDouble() - 0.5) * 0.9 +
                      (random.Next(2) == 0 ? 0 : System.Math.PI);
        Stroke(start, heading, length, 6 + random.NextDouble() * 4);
        // The twig starts 45% along the straight heading, not the drifted spine, and leaves it at
        // ±0.7 rad at half the length.
        Stroke(new Point(start.X + System.Math.Cos(heading) * length * 0.45,
                         start.Y + System.Math.Sin(heading) * length * 0.45),
               heading + (random.Next(2) == 0 ? 0.7 : -0.7), length * 0.5, 4 + random.NextDouble() * 2);
        return geometry;
    }

    private static System.Windows.Point Mid(System.Windows.Point a, System.Windows.Point b) =>
        new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    private static Geometry Shifted(Geometry geometry, double dx, double dy)
    {
        // Cloned so each copy gets its own offset without moving the shared shape.
        var copy = geometry.Clone();
        copy.Transform = new TranslateTransform(dx, dy);
        return copy;
    }

    private static T Frozen<T>(T freezable) where T : System.Windows.Freezable
    {
        // A freezable that cannot be frozen is returned live rather than throwing.
        if (freezable.CanFreeze)
            freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Orbit's own colours each have a job. Under another theme the same
    /// colour keeps its job and takes that theme's palette for it; any
    /// other colour stays as it is.
    /// </summary>
    public static System.Windows.Media.Color Map(System.Windows.Media.Color color, Theme t)
    {
        if (t == NeonOrbit)
            return color;

        // Matched on the bare RGB; the source alpha is kept.
        var key = ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
        // The switch is keyed on Orbit's exact RGB values, so a resource colour that drifts by one
        // digit stops following the theme. Example: 0x8022E6FF (alpha 0x80) under a theme whose
        // Accent1 is 0x2DE2FF comes back as 0x802DE2FF.
        var mapped = key switch
        {
            0x22E6FF => t.Accent1,    // cyan
            0x8A6BFF => t.Accent2,    // violet
            0xFF3DF0 => t.Accent3,    // magenta
            0x8FF4FF => t.InkAccent,  // accent cyan
            0xB8FBFF => t.Light ? t.InkAccent : Mix(t.InkAccent, Colors.White, 0.4), // light accent cyan
            0xD7B8FF => Mix(t.Accent2, Colors.White, t.Light ? 0.7 : 0.55), // pale violet
            0xA0DCFF => t.Stroke,     // rule
            0xDCEBFF or 0xEAF4FF or 0xEBF5FF => t.Ink, // near-white
            0xC9D6F2 => t.InkSoft,    // secondary text
            0x9FB3DC => t.InkFaint,   // tertiary text
            0x1C1655 => t.Top,        // band gradient
            0x0B0D26 => t.Mid,
            0x070A1A => t.Bottom,
            0x121433 or 0x141838 => t.Card, // card fill
            0x3B3A8F => t.Light ? Mix(t.Card, t.Accent2, 0.08) : Mix(t.Top, t.Accent2, 0.35),
            0x14123F => t.Light ? Mix(t.Card, t.Bottom, 0.5) : Mix(t.Mid, t.Top, 0.5),
            0x07061C => t.Light ? t.Top : t.Bottom,
            0xFF9CF6 => t.Light ? t.Accent3 : Mix(t.Accent3, Colors.White, 0.45), // light magenta
            0xFFD7A8 => t.Light ? System.Windows.Media.Color.FromRgb(0x8A, 0x4B, 0x00) : color, // amber
            0xFF8FA3 => t.Light ? System.Windows.Media.Color.FromRgb(0xB3, 0x24, 0x3F) : color, // red
            0xFFFFFF when t.Light && color.A < 255 => System.Windows.Media.Color.FromRgb(0x1A, 0x1F, 0x3D), // white glow → dark ink
            _ => color
        };
        // Only the mapped RGB is taken; the alpha always comes from the source colour, even where
        // the mapped colour carries its own.
        return System.Windows.Media.Color.FromArgb(color.A, mapped.R, mapped.G, mapped.B);
    }

    /// <summary>
    /// Amount 0 gives a and 1 gives b, and the result is always opaque. Example: black to white at
    /// 0.45 gives 114.75 per channel, rounded to 115 (0x73). Callers keep amount within 0..1, or a
    /// channel can leave 0..255 before the byte cast.
    /// </summary>
    internal static System.Windows.Media.Color Mix(System.Windows.Media.Color a, System.Windows.Media.Color b, double amount) => System.Windows.Media.Color.FromRgb(
        (byte)System.Math.Round(a.R + (b.R - a.R) * amount),
        (byte)System.Math.Round(a.G + (b.G - a.G) * amount),
        (byte)System.Math.Round(a.B + (b.B - a.B) * amount));
}
