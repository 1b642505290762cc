using System.IO;
using BravoTra.Diagnostics;

namespace FMBrowser.Services;

/// <summary>
/// The person's own themes, each kept as a .fmtheme file in the Themes folder of the program's data folder, pictures and
/// maker included. Every change is handed to ThemeManager.SetCustom at once, so a theme list rebuilt straight after it shows it.
/// </summary>
public static class CustomThemes
{
    /// <summary>Where the themes are kept.</summary>
    private static string Folder => Path.Combine(AppPaths.Data, "Themes");

    /// <summary>The file each theme was read from or saved to. No two kept themes are equal, since their names differ.</summary>
    private static readonly Dictionary<Theme, string> Files = [];

    /// <summary>
    /// Reads every kept theme at the start and hands them to ThemeManager, ordered by file name. A file that won't open as a
    /// theme is skipped and logged: one damaged file must not cost the others.
    /// </summary>
    public static void Load()
    {
        Files.Clear();
        var themes = new List<Theme>();
        try
        {
            if (Directory.Exists(Folder))
                foreach (var path in Directory.GetFiles(Folder, "*" + ThemeFile.Extension).Order(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var theme = new FileInfo(path).Length > ThemeFile.MaxPackageBytes
                            ? throw new ThemeFileException("That file is too big to be a theme.")
                            : ThemeFile.ReadFile(File.ReadAllBytes(path));
                        Files[theme] = path;
                        themes.Add(theme);
                    }
                    catch (Exception e) when (e is ThemeFileException or IOException or UnauthorizedAccessException)
                    {
                        AppLog.Warn($"Couldn't open the saved theme {Path.GetFileName(path)}: {e.Message}");
                    }
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't look through the saved themes", e);
        }
        ThemeManager.SetCustom(themes);
    }

    /// <summary>
    /// Keeps a theme: a new one joins the end of the list, an edited one takes the place (and the file) of the theme it
    /// <paramref name="replacing"/>. Throws IOException or UnauthorizedAccessException when the disk refuses, leaving the list
    /// as it was.
    /// </summary>
    public static void Save(Theme theme, Theme? replacing = null)
    {
        var old = replacing is not null && Files.TryGetValue(replacing, out var was) ? was : null;
        Directory.CreateDirectory(Folder);
        var path = PathFor(theme.Name, old);
        File.WriteAllBytes(path, ThemeFile.WriteFile(theme, includeMaker: true));
        // Renamed in the editor: the file under the old name goes, or the theme would come back twice at the next start.
        if (old is not null && old != path) Gone(old);

        var list = ThemeManager.Custom.ToList();
        var at = replacing is null ? -1 : list.IndexOf(replacing);
        if (at >= 0) list[at] = theme;
        else list.Add(theme);
        if (replacing is not null) Files.Remove(replacing);
        Files[theme] = path;
        ThemeManager.SetCustom(list);
    }

    /// <summary>
    /// Takes a theme off the list and its file off the disk. A file the disk won't give up is logged; the theme still leaves the
    /// list now, and comes back at the next start.
    /// </summary>
    public static void Delete(Theme theme)
    {
        if (Files.Remove(theme, out var path)) Gone(path);
        ThemeManager.SetCustom(ThemeManager.Custom.Where(t => t != theme).ToList());
    }

    /// <summary>
    /// The file for a theme's name: its own old file when the name gives the same one, otherwise one no other kept theme has.
    /// "Rock/Pop" and "RockPop" both clean to RockPop.fmtheme, so the second is kept as "RockPop 2.fmtheme".
    /// </summary>
    private static string PathFor(string name, string? own)
    {
        var stem = Path.GetFileNameWithoutExtension(ThemeFile.FileNameFor(name));
        var taken = Files.Values.Where(p => p != own).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(Folder, stem + ThemeFile.Extension);
        for (var n = 2; taken.Contains(path); n++) path = Path.Combine(Folder, $"{stem} {n}{ThemeFile.Extension}");
        return path;
    }

    /// <summary>Deletes a theme's file; one the disk won't give up is logged and left.</summary>
    private static void Gone(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"Couldn't delete the theme file {Path.GetFileName(path)}", e);
        }
    }
}
