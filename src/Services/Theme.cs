using System.Collections.Generic;
using System.Windows.Media;

namespace FMBrowser.Services;

/// <summary>
/// Record equality compares Tags by list reference, so two themes with equal tag contents in
/// separate lists are unequal.
/// </summary>
public sealed record Theme(
    string Name,
    Color Accent1, Color Accent2, Color Accent3,
    Color Top, Color Mid, Color Bottom, Color Card,
    Color Ink, Color InkSoft, Color InkFaint, Color InkAccent,
    Color Stroke,
    bool Light = false,
    bool Sky = false,
    bool Camo = false,
    bool Flag = false,
    Color? CamoShade = null,
    ThemeMaker? Maker = null,
    bool Picture = false,
    ThemeImages? Images = null,
    IReadOnlyList<string>? Tags = null)
{
    /// <summary>
    /// For the built-ins, which are written as object initialisers naming only what they set: a colour left out is transparent
    /// black, so each built-in names all twelve.
    /// </summary>
    public Theme() : this("", default, default, default, default, default, default, default, default, default, default, default, default)
    {
    }
}

/// <summary>
/// Who made a theme: a name, a link (empty for none, never null), the picture shown as "Theme by" (an absolute URI) and, for a
/// maker with an animated logo, the folder under Assets/Makers its frames are in.
/// </summary>
public sealed record ThemeMaker(
    string Name,
    string Url,
    string Logo,
    string? Line = null,
    string? Frames = null)
{
    /// <summary>The program's own icon, the logo of every maker that ships none.</summary>
    public const string ProgramIcon = "pack://application:,,,/Assets/icon.png";

    /// <summary>
    /// A built-in maker with the work they are credited for. A missing link is kept as "" so the view model can test its length.
    /// </summary>
    public ThemeMaker(string name, string? url, IReadOnlyList<ThemeMakerExperience> experiences)
        : this(name, url ?? "", ProgramIcon)
    {
        Experiences = experiences;
    }

    /// <summary>What the maker is credited for, each with the places it can be found; none for a maker read from a theme file.</summary>
    public IReadOnlyList<ThemeMakerExperience> Experiences { get; init; } = [];
}

/// <summary>One piece of a maker's work: its title, an optional link, and where it is published.</summary>
public sealed record ThemeMakerExperience(string Title, string? Url, IReadOnlyList<ThemeMakerPlatform> Platforms);

/// <summary>A place a maker's work is published, such as GitHub, with an optional note on what is there.</summary>
public sealed record ThemeMakerPlatform(string Name, string Url, string? Note = null);
