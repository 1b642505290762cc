using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FMBrowser.Services;

/// <summary>
/// Station names arrive as whatever the station typed, and some of them type a line
/// about themselves into the name: "107.9 WTKS|Talk Radio Station", "Dance Music
/// For Quincy IL. Quincy Illinois". The app carries the complete name, but a list
/// shows it shortened. <see cref="Tidy"/> does that shortening: it keeps the name
/// before the separator, where there is one.
/// </summary>
internal static partial class StationNames
{
    /// <summary>
    /// Only a name at least this long is split at its separators; a shorter one is
    /// left as it is.
    /// </summary>
    private const int SplitFrom = 40;

    /// <summary>
    /// Words a place does not contain: a tail with one of them in its city part is a
    /// title, not where the station is.
    /// </summary>
    private static readonly HashSet<string> NotCity = new(StringComparer.OrdinalIgnoreCase)
    {
        "Radio", "FM", "AM", "Network", "Channel", "Stream"
    };

    /// <param name="places">What the rest of the name is allowed to be – a place the
    /// station also gives in a field of its own.</param>
    public static string Tidy(string name, params string[] places)
    {
        // Only the first line with anything on it is kept. Where every line is blank the name
        // itself goes on, and the end falls back to its trimmed form.
        var text = name.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0) ?? name;
        // Runs of spaces and tabs become one space, so the length test and the dash patterns see
        // single spaces.
        text = Spaces().Replace(text, " ");

        // Into pieces at the separators, keeping the first piece – but only while that
        // piece is long enough to be a name.
        if (text.Length >= SplitFrom)
        {
            // Empty pieces are dropped, so a name that opens with a separator keeps its first real
            // piece.
            var pieces = Separators().Split(text).Where(p => p.Length > 0).ToArray();
            // A first piece under three characters is no name: "FM | Best Hits …" stays whole.
            if (pieces.Length > 1 && pieces[0].Length >= 3)
            {
                text = pieces[0];
                if (pieces.Length > 2)
                {
                    // Three or more pieces, and the first has a spaced dash in it: the
                    // part before the dash is the name, the rest are glosses.
                    var lead = Dash().Match(text);
                    if (lead is { Success: true } && lead.Groups["first"].Length >= 3)
                        text = lead.Groups["first"].Value;
                }
            }
        }

        // This runs at any length. Only the last spaced dash splits: "A - B - C" gives first "A -
        // B" and rest "C".
        var split = Dash().Match(text);
        if (split is { Success: true } && IsPlace(split.Groups["rest"].Value.Trim(), places))
            text = split.Groups["first"].Value.Trim();

        // A name that came to nothing, such as one of spaces only, is returned trimmed.
        return text.Trim().Length > 0 ? text : name.Trim();
    }

    // The tail after the dash, where it says nothing but where the station is. The
    // station's place is a field of its own and shows there, so it does not belong
    // in the name twice.
    private static bool IsPlace(string tail, string[] places)
    {
        var given = places
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToList();
        // A given place must match the whole tail, ignoring case.
        if (given.Any(p => p.Equals(tail, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Or a city and its state: "Atlanta, GA". One to three words before the comma,
        // none of them a word a title uses and none all capitals, and after it either a
        // two-letter state code or one of the given places. An honest
        // "Zebulon, North Carolina" is left where it is.
        var where = CityState().Match(tail);
        if (!where.Success)
            return false;
        var state = where.Groups["state"].Value.Trim();
        var city = where.Groups["city"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Quincy, IL" passes. "WTKS, IL" (all capitals) and "Talk Radio, IL" (a title word) do
        // not.
        if (city.Length is not (>= 1 and <= 3)
            || city.Any(w => NotCity.Contains(w) || w.Length > 1 && w.All(char.IsUpper)))
            return false;
        return StateCode().IsMatch(state)
            || given.Any(p => p.Equals(state, StringComparison.OrdinalIgnoreCase));
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    // Where the things a station types into its name as punctuation are punctuation.
    [GeneratedRegex(@"\s*[•·|]\s*")]
    private static partial Regex Separators();

    // Only a spaced dash: "WACS-FM" is a call sign, not two names.
    [GeneratedRegex(@"^(?<first>.+?)\s+[-–—]\s+(?<rest>(?:(?!\s[-–—]\s).)+)$")]
    private static partial Regex Dash();

    // A place: a city, a comma, and where it is.
    [GeneratedRegex(@"^(?<city>[\p{L} .'’/]+),\s*(?<state>[\p{L} .]+)$")]
    private static partial Regex CityState();

    // A two-letter state code.
    [GeneratedRegex(@"^[A-Z]{2}$")]
    private static partial Regex StateCode();
}
