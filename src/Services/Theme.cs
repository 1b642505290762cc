using System.Collections.Generic;
using System.Windows.Media;

namespace FMBrowser.Services;

/// <summary>
/// Record equality compares Tags by list reference, so two themes with equal tag contents in
/// separate lists are unequal.
/// </summary>
public sealed record Theme(
    string Name,
    Color A, Color B, Color C,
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
    IReadOnlyList<string>? Tags = null);

public sealed record ThemeMaker(
    string Name,
    string Url,
    string Logo,
    string? Line = null,
    string? Frames = null);
