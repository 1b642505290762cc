using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using FMBrowser.Services;

namespace FMBrowser.Models;

/// <summary>
/// One station, as the Radio Browser directory lists it or as the user made it. The directory's
/// JSON field names are read as they are; what only the window needs (the logo and the marks on a
/// tile) is never saved.
/// </summary>
public sealed partial class Station : ObservableObject
{
    [JsonPropertyName("stationuuid")] public string Id { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("name")] public string Name { get; set => field = value ?? ""; } = "";

    // The directory sends null for a field it lacks (often iso_3166_2), which reads as "".

    /// <summary>The address as given; the directory's resolved one is preferred when it has one.</summary>
    [JsonPropertyName("url")] public string Url { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("url_resolved")] public string ResolvedUrl { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("homepage")] public string? Homepage { get; set; }
    [JsonPropertyName("favicon")] public string? Favicon { get; set; }
    [JsonPropertyName("tags")] public string Tags { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("country")] public string CountryName { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("countrycode")] public string CountryCode { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("iso_3166_2")] public string Subdivision { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("state")] public string State { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("language")] public string Language { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("votes")] public int Votes { get; set; }
    [JsonPropertyName("clickcount")] public int Clicks { get; set; }
    [JsonPropertyName("clicktrend")] public int Trend { get; set; }
    [JsonPropertyName("codec")] public string Codec { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("bitrate")] public int Bitrate { get; set; }

    /// <summary>The directory sends 0 or 1.</summary>
    [JsonPropertyName("hls")] public int Hls { get; set; }

    /// <summary>Where the station broadcasts from, named by StationCatalog.AssignRegions.</summary>
    [JsonPropertyName("region")] public string Region { get; set => field = value ?? ""; } = "";

    /// <summary>One of the user's own stations; only those may reach the local network.</summary>
    [JsonPropertyName("mine")] public bool IsMine { get; set; }

    /// <summary>
    /// The frequency the user typed for an own station, such as "101.1 FM". Null when nobody said;
    /// empty when the user said there is none, so none is looked up.
    /// </summary>
    [JsonPropertyName("dial")] public string? Dial { get; set; }

    [JsonIgnore] public string StreamUrl => ResolvedUrl.Length > 0 ? ResolvedUrl : Url;
    [JsonIgnore] public bool IsHls => Hls != 0;

    /// <summary>The codec as the gauge shows it: "MP3", or "" when the directory doesn't say.</summary>
    [JsonIgnore] public string Format => Codec.Trim();

    /// <summary>The name as a list shows it, without the line a station typed after it.</summary>
    [JsonIgnore] public string DisplayName => StationNames.Tidy(Name, State, Region, CountryName);

    private Tuning? _found;

    /// <summary>
    /// The station's own dial text first, then a frequency the name or tags advertise, then one
    /// found later (from the FCC's licences).
    /// </summary>
    [JsonIgnore] public Tuning? Tuning => Frequency.Parse(Dial ?? "") ?? Frequency.Find(Name, Tags) ?? _found;

    /// <summary>
    /// A US call sign in the name: "WWOZ 90.7" gives "WWOZ", "WABC-AM" gives "WABC".
    /// </summary>
    [JsonIgnore] public string? CallSign => CallLetters().Match(Name) is { Success: true } m ? m.Value : null;

    [GeneratedRegex(@"(?<![A-Za-z])[KW][A-Z]{2,3}(?![A-Za-z])")]
    private static partial Regex CallLetters();

    /// <summary>A frequency looked up after the station was listed.</summary>
    public void UseFoundTuning(Tuning tuning)
    {
        _found = tuning;
        OnPropertyChanged(nameof(Tuning));
    }

    /// <summary>
    /// The station's logo, an ImageSource once LogoCache has it. Typed as object so that reading
    /// and writing stations never loads the drawing assemblies.
    /// </summary>
    [ObservableProperty, JsonIgnore] public partial object? Logo { get; set; }
    [ObservableProperty, JsonIgnore] public partial bool IsFavorite { get; set; }
    [ObservableProperty, JsonIgnore] public partial bool IsCurrent { get; set; }
    [ObservableProperty, JsonIgnore] public partial bool IsWatched { get; set; }
    [ObservableProperty, JsonIgnore] public partial bool IsUnwatchable { get; set; }
    [ObservableProperty, JsonIgnore] public partial string AlertHit { get; set; } = "";
    [ObservableProperty, JsonIgnore] public partial string WatchWhat { get; set; } = "";
    [ObservableProperty, JsonIgnore] public partial string WatchAgo { get; set; } = "";
    [ObservableProperty, JsonIgnore] public partial string WatchLine { get; set; } = "";

    /// <summary>
    /// A copy of what is saved, as it is now: the lists keep copies, so a later change to the
    /// listed station doesn't rewrite them. The logo and a found frequency come along; the marks
    /// don't.
    /// </summary>
    public Station Snapshot()
    {
        var copy = JsonSerializer.Deserialize<Station>(JsonSerializer.SerializeToUtf8Bytes(this, AppJson.Options), AppJson.Options)!;
        copy._found = _found;
        copy.Logo = Logo;
        return copy;
    }

    public override string ToString() => DisplayName;
}
