using System;
using System.Collections.Generic;
using System.Linq;
using FMBrowser.Models;

namespace FMBrowser.Services;

/// <summary>
/// The order a watch lists its stations in: alphabetical at rest so a running list does not
/// reshuffle on every read, with the other orders one click away. The changed order is by
/// when this copy of the app saw each station's title change.
/// </summary>
internal static class WatchOrder
{
    private static readonly StringComparer Text = StringComparer.CurrentCultureIgnoreCase;

    /// <summary>
    /// Changed puts the newest change first. Location puts a blank country, then a blank region,
    /// after the filled ones. The default breaks name ties by id so equal names keep one order.
    /// </summary>
    public static IEnumerable<Station> Sort(IEnumerable<Station> stations, WatchSort sort,
        Func<string, DateTime> changed) => sort switch
    {
        // The watched list is kept in the order stations were put on watch.
        WatchSort.Added => stations,
        WatchSort.Changed => stations.OrderByDescending(s => changed(s.Id)).ThenBy(s => s.DisplayName, Text),
        WatchSort.Location => stations
            .OrderBy(s => s.CountryName.Length == 0).ThenBy(s => s.CountryName, Text)
            .ThenBy(s => s.Region.Length == 0).ThenBy(s => s.Region, Text)
            .ThenBy(s => s.DisplayName, Text),
        _ => stations.OrderBy(s => s.DisplayName, Text).ThenBy(s => s.Id, StringComparer.Ordinal)
    };
}
