using FMBrowser.Services;

namespace FMBrowser.Models;

/// <summary>One heading on a browse page: a region, genre, language, format or quality, and how many stations it holds.</summary>
/// <remarks>Compared by kind and key, so a chip made again later, under other counts, is the same chip.</remarks>
public sealed record Category(BrowseKind Kind, string Key, string Name, int Count)
{
    public bool Equals(Category? other) => other is not null && other.Kind == Kind && other.Key == Key;

    public override int GetHashCode() => HashCode.Combine(Kind, Key);
}

/// <summary>A chip left on between runs: which kind and which key.</summary>
public sealed record SavedFilter(BrowseKind Kind, string Key);

/// <summary>A station's own theme, shown whenever it plays.</summary>
public sealed record StationTheme(string StationId, string StationName, string Theme);

/// <summary>An artist, or an artist's song, to be told about when a watched station plays it.</summary>
public sealed class WatchAlert
{
    public string Artist { get; set; } = "";
    public string Song { get; set; } = "";

    /// <summary>The station to watch; null for any watched station.</summary>
    public string? StationId { get; set; }
    public string StationName { get; set; } = "";
    public AlertAction Action { get; set; }

    /// <summary>On from the start: an alert is made to be told.</summary>
    public bool On { get; set; } = true;

    /// <summary>What the alert is about: "Artist" or "Artist - Song".</summary>
    public string What => Song.Length == 0 ? Artist : $"{Artist} - {Song}";

    public override string ToString() => StationId is null ? What : $"{What} on {StationName}";
}
