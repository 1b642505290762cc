using System.Globalization;
using System.Text.RegularExpressions;

namespace FMBrowser.Services;

/// <summary>A tuner position: what the user typed or what to seek to. Never null when valid.</summary>
public sealed record Tuning(Band Band, double Value)
{
    public const double FmMin = 87.5, FmMax = 108.0;   // MHz; the band edges
    public const double AmMin = 530, AmMax = 1700;     // kHz; only whole steps are valid

    public string Text => Band == Band.Fm ? Value.ToString("0.0", CultureInfo.InvariantCulture) : Value.ToString("0", CultureInfo.InvariantCulture);
    public string Unit => Band == Band.Fm ? "FM" : "AM";
}

/// <summary>
/// Parsing user input and finding a frequency advertised in a stream's name or tags.
/// </summary>
internal static partial class Frequency
{
    /// <summary>The decimal form stations advertise: "91.3 FM", "103.1". Always FM.</summary>
    [GeneratedRegex(@"(?<!\d|\d[.,])(8[7-9]|9\d|10[0-8])[.,](\d)(?!\d|[.,]\d)")]
    private static partial Regex FmDecimal();

    /// <summary>A whole 88..107 written beside "FM", before or after it.</summary>
    [GeneratedRegex(@"(?i)(?<![\d.])\b(?:fm\s*(8[89]|9\d|10[0-7])|(8[89]|9\d|10[0-7])\s*fm)\b(?![\d.])")]
    private static partial Regex FmWhole();

    /// <summary>A whole 530..1700 written beside "AM", or followed by "kHz".</summary>
    [GeneratedRegex(@"(?<![\d.])\b(?:AM\s*(5[3-9]\d|[6-9]\d\d|1[0-6]\d\d|1700)|(5[3-9]\d|[6-9]\d\d|1[0-6]\d\d|1700)\s*(?:AM|[kK][hH][zZ]))\b(?![\d.])")]
    private static partial Regex AmWhole();

    // A number, with an optional band before it or a band or unit after it.
    [GeneratedRegex(@"^\s*(?:(?<band>fm|am)\s*)?(?<value>\d{2,4}(?:[.,]\d)?)\s*(?<unit>fm|am|mhz|khz)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Typed();

    /// <returns>The frequency the user meant, or null: empty, a name ("WWOZ"), or nothing on the dial.</returns>
    public static Tuning? Parse(string text)
    {
        var m = Typed().Match(text);
        if (!m.Success) return null;

        // A comma counts as the decimal point: "91,3" is 91.3.
        var value = double.Parse(m.Groups["value"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        var unit = (m.Groups["band"].Value + m.Groups["unit"].Value).ToLowerInvariant();

        // With no band or unit, 530 and up means AM and anything lower means FM. So "1010" is AM,
        // "91.3" is FM, and "200" fails the FM range and gives null.
        var am = unit.Contains("am") || unit.Contains("khz") || (!unit.Contains("fm") && !unit.Contains("mhz") && value >= Tuning.AmMin);
        if (am)
            return value is >= Tuning.AmMin and <= Tuning.AmMax && value == Math.Floor(value) ? new Tuning(Band.Am, value) : null;
        return value is >= Tuning.FmMin and <= Tuning.FmMax ? new Tuning(Band.Fm, value) : null;
    }

    public static string Format(Tuning t) => $"{t.Text} {t.Unit}";

    /// <summary>A frequency the stream itself advertises, preferring the most precise form.</summary>
    public static Tuning? Find(string name, string tags)
    {
        // The name is searched before the tags, and any match in the name wins.
        foreach (var text in new[] { name, tags })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;

            var d = FmDecimal().Match(text);
            if (d.Success)
            {
                var v = double.Parse(d.Groups[1].Value + "." + d.Groups[2].Value, CultureInfo.InvariantCulture);
                // FmDecimal also matches 87.0 to 87.4 and 108.1 to 108.9. Those fall through to
                // the whole-number forms.
                if (v is >= Tuning.FmMin and <= Tuning.FmMax) return new Tuning(Band.Fm, v);
            }

            // 88 to 107 lie inside the band, so no range check is needed.
            if (FmWhole().Match(text) is { Success: true } fw)
                return new Tuning(Band.Fm, double.Parse(fw.Groups[1].Success ? fw.Groups[1].Value : fw.Groups[2].Value, CultureInfo.InvariantCulture));

            if (AmWhole().Match(text) is { Success: true } aw)
                return new Tuning(Band.Am, double.Parse(aw.Groups[1].Success ? aw.Groups[1].Value : aw.Groups[2].Value, CultureInfo.InvariantCulture));
        }
        return null;
    }
}
