using FMBrowser.Models;

namespace FMBrowser.Services;

/// <summary>
/// The user's own stations: made from the editor's fields, and checked to be a stream before they
/// are played or kept. They are the user's own, so their addresses may be on the local network.
/// </summary>
internal static class MyStations
{
    /// <summary>
    /// The editor's fields as one of the user's own stations, or what is wrong with them, in the
    /// form's words. A frequency such as "101.1 FM" is kept as the station's dial; a blank one
    /// becomes "", which says the station has none, so none is looked up.
    /// </summary>
    public static (Station? Station, string? Problem) Build(string id, string url, string name, string genres,
        string place, string website, string logo, string countryCode, string frequency)
    {
        if (!SafeUrl.TryWeb(url.Trim(), out var stream, true))
            return (null, "Enter the station's stream address, starting with http:// or https://.");
        if (name.Trim().Length == 0)
            return (null, "Give the station a name.");
        var tuning = Frequency.Parse(frequency);
        if (frequency.Trim().Length > 0 && tuning is null)
            return (null, $"\"{frequency.Trim()}\" isn't on the dial: FM runs from 87.5 to 108.0, AM from 530 to 1700.");
        if (!OptionalWeb(website, out var site))
            return (null, "The website has to start with http:// or https://, or be left blank.");
        if (!OptionalWeb(logo, out var picture))
            return (null, "The logo has to be an http:// or https:// address, or be left blank.");
        var code = countryCode.Trim().ToUpperInvariant();
        if (code.Length > 0 && (code.Length != 2 || !code.All(char.IsAsciiLetterUpper)))
            return (null, "Choose the station's country from the list.");

        return (new Station
        {
            Id = id,
            IsMine = true,
            Url = stream.AbsoluteUri,
            Name = name.Trim(),
            // " Jazz, ,blues " is kept as "Jazz,blues", the directory's own way of listing tags.
            Tags = string.Join(",", genres.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
            CountryCode = code,
            State = place.Trim(),
            Homepage = site,
            Favicon = picture,
            Dial = tuning is null ? "" : Frequency.Format(tuning),
        }, null);
    }

    /// <summary>
    /// Asks the address what it sends. A stream, or a server that answered in a way that couldn't be
    /// read (it may still play), is no problem; a web page is a station's page, to be scanned
    /// instead; anything else is the problem, said for the form.
    /// </summary>
    public static async Task<(string? Problem, bool IsStationPage)> CheckAsync(Uri url)
    {
        var answer = await StreamFinder.AskAsync(url, CancellationToken.None).ConfigureAwait(false);
        return answer.Kind switch
        {
            AddressKind.WebPage => (null, true),
            AddressKind.Problem => (answer.Problem, false),
            _ => (null, false),
        };
    }

    /// <summary>A new station's id, "mine-" and 32 hex digits, never one the directory uses.</summary>
    public static string NewId() => "mine-" + Guid.NewGuid().ToString("N");

    /// <summary>A blank field is fine and gives null; anything else has to be a web address.</summary>
    private static bool OptionalWeb(string text, out string? address)
    {
        address = null;
        if (text.Trim().Length == 0)
            return true;
        if (!SafeUrl.TryWeb(text.Trim(), out var uri, true))
            return false;
        address = uri.AbsoluteUri;
        return true;
    }
}
