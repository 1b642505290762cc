using System.IO;
using System.Text.Json;
using FMBrowser.Services;

namespace FMBrowser.Models;

/// <summary>
/// Everything the program remembers between runs, kept as one JSON file in its data folder.
/// </summary>
public sealed class AppSettings
{
    /// <summary>A theme key: "Windows" follows the system's light or dark choice.</summary>
    public string Theme { get; set; } = "Windows";
    public int Volume { get; set; } = 80;
    public bool Muted { get; set; }
    public string? CountryCode { get; set; }
    public BrowseKind BrowseBy { get; set; } = BrowseKind.Genre;
    public StationSort Sort { get; set; }
    public List<SavedFilter> Filters { get; set; } = [];
    public NavKind? LastList { get; set; }
    public string? LastStationId { get; set; }
    public bool PlayOnStart { get; set; }

    public List<Station> Favorites { get; set; } = [];
    public List<Station> Recent { get; set; } = [];
    public List<Station> MyStations { get; set; } = [];
    public List<Station> Watched { get; set; } = [];
    public WatchSort WatchSort { get; set; } = WatchSort.Changed;

    /// <summary>Stations whose streams said they give no titles, and when that was seen.</summary>
    public Dictionary<string, DateTime> NoTitleStations { get; set; } = [];
    public List<WatchAlert> Alerts { get; set; } = [];

    public bool EqualizerOn { get; set; }
    public bool EqualizerLinked { get; set; }
    public bool EqualizerLevels { get; set; }
    public string EqualizerPreset { get; set; } = "Flat";
    public float Preamp { get; set; }
    public float[] Bands { get; set; } = [];

    public bool MiniMode { get; set; }
    public bool MiniOnTop { get; set; }
    public bool MiniDockInRail { get; set; }

    /// <summary>Where the mini player was left, in physical pixels.</summary>
    public int? MiniLeft { get; set; }
    public int? MiniTop { get; set; }
    public DockSide DockSide { get; set; }

    public List<StationTheme> StationThemes { get; set; } = [];
    public bool CheckForUpdates { get; set; } = true;
    public bool CheckSharedThemes { get; set; } = true;
    public long SeenSharedTheme { get; set; }
    public Dictionary<long, string> SharedThemesListed { get; set; } = [];
    public List<long> InstalledSharedThemes { get; set; } = [];
    public Dictionary<long, string> InstalledSharedNames { get; set; } = [];
    public Dictionary<long, string> InstalledSharedLooks { get; set; } = [];
    public string ShareFormat { get; set; } = "";

    /// <summary>False until the walkthrough has been finished or skipped.</summary>
    public bool Onboarded { get; set; }

    /// <summary>
    /// The saved settings; a missing or unreadable file gives the defaults, so a damaged file
    /// never stops the program from starting.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(AppPaths.Settings), AppJson.Options) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// Written to a side file first and then moved over the old one, so a crash mid-write leaves
    /// the last good copy.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            var next = AppPaths.Settings + ".new";
            File.WriteAllBytes(next, JsonSerializer.SerializeToUtf8Bytes(this, AppJson.Options));
            File.Move(next, AppPaths.Settings, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            BravoTra.Diagnostics.AppLog.Warn("Settings could not be saved", e);
        }
    }
}
