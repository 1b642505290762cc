namespace FMBrowser.Services;

/// <summary>
/// None is first, so an unset Band defaults to None rather than Fm.
/// </summary>
public enum Band
{
    None,
    Fm,
    Am,
}

public enum BrowseKind
{
    Region,
    Genre,
    Language,
    Country,
    Format,   // the "codec" facet, to tell MP3/AAC/FLAC/OGG/Opus apart
    Quality,
}

public enum StationSort
{
    Popular,
    Trending,
    Name,
    Bitrate,
}

/// <summary>What one pass over a watchlist station turned up.</summary>
public enum WatchOutcome
{
    /// <summary>It is playing a song with a title; the caller compares it with what was seen before.</summary>
    Title,
    /// <summary>Playing, but the nowplaying feed had no title.</summary>
    NoTitle,
    /// <summary>The stream carries no titles at all (no metadata, or HLS).</summary>
    NoTitles,
    /// <summary>The station wouldn't play or its nowplaying page wouldn't answer.</summary>
    Failed,
}

/// <summary>How the watchlist is sorted.</summary>
public enum WatchSort
{
    Name,
    Changed,
    Location,
    /// <summary>In the order the stations were put on watch.</summary>
    Added,
}

/// <summary>One steppable stop in the first-run coach marks.</summary>
public enum CoachStep
{
    Play,
    Favorite,
    Equalizer,
    MiniDock,
    Themes,
    /// <summary>
    /// Done is declared after every steppable stop, so it holds the highest value.
    /// </summary>
    Done,
}

/// <summary>Which kind of streaming server a station is served from.</summary>
internal enum StatusKind
{
    Icecast,
    Shoutcast,
}
