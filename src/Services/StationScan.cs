using System.Collections.Generic;

namespace FMBrowser.Services;

/// <summary>
/// Source keeps where this address was found, so each candidate can be weighed by its origin rather
/// than taken as the station's own word.
/// </summary>
public sealed record StreamCandidate(string Url, string Label, string Source);

public sealed record LogoCandidate(string Url, string Source);

/// <summary>
/// Everything a page can say about a station, assembled by someone who is not one.
/// Each candidate names where it came from, because no two of these are authoritative and
/// none is the station talking about itself.
/// </summary>
public sealed record StationScan(
    AddressKind Address, string? AddressProblem,
    string? Website,
    IReadOnlyList<StreamCandidate> Streams,
    IReadOnlyList<LogoCandidate> Logos,
    IReadOnlyList<string> Names,
    IReadOnlyList<string> Genres,
    string? CountryCode, string? State,
    Tuning? Frequency);
