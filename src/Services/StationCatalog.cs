using System.Globalization;
using System.Text.RegularExpressions;
using FMBrowser.Models;

namespace FMBrowser.Services;

/// <summary>The search text, format, lowest bitrate and order the station list is narrowed and sorted by.</summary>
public sealed record StationFilter(string Search = "", string Codec = "", int MinBitrate = 0, StationSort? Sort = StationSort.Popular);

internal static partial class StationCatalog
{
    /// <summary>
    /// A fixed culture keeps title-casing the same whatever the user's locale.
    /// </summary>
    static readonly TextInfo English = CultureInfo.GetCultureInfo("en-US").TextInfo;

    /// <summary>A genre with just one or two names is the listing mistyped; hide it rather than list it.</summary>
    internal const int MinGenreStations = 3;

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>Re-cases a name the listing gave us in all capitals or all lowercase; leaves everything else alone.</summary>
    public static string Tidy(string text)
    {
        var tidy = Spaces().Replace(text.Trim(), " ");
        // The length check keeps two-letter codes such as "NY" as they are. Mixed-case names are
        // never changed.
        if (tidy.Length > 2 && (tidy == tidy.ToLowerInvariant() || tidy == tidy.ToUpperInvariant()))
        {
            // ToTitleCase leaves words that are entirely in capitals unchanged, so the text is
            // lowered first. For example, "NEW  YORK " becomes "New York".
            tidy = English.ToTitleCase(tidy.ToLowerInvariant());
        }
        return tidy;
    }

    public static IEnumerable<string> TagsOf(Station s) => SplitList(s.Tags);
    public static IEnumerable<string> LanguagesOf(Station s) => SplitList(s.Language);

