namespace FMBrowser.Models;

/// <summary>The lists on the rail and the pages under it.</summary>
public enum NavKind
{
    All,
    Favorites,
    Recent,
    Mine,
    Watching,
    Themes,
    Settings,
}
