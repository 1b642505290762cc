namespace FMBrowser.Services;

/// <summary>The station window's first half, where it meets the filter box.</summary>
internal static class FilterSplit
{
    /// <summary>The shortest the station list stays.</summary>
    public const double MinTiles = 190;

    /// <summary>The heights the filter may take: its line and one chip row at least, and never so tall that
    /// the station list drops below <paramref name="minTiles"/>.</summary>
    public static (double Min, double Max) Limits(double line, double chipRow, double chips, double shared, double minTiles = MinTiles)
    {
        var min = line + chipRow;
        var max = Math.Max(min, Math.Min(line + Math.Max(chips, chipRow), shared - minTiles));
        return (min, max);
    }

    /// <summary>How tall the chip area gets to show <paramref name="kept"/> within <paramref name="room"/>.</summary>
    public static double ChipsMost(double kept, double chipRow, double room) => Math.Max(chipRow, Math.Min(kept, room));

    /// <summary>
    /// Math.Clamp throws when Min &gt; Max, and Limits never returns that.
    /// </summary>
    public static double Clamp(double height, (double Min, double Max) limits) => Math.Clamp(height, limits.Min, limits.Max);
}
