using System.Globalization;
using System.Text.Json.Serialization;

namespace FMBrowser.Models;

/// <summary>A country the directory has stations in, or the "WORLD" entry for all of them.</summary>
public sealed class Country
{
    [JsonPropertyName("iso_3166_1")] public string Code { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("name")] public string Name { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("stationcount")] public int StationCount { get; set; }

    [JsonIgnore] public bool IsWorld => Code == "WORLD";

    /// <summary>The directory's names are sometimes all capitals or lower case; "GERMANY" shows as "Germany".</summary>
    [JsonIgnore] public string DisplayName => Services.StationCatalog.Tidy(Name);

    public override string ToString() => DisplayName;
}

/// <summary>Where the user is.</summary>
public static class Countries
{
    /// <summary>The home country's two-letter code, from the system's region settings: "US", "DE".</summary>
    public static string Home()
    {
        try
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
        catch (ArgumentException)
        {
            // The invariant culture has no region.
            return "US";
        }
    }
}
