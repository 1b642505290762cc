/*
 * AlertMatch picks the alerts that apply to a station, tests a now-playing title against an alert
 * and vets the editor's fields. AlertSwitch holds a pending switch: WatchedTitle gets titles from
 * the other station, PlayingTitleChanged gets a change here and Tick gets the clock, and each
 * answers Wait, Switch or GiveUp.
 */
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>Alerts: which alerts watch a station, which titles they match, and a switch waiting for a song to end.</summary>
public sealed class AlertTests
{
    private static readonly DateTime At = new(2025, 5, 1, 20, 0, 0);

    /// <summary>
    /// An alert with no StationId applies to every station, while one for another station or one
    /// turned off is dropped; the rest keep their input order.
    /// </summary>
    [Fact]
    public void ForGivesTheAlertsThatAreOnForTheStationOrForAny()
    {
        WatchAlert here = new() { Artist = "Adele", StationId = "s1" };
        WatchAlert any = new() { Artist = "Queen" };
        WatchAlert elsewhere = new() { Artist = "Muse", StationId = "s2" };
        WatchAlert off = new() { Artist = "Blur", StationId = "s1", On = false };
        Assert.Equal([here, any], AlertMatch.For([here, any, elsewhere, off], "s1"));
    }

    /// <summary>
    /// The part before the dash must equal the artist once case, punctuation and spacing are
    /// ignored, and an en dash parts them too, so "acdc" matches "AC/DC" but "Someone Like Adele"
    /// misses "Adele".
    /// </summary>
    [Theory]
    [InlineData("Adele", "", "Adele - Hello", true)]                 // artist-only: any song
    [InlineData("Adele", "", "Someone Like Adele - Hello", false)]
    [InlineData("Adele", "", "Adele", false)]                        // no dash: no artist in the title
    [InlineData("Adele", "", null, false)]
    [InlineData("AC/DC", "Back in Black", "acdc  –  BACK IN BLACK!", true)]
    [InlineData("Jay-Z", "99 Problems", "Jay-Z - 99 Problems", true)]  // a hyphen inside a name does not part it
    [InlineData("Adele", "Hello", "Adele - Skyfall", false)]
    public void MatchesTheArtistAndTheSongWhenTheAlertNamesOne(string artist, string song, string? title, bool matches)
    {
        Assert.Equal(matches, AlertMatch.Matches(new WatchAlert { Artist = artist, Song = song }, title));
    }

    /// <summary>
    /// Null means the form can be saved; an empty artist, an artist already holding a dash
    /// separator, or a song of only dots is refused.
    /// </summary>
    [Theory]
    [InlineData("", "", false)]
    [InlineData("Adele - Hello", "", false)]
    [InlineData("Adele", "...", false)]
    [InlineData(" Adele ", "", true)]
    public void ProblemWithStopsAFormThatCouldNeverMatch(string artist, string song, bool saves)
    {
        Assert.Equal(saves, AlertMatch.ProblemWith(artist, song) is null);
    }

    [Fact]
    public void ASwitchWaitsWhileTheSongThereMatchesAndSwitchesWhenTheSongHereEnds()
    {
        WatchAlert alert = new() { Artist = "Adele" };
        AlertSwitch pending = new("s1", "Adele - Hello", At);
        // A repeat in other case counts as the same song, so the answer is Wait even though the
        // predicate rejects every title.
        Assert.Equal(AlertSwitch.Next.Wait, pending.WatchedTitle("ADELE - hello", _ => false));   // the same song, repeated
        Assert.Equal(AlertSwitch.Next.Wait, pending.WatchedTitle("Adele - Skyfall", t => AlertMatch.Matches(alert, t)));
        Assert.Equal(AlertSwitch.Next.Switch, pending.PlayingTitleChanged());
    }

    [Fact]
    public void ASwitchGivesUpWhenTheStationThereMovesOn()
    {
        WatchAlert alert = new() { Artist = "Adele", Song = "Hello" };
        AlertSwitch pending = new("s1", "Adele - Hello", At);
        // Skyfall no longer matches an alert for Adele's Hello, so the wait ends.
        Assert.Equal(AlertSwitch.Next.GiveUp, pending.WatchedTitle("Adele - Skyfall", t => AlertMatch.Matches(alert, t)));
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(0, true)]
    public void ASwitchGivesUpOnceItHasWaitedALongSong(int secondsPastTimeOut, bool givesUp)
    {
        // One second short of TimeOut still waits and exactly TimeOut gives up, so the bound is
        // inclusive.
        var now = At + AlertSwitch.TimeOut + TimeSpan.FromSeconds(secondsPastTimeOut);
        Assert.Equal(givesUp ? AlertSwitch.Next.GiveUp : AlertSwitch.Next.Wait, new AlertSwitch("s1", "Adele - Hello", At).Tick(now));
    }
}
