using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace FMBrowser.Services;

/// <summary>What the FCC licensed to a call sign: where the station is and what it tunes to.</summary>
public sealed record FccStation(string Call, Tuning Tuning, string City, string State);

/// <summary>Call sign to frequency and city, through the FCC's public, unkeyed licence query.</summary>
internal static partial class FccLookup
{
    private const int MaxAnswerBytes = 256 * 1024;  // generous for an answer that lists a few rows
    private const string FmQuery = "https://transition.fcc.gov/fcc-bin/fmq?list=4&size=9&call=";
    private const string AmQuery = "https://transition.fcc.gov/fcc-bin/amq?list=4&size=9&call=";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// The cached Task is shared, so callers asking at once make one request. A lookup that failed
    /// or found nothing stays null for the rest of the session. The band is part of the key, so
    /// "WWJ|Am" and "WWJ|Fm" are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<FccStation?>> Answers = new(StringComparer.OrdinalIgnoreCase);

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = RequestTimeout, MaxResponseContentBufferSize = MaxAnswerBytes };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FMBrowser");
        return client;
    }

    /// <summary>One US call sign, answered once per session however many times the metadata repeats it.</summary>
    public static Task<FccStation?> FindAsync(string call, Band first = Band.Fm)
    {
        // Trimming before the match and the key lets " wwoz" and "WWOZ" share one entry.
        call = call.Trim().ToUpperInvariant();
        return CallLetters().IsMatch(call)
            ? Answers.GetOrAdd(call + "|" + first, _ => AskAsync(call, first))
            : Task.FromResult<FccStation?>(null);
    }

    /// <summary>A call sign may exist on both bands (WWJ is 950 AM and 105.3 FM), so ask the band the
    /// number suggests first and only fall back to the other.</summary>
    private static async Task<FccStation?> AskAsync(string call, Band first)
    {
        // The other band is asked only when the first answer holds no usable row.
        foreach (var band in first == Band.Am ? new[] { Band.Am, Band.Fm } : new[] { Band.Fm, Band.Am })
        {
            try
            {
                var text = await Http.GetStringAsync((band == Band.Am ? AmQuery : FmQuery) + Uri.EscapeDataString(call));
                if (Parse(text, call) is { } station)
                    return station;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // A network failure ends the lookup at once, without asking the second band.
                return null;   // no signal, slow network: the caller simply stops waiting for this detail
            }
        }
        return null;
    }

    /// <summary>Pulls the licensed frequency and city out of the FCC's pipe-delimited answer.</summary>
    internal static FccStation? Parse(string text, string call)
    {
        foreach (var raw in text.Split('\n'))
        {
            var row = raw.Split('|').Select(p => p.Trim()).ToArray();
            // Headers, blank lines and short rows have fewer than 12 fields, and row[11] is the
            // highest index read.
            if (row.Length < 12 || !row[1].Equals(call, StringComparison.OrdinalIgnoreCase)) continue;

            var service = row[3];
            if (service != "FM" && service != "FL" && service != "AM") continue;   // FL: the FCC's Low Power FM

            // Only the first space-separated token is parsed, so anything written after the number
            // is dropped.
            var frequency = row[2].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (!double.TryParse(frequency, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;

            var tuning = service == "AM" ? new Tuning(Band.Am, value) : new Tuning(Band.Fm, value);
            // The round trip applies the typed-input rules: FM 87.5 to 108.0, AM whole numbers 530
            // to 1700.
            if (Frequency.Parse(Frequency.Format(tuning)) is null) continue;   // outside the dial, or not a clean step

            // ToTitleCase leaves all-caps words as they are, so lowering first turns "NEW ORLEANS"
            // into "New Orleans".
            var city = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(row[10].ToLowerInvariant());
            return new FccStation(call, tuning, city, UsStates.Find(row[11], "") ?? "");
        }
        return null;
    }

    [GeneratedRegex("^[KW][A-Z]{2,3}$")]   // American call signs start K or W
    private static partial Regex CallLetters();
}
