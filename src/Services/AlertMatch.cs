using FMBrowser.Models;

namespace FMBrowser.Services;

/// <summary>
/// Tells whether a watched station's title is what an alert waits for. Titles come as
/// "Artist - Song"; an alert names an artist, and maybe one song by that artist. Names are
/// compared tidied, so "AC/DC - Back In Black" on one station and "acdc - back in black" on
/// another are the same song.
/// </summary>
internal static class AlertMatch
{
    /// <summary>
    /// The dashes that part the artist from the song. A hyphen counts only with a space on each
    /// side, so "Jay-Z - 99 Problems" parts after "Jay-Z".
    /// </summary>
    private static readonly string[] Separators = [" - ", " – ", " — "];

    /// <summary>
    /// The alerts that are on and watch this station: those made for it, and those with no
    /// station, which watch every watched station.
    /// </summary>
    public static IEnumerable<WatchAlert> For(IEnumerable<WatchAlert> alerts, string stationId) =>
        alerts.Where(a => a.On && (a.StationId is null || a.StationId == stationId));

    /// <summary>
    /// Whether the title is the alert's artist, and its song when it names one. An alert with
    /// only an artist takes any song by that artist. A title with no artist in it (no dash,
    /// often the station's slogan or a show's name) matches nothing.
    /// </summary>
    public static bool Matches(WatchAlert alert, string? title)
    {
        if (title is null || Split(title) is not (var artist, { } song)) return false;
        var wanted = Tidy(alert.Artist);
        return wanted.Length > 0 && wanted == Tidy(artist)
            && (alert.Song.Trim().Length == 0 || Tidy(alert.Song) == Tidy(song));
    }

    /// <summary>
    /// "Artist - Song" parted at its first dash, both sides trimmed. The song is null when there
    /// is no dash or nothing after it. For example "Queen - Live Killers - Intro" gives
    /// ("Queen", "Live Killers - Intro"), and "Morning Show" gives ("Morning Show", null).
    /// </summary>
    public static (string Artist, string? Song) Split(string title)
    {
        var at = -1;
        var length = 0;
        foreach (var separator in Separators)
        {
            var i = title.IndexOf(separator, StringComparison.Ordinal);
            if (i >= 0 && (at < 0 || i < at)) (at, length) = (i, separator.Length);
        }
        if (at < 0) return (title.Trim(), null);
        var song = title[(at + length)..].Trim();
        return (title[..at].Trim(), song.Length > 0 ? song : null);
    }

    /// <summary>
    /// A name in the form it is compared in: letters and digits only, in lower case. Stations
    /// write the same name many ways, and case, spacing and punctuation are where they differ:
    /// "Guns N' Roses", "GUNS N ROSES" and "guns-n-roses" all become "gunsnroses".
    /// </summary>
    public static string Tidy(string text) =>
        string.Concat(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant));

    /// <summary>
    /// What stops the alert form from saving, or null when it can be saved. An artist and a song
    /// that tidy to nothing could never match a title, and neither could an artist with the song
    /// typed after it, because a title is parted at its first dash.
    /// </summary>
    public static string? ProblemWith(string artist, string song)
    {
        if (Tidy(artist).Length == 0) return "Type the artist's name.";
        if (Split(artist).Song is not null) return "Type the song in the Song box, not after the artist.";
        if (song.Trim().Length > 0 && Tidy(song).Length == 0)
            return "Type the song's name, or leave it empty for any song by the artist.";
        return null;
    }
}
