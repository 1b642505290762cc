using System.Text.Json;
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>A country's listing turned into headings, filtered, titled, searched and sorted, as the view model chains it.</summary>
public sealed class CatalogTests
{
    /// <summary>
    /// A United States listing: a1 arrives twice (first as a less voted copy, its resolved address differing only in case
    /// and a trailing slash), states come as a code, a name, only a subdivision, or nothing a state list knows.
    /// </summary>
    private static readonly object[] Us =
    [
        Row("dup", "ROCK ONE backup", "polka", "", null, 10, stream: "HTTP://RADIO.EXAMPLE/a1/"),
        Row("a1", "Rock One", "rock,jazz", "NY", null, 50),
        Row("a2", "Jazz Two", "jazz", "new york", null, 40),
        Row("a3", "Rock Three", "rock", "", "US-CA", 30),
        Row("a4", "Rock Four", "Rock, Jazz", "Somewhere", null, 20),
        Row("a5", "Pop Five", "pop,jazz", "ca", "US-CA", 10),
    ];

    [Fact]
    public void BrowsesACountryByRegionAndGenre()
    {
        var stations = Load(Us);

        Assert.Equal(["a1", "a2", "a3", "a4", "a5"], stations.Select(s => s.Id));
        Assert.Equal([("california", "California", 2), ("new york", "New York", 2), ("not specified", "Not specified", 1)],
            StationCatalog.Categories(stations, BrowseKind.Region).Select(c => (c.Key, c.Name, c.Count)));
        // Pop and polka (the dropped copy's tag) have too few stations to be offered.
        var genres = StationCatalog.Categories(stations, BrowseKind.Genre);
        Assert.Equal([("jazz", "Jazz", 4), ("rock", "Rock", 3)], genres.Select(c => (c.Key, c.Name, c.Count)));

        // The shelf of one kind is counted under the chips of the others, as RebuildCategories does.
        var rock = genres[1];
        Assert.Equal([("California", 1), ("New York", 1), ("Not specified", 1)],
            StationCatalog.Categories(StationCatalog.Within(stations, [rock]), BrowseKind.Region).Select(c => (c.Name, c.Count)));

        // New York or California, and Rock, then titled and sorted as Refresh does.
        var regions = StationCatalog.Categories(stations, BrowseKind.Region);
        List<Category> filters = [regions[1], regions[0], rock];
        var shown = StationCatalog.Apply(StationCatalog.Within(stations, filters), new StationFilter("", "", 0, StationSort.Popular));
        Assert.Equal(["a1", "a3"], shown.Select(s => s.Id));
        Assert.Equal("Rock in New York or California, United States", StationCatalog.Title(filters, "United States"));
        Assert.Equal("All stations in United States", StationCatalog.Title([], "United States"));

        // New York on the shelf, counted under Rock, is the chip that is on: ToggleFilter's Remove turns it off.
        Assert.True(filters.Remove(StationCatalog.Categories(StationCatalog.Within(stations, [rock]), BrowseKind.Region)[1]));
        Assert.Equal("Rock in California, United States", StationCatalog.Title(filters, "United States"));
    }

    [Fact]
    public void AStateOutsideTheUsTakesTheNameMostOfItsSubdivisionUse()
    {
        var stations = Load(
            Row("d1", "Eins", "pop", "Nordrhein-Westfalen", "DE-NW", 5, "DE"),
            Row("d2", "Zwei", "pop", "NORDRHEIN-WESTFALEN", "DE-NW", 4, "DE"),
            Row("d3", "Drei", "pop", "NRW Land", "DE-NW", 3, "DE"),
            Row("d4", "Vier", "pop", "nw", null, 2, "DE"),
            Row("d5", "Fünf", "pop", "", "de-nw", 1, "DE"),
            Row("d6", "Sechs", "pop", "by", null, 1, "DE"));

        // A two-letter code or a bare subdivision is named; a code nobody names is kept as it came.
        Assert.Equal(["Nordrhein-Westfalen", "Nordrhein-Westfalen", "NRW Land", "Nordrhein-Westfalen", "Nordrhein-Westfalen", "by"],
            stations.Select(s => s.Region));
    }

    [Fact]
    public void ASearchNeedsEveryWordInAnyOrderAndCase()
    {
        var stations = Load(Us);

        // "york" is found in the region, "ROCK" in the name or tags.
        Assert.Equal(["a1"], StationCatalog.Apply(stations, new StationFilter("york  ROCK")).Select(s => s.Id));
        Assert.Empty(StationCatalog.Apply(stations, new StationFilter("rock polka")));
    }

    [Theory]
    [InlineData(StationSort.Popular, "s3 s2 s1")]   // votes, then clicks
    [InlineData(StationSort.Trending, "s3 s1 s2")]
    [InlineData(StationSort.Name, "s2 s1 s3")]      // leading spaces and case ignored
    [InlineData(StationSort.Bitrate, "s2 s3 s1")]   // bitrate, then votes
    [InlineData(null, "s1 s2 s3")]                  // as listed, like Recent
    public void SortsTheList(StationSort? sort, string order)
    {
        var stations = Load(
            Row("s1", "b station", "pop", "", null, 10, clicks: 5, trend: 1, bitrate: 128),
            Row("s2", "  Alpha", "pop", "", null, 10, clicks: 9, trend: -2, bitrate: 320),
            Row("s3", "Charlie", "pop", "", null, 30, clicks: 0, trend: 5, bitrate: 128));

        Assert.Equal(order.Split(' '), StationCatalog.Apply(stations, new StationFilter(Sort: sort)).Select(s => s.Id));
    }

    /// <summary>The listing's bytes read, de-duplicated and placed, as UseCountryAsync does.</summary>
    private static List<Station> Load(params object[] rows)
    {
        var stations = StationCatalog.Dedupe(RadioBrowserClient.ParseStations(JsonSerializer.SerializeToUtf8Bytes(rows)));
        StationCatalog.AssignRegions(stations);
        return stations;
    }

    /// <summary>One station with the directory's field names; its stream is at an address made from its id.</summary>
    private static object Row(string id, string name, string tags, string state, string? iso, int votes, string code = "US",
        string stream = "", int clicks = 0, int trend = 0, int bitrate = 128) => new
    {
        stationuuid = id, name, url = $"http://radio.example/{id}", url_resolved = stream, tags,
        country = code == "US" ? "The United States Of America" : "Germany", countrycode = code, iso_3166_2 = iso, state,
        language = "english", votes, clickcount = clicks, clicktrend = trend, codec = "MP3", bitrate, hls = 0,
    };
}
