namespace FMBrowser.Services;

/// <summary>
/// A switch to an alerted station that waits for the song playing here to end ("switch after my
/// song"). It is told three things: each title the watched station sends, each song ending here,
/// and the clock; after each it says what to do next. The view model already drops the first
/// title after a play by hand, so a title change here always means the song here ended, and the
/// switch keeps only the watched side: the song there that the alert fired on, and when.
/// </summary>
internal sealed class AlertSwitch(string stationId, string title, DateTime at)
{
    /// <summary>
    /// How long the switch waits at most. Songs run three to five minutes and a long one about
    /// ten, so a title here that has not changed by then is no song ending to wait for (a talk
    /// show, or a station that sends one title all day), and the song there has ended anyway:
    /// the station has moved on, and the switch gives up.
    /// </summary>
    public static readonly TimeSpan TimeOut = TimeSpan.FromMinutes(10);

    /// <summary>What to do after something happened.</summary>
    public enum Next
    {
        /// <summary>Keep waiting.</summary>
        Wait,
        /// <summary>Switch to the station now.</summary>
        Switch,
        /// <summary>Stay here and drop the switch.</summary>
        GiveUp,
    }

    /// <summary>The station to switch to.</summary>
    public string StationId { get; } = stationId;

    /// <summary>The song on the watched station that is worth switching for.</summary>
    private string _title = title;

    /// <summary>
    /// A title from the watched station, sent again even when it repeats. The same song (tidied)
    /// means it has not moved on. Another song that still matches, such as the next one by an
    /// artist the alert is about, is as good, and is waited for instead. Any other song means the
    /// one worth switching for is over.
    /// </summary>
    public Next WatchedTitle(string title, Func<string, bool> stillMatches)
    {
        if (AlertMatch.Tidy(title) == AlertMatch.Tidy(_title)) return Next.Wait;
        if (!stillMatches(title)) return Next.GiveUp;
        _title = title;
        return Next.Wait;
    }

    /// <summary>The title here changed: the song here ended, so it is time to switch.</summary>
    public Next PlayingTitleChanged() => Next.Switch;

    /// <summary>The clock: give up once <see cref="TimeOut"/> has passed since the alert fired.</summary>
    public Next Tick(DateTime now) => now - at >= TimeOut ? Next.GiveUp : Next.Wait;
}
