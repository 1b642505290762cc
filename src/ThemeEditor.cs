/*
 * Keeps an editable copy of a theme: twelve grouped color slots plus a camo shade, four picture
 * slots, picture placement sliders, a background choice, tags and maker fields. Changes to slots,
 * pictures, sliders, Light, Background and the maker fields call Schedule, which restarts a 120 ms
 * timer. When it fires, ShowNow turns the current state into a Theme through Build, rates the four
 * text colors for contrast and hands the theme to ThemeManager.Preview. Picture files arrive
 * through UseLogo and UsePicture, and their complaints are sent by Say to one of three message
 * properties. The note properties are worked out fresh on each read and refreshed by change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMBrowser.Services;

namespace FMBrowser;

/// <summary>
/// Editing a theme (or starting a new one): every color as a slot, the pictures, the whole look
/// previewed as it's changed, and the legibility check shown underneath.
/// </summary>
public sealed partial class ThemeEditor : ObservableObject
{
    /// <summary>
    /// from supplies the starting colors, pictures and background; editing is the custom theme
    /// being changed, or null when a new one is being made.
    /// </summary>
    public ThemeEditor(Theme from, Theme? editing)
    {
        Editing = editing;
        // A new theme is named after its source plus " custom", cleaned, with "My theme" when
        // cleaning leaves nothing, then made unique among the custom themes' names.
        Name    = editing?.Name ?? ThemeFile.UniqueName(ThemeFile.CleanName(from.Name + " custom") ?? "My theme",
                                                        ThemeManager.Custom.Select(t => t.Name));
        Light      = from.Light;
        // First throws if the source's background value matches none of the five options.
        Background = Backgrounds.First(b => b.Value == ThemeFile.BackgroundOf(from));

        // Local shorthand so the slot lists below stay one line per color.
        static ColorSlot S(string key, string label, string hint, Color c) => new(key, label, hint, c);
        Tags      = string.Join(", ", ThemeManager.TagsOf(from));

        var maker = editing?.Maker;
        // A maker called "You" shows as blank, and the tagline "A custom theme" is dropped, but
        // the maker's site is kept whatever the name.
        MadeBy     = maker is { Name: not "You" } ? maker.Name : "";
        MadeByUrl  = maker?.Url ?? "";
        MadeByLine = maker is { Name: not "You", Line: { } line and not "A custom theme" } ? line : "";

        // Grouped, one picker apiece.
        Groups =
        [
            new("The light", "What lights up: the dial's arc, the play button, the equalizer, chosen chips. It runs from the first to the last.",
            [
                S("accent1", "First", "Where the light starts", from.Accent1),
                S("accent2", "Middle", "Its middle", from.Accent2),
                S("accent3", "Last", "Where it ends", from.Accent3),
            ]),
            new("The night", "The background: glowing out from behind the dial (or top to bottom for a sky), and the cards on it.",
            [
                S("nightTop", "Glow", "Behind the dial, or the sky's top", from.Top),
                S("nightMiddle", "Middle", "Halfway out", from.Mid),
                S("nightBottom", "Edges", "The darkest part, at the edges", from.Bottom),
                S("cards", "Cards", "Panels and pop-ups", from.Card),
            ]),
            new("The text", "Words on the night. The check below says how well each one reads.",
            [
                S("ink", "Text", "Names and headings", from.Ink),
                S("inkSoft", "Soft text", "What's on, descriptions", from.InkSoft),
                S("inkFaint", "Faint text", "Captions and counts", from.InkFaint),
                S("inkAccent", "Accent text", "Links and highlights", from.InkAccent),
            ]),
            new("The lines", "Edges of the glass panels and controls.",
            [
                S("line", "Lines", "Panel and control edges", from.Stroke),
            ]),
        ];
        // The camo's shade color.
        CamoShade = S("camoShade", "Camo shade", "The color mixed into the camo's light patches",
                      from.CamoShade ?? Color.FromRgb(107, 91, 58));

        // With no pictures on the source, placement starts at strength 0.5, X 0.3, Y 0.3 and size
        // 0.8, going by the argument order Build uses.
        var img = from.Images ?? new ThemeImages(null, null, null, null, 0.5, 0.3, 0.3, 0.8, null);
        Front      = new PictureSlot("frontOfDial", "In front of the dial", "Over the dial, like the frog's fingers on its rim", img.Front);
        Behind     = new PictureSlot("behindDial", "Behind the dial", "Under the dial, like the frog peeking out from behind it", img.Behind);
        BackgroundPicture = new PictureSlot("background", "Picture", "In the window's night, faded at its edges, like Patriot's flag", img.Background);
        // The animation sheet is carried over only when there is logo picture data to go with it.
        Logo       = new PictureSlot("logo", "Logo", "Shown under the equalizer as Theme by: a picture, or an animation (a GIF, an animated WebP, or several PNG frames chosen together)",
                                     img.Logo) { Sheet = img.Logo is null ? null : img.LogoSheet };

        // Layers holds just the two dial layers; Pictures holds all four and drives the change
        // subscriptions below.
        Layers   = [Front, Behind];
        Pictures = [Front, Behind, BackgroundPicture, Logo];

        Strength    = img.Strength;
        PictureX    = img.X;
        PictureY    = img.Y;
        PictureSize = img.Size;

        // A picture change can flip BackgroundPicture.HasPicture, so IsPicture is announced again
        // before the repaint.
        foreach (var p in Pictures)
            p.Changed += () => { OnPropertyChanged(nameof(IsPicture)); Schedule(); };
        // CamoShade isn't in any group, so it needs its own subscription on the next line.
        foreach (var slot in Slots)
            slot.Changed += Schedule;
        CamoShade.Changed += Schedule;

        // The tick stops the timer before painting, so each burst of changes gives exactly one
        // repaint.
        _preview = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
        _preview.Tick += (_, _) => { _preview.Stop(); ShowNow(); };
        // Fills ContrastLines and the preview straight away instead of waiting for the first
        // change.
        ShowNow();
    }

    readonly DispatcherTimer _preview;

    public Theme? Editing { get; }
    public string Title => Editing is null ? "New theme" : "Edit " + Editing.Name;

    /// <summary>
    /// The Value strings here are the ones IsCamo, IsPicture, IsPictureBackground and Build compare
    /// against.
    /// </summary>
    public static IReadOnlyList<Option<string>> Backgrounds { get; } = new[]
    {
        new Option<string>("glow",    "Glow (from behind the dial)"),
        new Option<string>("sky",     "Sky (top to bottom)"),
        new Option<string>("camo",    "Camo"),
        new Option<string>("flag",    "Flag (the US flag behind the dial)"),
        new Option<string>("picture", "Picture"),
    };

    public IReadOnlyList<SlotGroup> Groups { get; }
    public ColorSlot CamoShade { get; }
    /// <summary>
    /// Flattened from Groups each time it's read; Build's dictionary needs every key to be distinct
    /// and all twelve names it looks up to be present.
    /// </summary>
    IEnumerable<ColorSlot> Slots => Groups.SelectMany(g => g.Slots);
    public PictureSlot Front { get; }
    public PictureSlot Behind { get; }
    public PictureSlot BackgroundPicture { get; }
    public PictureSlot Logo { get; }
    public IReadOnlyList<PictureSlot> Layers { get; }
    public IReadOnlyList<PictureSlot> Pictures { get; }

    /// <summary>
    /// The 1.6 is printed through the "0.#" format, so it reads as "1.6" with the current culture's
    /// decimal mark.
    /// </summary>
    public static string LayerSpec =>
        $"A picture {1.6:0.#} times as wide as it's tall (1600 x 1000 is ideal), "
        + "with a see-through background (PNG). The dial fills the middle square; whatever you draw outside it shows around the dial, and the picture grows and shrinks with the dial. Save a layer template to draw on.";

    [ObservableProperty] public partial double Strength { get; set; }
    [ObservableProperty] public partial double PictureX { get; set; }
    [ObservableProperty] public partial double PictureY { get; set; }
    [ObservableProperty] public partial double PictureSize { get; set; }
    [ObservableProperty] public partial string PictureMessage { get; set; } = "";
    /// <summary>Whether the theme shows the picture backdrop: the picture background, with a picture chosen.</summary>
    public bool IsPicture => Background.Value == "picture" && BackgroundPicture.HasPicture;

    /// <summary>
    /// The logo accepts several files and GIF or WebP as well; the other slots take one PNG or
    /// JPEG.
    /// </summary>
    [RelayCommand]
    void ChoosePicture(PictureSlot? slot)
    {
        if (slot is null) return;
        bool logo = slot == Logo;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title  = logo ? "Logo: choose a picture, an animation, or several PNG frames" : slot.Label + ": choose a picture",
            Filter = logo
                   ? "Pictures and animations (*.png; *.jpg; *.gif; *.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp"
                   : "Pictures (*.png; *.jpg)|*.png;*.jpg;*.jpeg",
            Multiselect = logo,
        };
        // ShowDialog gives a nullable bool, so both false and null count as a cancel.
        if (dialog.ShowDialog() is not true) return;
        if (logo)
            UseLogo(dialog.FileNames);
        else
            UsePicture(slot, dialog.FileName);
    }

    /// <summary>One or more files chosen: a single file is a picture or an animation; several pictures
    /// are the frames of an animation.</summary>
    internal void UseLogo(IReadOnlyList<string> paths)
    {
        try
        {
            // Times are summed and divided by 1000 for seconds: ten frames at 100 each make 1000,
            // shown as "1 s a loop".
            var (bytes, sheet) = LogoAnimation.Load(paths);
            LogoMessage = sheet is null ? "" : $"An animation of {sheet.Frames} frames, {sheet.Times.Sum() / 1000.0:0.#} s a loop.";
            // Clearing the sheet before setting the bytes means the new picture is never paired
            // with the previous animation's frames.
            Logo.Sheet = null;                 // the old sheet goes with the old picture
            Logo.Bytes = bytes;
            Logo.Sheet = sheet;
        }
        catch (ThemeFileException e) { LogoMessage = e.Message; }
    }

    internal void UsePicture(PictureSlot slot, string path)
    {
        try
        {
            var file = new System.IO.FileInfo(path);
            // The size is checked from the file entry before anything is read, so an oversized
            // file is never loaded.
            if (file.Length > ThemeImage.MaxBytes)
            {
                Say(slot, "That picture is too big: pictures can be up to 2 MB.");
                return;
            }
            var bytes = System.IO.File.ReadAllBytes(path);
            // Check returns null when the bytes are acceptable, or a message to show otherwise.
            string? problem = ThemeImage.Check(bytes);
            if (problem is not null)
            {
                Say(slot, problem);
                return;
            }
            // A good picture clears any earlier complaint under its slot.
            Say(slot, "");
            slot.Sheet = null;                 // a fresh picture starts as one still image
            slot.Bytes = bytes;
            // Setting Background runs OnBackgroundChanged, which refreshes the picture flags and
            // schedules a repaint.
            if (slot == BackgroundPicture)     // choosing a picture for the backdrop switches to it
                Background = Backgrounds.First(b => b.Value == "picture");
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Say(slot, "Couldn't read that picture: " + e.Message);
        }
    }

    [RelayCommand]
    void SavePictureCopy(PictureSlot? slot)
    {
        // Nothing is offered when there's no slot or the slot holds no picture.
        byte[]? bytes = slot?.Bytes;
        if (bytes is null) return;
        // Anything that isn't recognised as PNG is saved with the JPEG extension and filter.
        string ext = ThemeImage.IsPng(bytes) ? ".png" : ".jpg";
        // The suggested name is the cleaned theme name (or "Theme"), a dash and the slot label,
        // passed through FileNameFor with any ".fmtheme" in the result swapped for the picture
        // extension.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title      = slot!.Label + ": save a copy",
            FileName   = ThemeFile.FileNameFor((ThemeFile.CleanName(Name) ?? "Theme") + " - " + slot.Label).Replace(".fmtheme", ext),
            Filter     = ext == ".png" ? "PNG picture (*.png)|*.png" : "JPEG picture (*.jpg)|*.jpg",
            DefaultExt = ext,
        };
        if (dialog.ShowDialog() is true)
            SaveBytes(dialog.FileName, bytes, slot);
    }

    [RelayCommand]
    void SaveLayerTemplate()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Save a layer template",
            FileName   = "FM Browser layer template.png",
            Filter     = "PNG picture (*.png)|*.png",
            DefaultExt = ".png",
        };
        // The template comes from a built-in resource; with no slot given, any save error shows
        // under the pictures.
        if (dialog.ShowDialog() is true)
            SaveBytes(dialog.FileName, ThemeImage.BuiltIn("layer-template.png"));
    }

    /// <summary>
    /// Only I/O and permission errors are caught; a successful save clears the message for that
    /// slot.
    /// </summary>
    void SaveBytes(string path, byte[] bytes, PictureSlot? slot = null)
    {
        try
        {
            System.IO.File.WriteAllBytes(path, bytes);
            Say(slot, "");
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Say(slot, "Couldn't save it there: " + e.Message);
        }
    }

    /// <summary>Logo complaints go under the logo, background complaints under the background, and
    /// the rest under the pictures.</summary>
    void Say(PictureSlot? slot, string message)
    {
        // A null slot, or one of the two dial layers, falls through to PictureMessage.
        if (slot is not null && slot == Logo)
            LogoMessage = message;
        else if (slot is not null && slot == BackgroundPicture)
            BackgroundMessage = message;
        else
            PictureMessage = message;
    }

    [RelayCommand]
    void RemovePicture(PictureSlot? slot)
    {
        if (slot is null) return;
        // The sheet is cleared first so it never outlives the bytes it describes.
        slot.Sheet = null;                      // the sheet goes with the picture it was set on
        slot.Bytes = null;
        Say(slot, "");
    }

    [ObservableProperty] public partial string Name { get; set; }
    [ObservableProperty] public partial bool Light { get; set; }
    [ObservableProperty] public partial Option<string> Background { get; set; }
    [ObservableProperty] public partial string Tags { get; set; } = "";

    /// <summary>Every tag the themes carry, offered as tick boxes.</summary>
    public IReadOnlyList<string> KnownTags { get; } =
        [.. ThemeManager.Every.SelectMany(ThemeManager.TagsOf).Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(t => ThemeManager.GroupRank(t)).ThenBy(t => t, StringComparer.CurrentCultureIgnoreCase)];

    [RelayCommand]
    void ToggleTag(string? tag)
    {
        if (tag is null) return;
        // RemoveAll's count shows whether the tag was present; case is ignored, so toggling "DARK"
        // removes "Dark", while an absent tag is added at the end.
        var chosen = ThemeFile.ParseTags(Tags).ToList();
        if (chosen.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)) == 0)
            chosen.Add(tag);
        Tags = string.Join(", ", chosen);
    }
    [ObservableProperty] public partial string MadeBy { get; set; }
    [ObservableProperty] public partial string MadeByUrl { get; set; }
    [ObservableProperty] public partial string MadeByLine { get; set; } = "";
    [ObservableProperty] public partial string BackgroundMessage { get; set; } = "";
    [ObservableProperty] public partial string LogoMessage { get; set; } = "";
    /// <summary>
    /// ShowNow replaces the whole list on each repaint rather than editing it.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<ContrastLine> ContrastLines { get; set; } = Array.Empty<ContrastLine>();

    /// <summary>
    /// IsPictureBackground follows the choice alone, while IsPicture also needs a picture; the view
    /// can tell "picture chosen but empty" apart.
    /// </summary>
    public bool IsCamo => Background.Value == "camo";
    public bool IsPictureBackground => Background.Value == "picture";

    public string NameNote
    {
        get
        {
            // A name that cleans to nothing is reported, since Build would fall back to "My
            // theme".
            string? clean = ThemeFile.CleanName(Name);
            if (clean is null)
                return "A theme needs a name: without one it's saved as “My theme”.";
            // The theme being edited is left out, so keeping its own name isn't reported as taken.
            var others = ThemeManager.Custom.Where(t => t != Editing).Select(t => t.Name);
            string saved = ThemeFile.UniqueName(clean, others);
            return saved == clean ? "" : $"“{clean}” is taken: it'll be saved as “{saved}”.";
        }
    }

    /// <summary>Notes on the tags typed in the box: the ones cut short, and the ones past the limit
    /// that are left out.</summary>
    public string TagsNote
    {
        get
        {
            var notes = new List<string>();
            var kept  = new List<string>();
            var left  = new List<string>();
            // Tags can be split by commas or semicolons; blanks and case-insensitive repeats are
            // skipped before any limit applies.
            foreach (string raw in Tags.Split(',', ';'))
            {
                string? clean = ThemeFile.CleanTag(raw);
                if (clean is null || kept.Contains(clean, StringComparer.OrdinalIgnoreCase)) continue;
                // Tags past MaxTags are gathered for a single note rather than one note apiece.
                if (kept.Count >= ThemeFile.MaxTags) { left.Add(clean); continue; }
                // The raw text is cleaned as a name to measure its length before truncation, which
                // tells whether CleanTag cut it down.
                if (ThemeFile.CleanName(raw.Replace(",", " "))!.Length > ThemeFile.MaxTag)
                    notes.Add($"“{clean}” is cut to {ThemeFile.MaxTag} letters.");
                kept.Add(clean);
            }
            if (left.Count > 0)
                notes.Insert(0, $"Only the first {ThemeFile.MaxTags} tags are kept: {string.Join(", ", left.Select(t => "“" + t + "”"))} left out.");
            return string.Join(" ", notes);
        }
    }

    /// <summary>Why the maker's site or tagline won't be kept, if they won't: the site has to be a
    /// public https address, and both are kept only with a name.</summary>
    public string MadeByNote
    {
        get
        {
            string url = MadeByUrl.Trim();
            // A site that fails SafeUrl.TryWeb or isn't https is reported first, before the name
            // rule.
            if (url.Length > 0 && (!SafeUrl.TryWeb(url, out var uri, false) || uri.Scheme != Uri.UriSchemeHttps))
                return "The website won't be kept: it has to be an https address on the public web, like https://example.com.";
            // Names whichever of site and tagline would be kept, so the message below matches what
            // was filled in.
            string? kept = url.Length > 0 && ThemeFile.CleanLine(MadeByLine) is not null ? "The website and tagline are"
                         : url.Length > 0 ? "The website is"
                         : ThemeFile.CleanLine(MadeByLine) is not null ? "The tagline is" : null;
            // No note when there's nothing to keep or a usable maker name is present.
            return kept is null || ThemeFile.CleanName(MadeBy) is not null
                ? ""
                : kept + " kept only with a name: add one above.";
        }
    }

    // Something changed: repaint the preview. Coalesced, since changes can come in quick bursts.
    void Schedule()
    {
        // Property callbacks fire during construction, such as Light being set before the timer
        // exists, so early calls are ignored.
        if (_preview is null || Pictures is null) return;   // a change can arrive while the blocks are still being made
        // Stopping then starting restarts the countdown, so only a 120 ms lull after the last
        // change repaints.
        _preview.Stop();
        _preview.Start();
    }

    void ShowNow()
    {
        // Each of the four text colors is rated by Contrast.Worst against the built theme, in a
        // fixed order.
        var theme = Build();
        ContrastLines = new[]
        {
            new ContrastLine("Text", Contrast.Worst(theme, theme.Ink)),
            new ContrastLine("Soft text", Contrast.Worst(theme, theme.InkSoft)),
            new ContrastLine("Faint text", Contrast.Worst(theme, theme.InkFaint)),
            new ContrastLine("Accent text", Contrast.Worst(theme, theme.InkAccent)),
        };
        // The built theme is shown live across the app while editing.
        ThemeManager.Preview(theme);
    }

    /// <summary>The theme as edited. A picture backdrop with no picture saves the glow instead.</summary>
    public Theme Build()
    {
        // Colors are keyed by slot key so the constructor call below can pick them by name.
        var slots = Slots.ToDictionary(s => s.Key, s => s.Color);
        string background = Background.Value;
        // A picture background without a picture is saved as the glow, matching what IsPicture
        // reports.
        if (background == "picture" && !BackgroundPicture.HasPicture)
            background = "glow";
        // Placement values are clamped before saving, and an empty set of images is stored as
        // null.
        var images = new ThemeImages(Logo.Bytes, Front.Bytes, Behind.Bytes, BackgroundPicture.Bytes,
                                     Strength, PictureX, PictureY, PictureSize, Logo.Sheet).Clamped();
        // The sky, camo and flag flags come from the background string; the camo shade is passed
        // only for camo, a blank site becomes null, and an empty name becomes "My theme".
        return new Theme(
            ThemeFile.CleanName(Name) ?? "My theme",
            slots["accent1"], slots["accent2"], slots["accent3"],
            slots["nightTop"], slots["nightMiddle"], slots["nightBottom"],
            slots["cards"], slots["ink"], slots["inkSoft"],
            slots["inkFaint"], slots["inkAccent"], slots["line"],
            Light, background == "sky",
            background == "camo", background == "flag",
            background == "camo" ? CamoShade.Color : null,
            ThemeFile.Maker(ThemeFile.CleanName(MadeBy), MadeByUrl.Trim().Length > 0 ? MadeByUrl.Trim() : null, MadeByLine),
            background == "picture",
            images.IsEmpty ? null : images,
            ThemeFile.ParseTags(Tags));
    }

    /// <summary>
    /// Cancels a repaint that is still pending; the timer starts again on the next change.
    /// </summary>
    public void Stop() => _preview.Stop();

    /// <summary>
    /// Slider moves and the light switch change the look, so each schedules a repaint.
    /// </summary>
    partial void OnStrengthChanged(double value) => Schedule();
    partial void OnPictureXChanged(double value) => Schedule();
    partial void OnPictureYChanged(double value) => Schedule();
    partial void OnPictureSizeChanged(double value) => Schedule();
    /// <summary>
    /// The name only refreshes its note; it doesn't restart the preview timer.
    /// </summary>
    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(NameNote));
    partial void OnLightChanged(bool value) => Schedule();

    /// <summary>
    /// The three background flags depend on Background, so all are announced before the repaint.
    /// </summary>
    partial void OnBackgroundChanged(Option<string> value)
    {
        OnPropertyChanged(nameof(IsCamo));
        OnPropertyChanged(nameof(IsPicture));
        OnPropertyChanged(nameof(IsPictureBackground));
        Schedule();
    }

    /// <summary>
    /// Tags only refresh their note and don't repaint.
    /// </summary>
    partial void OnTagsChanged(string value) => OnPropertyChanged(nameof(TagsNote));

    /// <summary>
    /// The maker goes into the built theme, so it repaints as well as refreshing the note.
    /// </summary>
    partial void OnMadeByChanged(string value)
    {
        Schedule();
        OnPropertyChanged(nameof(MadeByNote));
    }

    partial void OnMadeByUrlChanged(string value)
    {
        Schedule();
        OnPropertyChanged(nameof(MadeByNote));
    }

    partial void OnMadeByLineChanged(string value)
    {
        Schedule();
        OnPropertyChanged(nameof(MadeByNote));
    }
}