    /// <summary>
    /// Lowering and collapsing spaces makes "Hip  Hop" and "hip hop" one key. Distinct counts a tag
    /// repeated on one station only once.
    /// </summary>
    private static IEnumerable<string> SplitList(string text)
        => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => Spaces().Replace(t.ToLowerInvariant(), " ")).Distinct();

    /// <summary>The same stream arrives more than once, under different names and IDs.</summary>
    public static List<Station> Dedupe(IEnumerable<Station> stations) =>
        stations.GroupBy(s => s.StreamUrl.TrimEnd('/'), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.MaxBy(s => s.Votes)!).ToList();

    /// <summary>
    /// Gives each station the name of the area it broadcasts from.
    /// Stations in the United States are named from the list of states; elsewhere a state given
    /// only as a two-letter code, or not given at all, takes the name most other stations of the
    /// same subdivision use.
    /// </summary>
    public static void AssignRegions(IReadOnlyCollection<Station> stations)
    {
        // Maps each upper-cased subdivision to the tidied state name most of its stations use,
        // counting only names longer than two letters. On a tie, the name met first in the input
        // wins, because GroupBy keeps first-seen order and OrderByDescending is stable.
        var regions = stations.Where(s => s.Subdivision.Length > 0 && Tidy(s.State).Length > 2)
            .GroupBy(s => s.Subdivision.ToUpperInvariant())
            .ToDictionary(g => g.Key,
                g => g.GroupBy(s => Tidy(s.State), StringComparer.OrdinalIgnoreCase).OrderByDescending(n => n.Count()).First().Key);
        foreach (var s in stations)
        {
            if (s.CountryCode.Equals("US", StringComparison.OrdinalIgnoreCase))
            {
                // United States stations never use the table above. Any state UsStates cannot
                // place becomes "Not specified", which the region headings sort last.
                s.Region = UsStates.Find(s.State, s.Subdivision) ?? "Not specified";
                continue;
            }
            var state = Tidy(s.State);
            // A two-letter state is looked up as country, hyphen, state: "de" and "nw" give
            // "DE-NW". A code with no match is kept as it stands.
            if (state.Length == 2 && regions.TryGetValue($"{s.CountryCode}-{state}".ToUpperInvariant(), out var named))
            {
                state = named;
            }
            else if (state.Length == 0 && s.Subdivision.Length > 0 && regions.TryGetValue(s.Subdivision.ToUpperInvariant(), out named))
            {
                state = named;
            }
            s.Region = state;
        }
    }

    private static readonly (string Key, string Label)[] Formats =
    [
        ("MP3", "MP3"), ("AAC", "AAC"), ("AAC+", "AAC+"), ("OGG", "Ogg"), ("FLAC", "FLAC"), ("HLS", "HLS"),
    ];

    /// <summary>
    /// The bands are contiguous, and each key is its lower bound. A bitrate of 0 or less falls in
    /// no band.
    /// </summary>
    private static readonly (string Key, string Label, int Low, int High)[] Qualities =
    [
        ("1", "Under 64 kbps", 1, 63), ("64", "64–127 kbps", 64, 127),
        ("128", "128–191 kbps", 128, 191), ("192", "192–255 kbps", 192, 255),
        ("256", "256 kbps and up", 256, int.MaxValue),
    ];

    private static bool IsFormat(Station s, string key) => key == "HLS" ? s.IsHls : s.Codec.Equals(key, StringComparison.OrdinalIgnoreCase);
    private static bool IsQuality(Station s, string key)
    {
        // An unknown key yields the default tuple, whose Label is null, so it matches nothing.
        var q = Qualities.FirstOrDefault(q => q.Key == key);
        return q.Label != null && s.Bitrate >= q.Low && s.Bitrate <= q.High;
    }

    /// <summary>The qualities from this level up, for when the list has been cut down.</summary>
    public static IEnumerable<string> QualitiesFrom(int minBitrate) => Qualities.Where(q => q.Low >= minBitrate).Select(q => q.Key);

    /// <summary>
    /// The headings shown on <paramref name="kind"/>'s page, with how many of
    /// <paramref name="stations"/> each would take you to.
    /// A genre with too few stations is never offered.
    /// </summary>
    public static List<Category> Categories(IEnumerable<Station> stations, BrowseKind kind) => kind switch
    {
        BrowseKind.Region => stations.Where(s => s.Region.Length > 0).GroupBy(s => s.Region, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Category(kind, g.Key.ToLowerInvariant(), g.Key, g.Count()))
            .OrderBy(c => c.Name == "Not specified").ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        BrowseKind.Genre => Count(stations.SelectMany(TagsOf), kind, MinGenreStations),
        BrowseKind.Language => Count(stations.SelectMany(LanguagesOf), kind, 1),
        BrowseKind.Format => Counted(stations, kind, Formats.Select(f => (f.Key, f.Label)), IsFormat),
        BrowseKind.Quality => Counted(stations, kind, Qualities.Select(q => (q.Key, q.Label)), IsQuality),
        _ => [],
    };

    private static List<Category> Counted(IEnumerable<Station> stations, BrowseKind kind,
        IEnumerable<(string Key, string Label)> chips, Func<Station, string, bool> matches)
    {
        // The sequence is materialised once because it is enumerated again for every chip.
        var all = stations as IReadOnlyCollection<Station> ?? stations.ToList();
        // Chips keep the table order, and those with no stations are dropped.
        return chips.Select(c => new Category(kind, c.Key, c.Label, all.Count(s => matches(s, c.Key)))).Where(c => c.Count > 0).ToList();
    }
    private static List<Category> Count(IEnumerable<string> keys, BrowseKind kind, int min) => keys
        .GroupBy(k => k).Where(g => g.Count() >= min)
        .Select(g => new Category(kind, g.Key, English.ToTitleCase(g.Key), g.Count())).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Is this station under the heading <paramref name="c"/> names?</summary>
    public static bool Matches(Station s, Category c) => c.Kind switch
    {
        BrowseKind.Region => s.Region.Equals(c.Key, StringComparison.OrdinalIgnoreCase),
        BrowseKind.Genre => TagsOf(s).Contains(c.Key),
        BrowseKind.Language => LanguagesOf(s).Contains(c.Key),
        BrowseKind.Format => IsFormat(s, c.Key),
        BrowseKind.Quality => IsQuality(s, c.Key),
        _ => false,
    };

    /// <summary>
    /// The stations under a set of headings. Several chips of one kind are alternatives;
    /// chips of different kinds must all hold.
    /// </summary>
    public static IEnumerable<Station> Within(IEnumerable<Station> stations, IReadOnlyCollection<Category> filters)
    {
        if (filters.Count == 0)
        {
            // The input sequence itself is returned, not a copy.
            return stations;
        }
        var kinds = filters.GroupBy(f => f.Kind).Select(g => g.ToList()).ToList();
        // Chips of one kind are ORed and kinds are ANDed. Rock, Jazz and MP3 give (Rock or Jazz)
        // and MP3.
        return stations.Where(s => kinds.All(any => any.Any(f => Matches(s, f))));
    }

    /// <summary>What a set of headings is called on its own, wherever it sits in the list.</summary>
    public static string Title(IReadOnlyCollection<Category> filters, string country)
    {
        static string Either(IEnumerable<Category> some) => string.Join(" or ", some.Select(f => f.Name));
        var places = filters.Where(f => f.Kind == BrowseKind.Region).ToList();
        var where = places.Count == 0 ? null : Either(places);
        var area = where == null ? country : country.Length > 0 ? $"{where}, {country}" : where;
        // Non-region kinds appear in BrowseKind order. Rock, MP3, regions A and B, and country C
        // give "Rock · MP3 in A or B, C".
        var things = string.Join(" · ", filters.Where(f => f.Kind != BrowseKind.Region)
            .GroupBy(f => f.Kind).OrderBy(g => g.Key).Select(Either));
        if (things.Length == 0)
        {
            return where != null ? area : country.Length > 0 ? $"All stations in {country}" : "All stations";
        }
        return area.Length > 0 ? $"{things} in {area}" : things;
    }

    public static List<Station> Apply(IEnumerable<Station> stations, StationFilter f)
    {
        // Words split on spaces only. Each must appear somewhere in the station's text, in any
        // order and any case.
        var words = f.Search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var r = stations.Where(s =>
            (words.Length == 0 || words.All(w => Searchable(s).Contains(w, StringComparison.OrdinalIgnoreCase)))
            && (f.Codec.Length == 0 || (f.Codec == "HLS" ? s.IsHls : s.Codec.Equals(f.Codec, StringComparison.OrdinalIgnoreCase)))
            && (f.MinBitrate == 0 || s.Bitrate >= f.MinBitrate));
        // A null Sort leaves the filtered stations in input order.
        r = f.Sort switch
        {
            StationSort.Popular => r.OrderByDescending(s => s.Votes).ThenByDescending(s => s.Clicks),
            StationSort.Trending => r.OrderByDescending(s => s.Trend).ThenByDescending(s => s.Clicks),
            StationSort.Name => r.OrderBy(s => s.Name.Trim(), StringComparer.CurrentCultureIgnoreCase),
            StationSort.Bitrate => r.OrderByDescending(s => s.Bitrate).ThenByDescending(s => s.Votes),
            _ => r,
        };
        return r.ToList();
    }

    private static string Searchable(Station s) => $"{s.Name} {s.Tags} {s.Region} {s.CountryName} {s.Language}";

    /// <summary>
    /// Puts a station at the head of the Recent list: at most <paramref name="max"/> stations,
    /// each appearing once, each carrying the settings it was played with.
    /// </summary>
    public static void AddRecent(List<Station> recent, Station s, int max)
    {
        // The old entry is removed first so the station appears once. What Snapshot returns is
        // stored, not s.
        recent.RemoveAll(r => r.Id == s.Id);
        recent.Insert(0, s.Snapshot());
        // A max of 0 leaves the list empty. A negative max makes RemoveRange throw.
        if (recent.Count > max)
        {
            recent.RemoveRange(max, recent.Count - max);
        }
    }
}
