using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>
/// The watch: one read of an own station against loopback servers, and the schedule's rules for
/// when each station is read.
/// </summary>
public sealed class WatchTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>Audio of 16 bytes, then a metadata record saying "Artist - Song".</summary>
    private static readonly byte[] Icy = Response("icy-metaint: 16",
        [.. new byte[16], 2, .. Encoding.ASCII.GetBytes("StreamTitle='Artist - Song';".PadRight(32, '\0'))]);

    [Theory]
    [InlineData("/live", "/live")]
    [InlineData("/radio.pls", "/radio.pls /live")]   // the playlist's File1 is the stream read
    public async Task ReadsTheTitleOutOfTheStream(string address, string requests)
    {
        using var server = new LoopbackServer();
        server.Paths["/live"] = Icy;
        server.Paths["/radio.pls"] = Playlist(server.At("/live"));
        Assert.Equal((WatchOutcome.Title, "Artist - Song"), await Check(server.At(address)));
        Assert.Equal(requests, string.Join(' ', server.Requests));
    }

    [Fact]
    public async Task AStreamWithoutMetadataIsAnsweredByTheStatusPageBehindItsPlaylist()
    {
        // The page names the mount /live: looked for at the playlist's own address (mount
        // /radio.pls) it would match nothing and the answer would stay NoTitles.
        using var server = new LoopbackServer();
        server.Paths["/radio.pls"] = Playlist(server.At("/live"));
        server.Paths["/live"] = Response("Content-Type: audio/mpeg", new byte[64]);
        server.Paths["/status-json.xsl"] = Response("Content-Type: application/json", Encoding.UTF8.GetBytes(
            $$$"""{"icestats":{"source":[{"listenurl":"{{{server.At("/live")}}}","title":"Artist - Song"}]}}"""));
        Assert.Equal((WatchOutcome.Title, "Artist - Song"), await Check(server.At("/radio.pls")));
        Assert.Equal("/radio.pls /live /radio.pls /status-json.xsl", string.Join(' ', server.Requests));
    }

    [Theory]
    [InlineData("/live")]
    [InlineData("/radio.pls")]
    public async Task AStationNothingAnswersForFails(string path)
    {
        Uri gone;
        using (var server = new LoopbackServer())
            gone = server.At(path);
        Assert.Equal((WatchOutcome.Failed, null), await Check(gone));
    }

    [Fact]
    public void NewStationsAreSpreadAndOnesAlreadySetKeepTheirTime()
    {
        var schedule = new WatchSchedule();
        schedule.Set([("a", "a.test"), ("b", "b.test")], T0);
        schedule.Set([("a", "a.test"), ("b", "b.test"), ("c", "c.test")], T0.AddSeconds(30));
        Assert.Equal<DateTime>([T0, T0 + WatchSchedule.Spread, T0.AddSeconds(30)],
            schedule.Entries.OrderBy(e => e.Id).Select(e => e.Due));
    }

    [Fact]
    public void AHostIsReadOnceAtATime()
    {
        // Hosts compare ignoring case: b waits for a, and c, on a host of its own, does not.
        var schedule = new WatchSchedule();
        schedule.Set([("a", "radio.test"), ("b", "RADIO.test"), ("c", "other.test")], T0);
        var now = T0.AddMinutes(1);
        var first = schedule.TakeDue(now);
        Assert.Equal<string>(["a", "c"], first.Select(e => e.Id));
        Assert.Empty(schedule.TakeDue(now));
        schedule.Done(first[0], WatchOutcome.Title, now);
        Assert.Equal<string>(["b"], schedule.TakeDue(now).Select(e => e.Id));
    }

    [Fact]
    public void NoMoreThanMaxAtOnceAreReadTogether()
    {
        var schedule = new WatchSchedule();
        schedule.Set(Enumerable.Range(0, 6).Select(i => ($"s{i}", $"h{i}.test")), T0);
        var now = T0.AddMinutes(1);
        var running = schedule.TakeDue(now);
        Assert.Equal(WatchSchedule.MaxAtOnce, running.Count);
        // One read done frees one place, while the other three still hold theirs.
        schedule.Done(running[0], WatchOutcome.Title, now);
        Assert.Single(schedule.TakeDue(now));
    }

    [Fact]
    public void FailuresBackOffDoublingToTheCapAndAnAnswerEndsIt()
    {
        var schedule = new WatchSchedule();
        schedule.Set([("a", "a.test")], T0);
        var entry = schedule.Entries.Single();
        foreach (var rest in (int[])[60, 120, 240, 480, 900, 900])
        {
            schedule.Done(entry, WatchOutcome.Failed, T0);
            Assert.Equal(T0.AddSeconds(rest), entry.Due);
        }
        schedule.Done(entry, WatchOutcome.NoTitle, T0);
        Assert.Equal(T0 + WatchSchedule.Interval, entry.Due);
        // The count started over: the next failure rests one interval, not the cap.
        schedule.Done(entry, WatchOutcome.Failed, T0);
        Assert.Equal(T0.AddSeconds(60), entry.Due);
    }

    [Fact]
    public void AStreamWithoutTitlesRestsTenMinutesAndIsRememberedThirtyDays()
    {
        var schedule = new WatchSchedule();
        schedule.Set([("a", "a.test")], T0);
        var entry = schedule.Entries.Single();
        schedule.Done(entry, WatchOutcome.Failed, T0);
        schedule.Done(entry, WatchOutcome.NoTitles, T0);
        Assert.Equal(T0.AddMinutes(10), entry.Due);
        // NoTitles is an answer too: the failure before it no longer counts.
        schedule.Done(entry, WatchOutcome.Failed, T0);
        Assert.Equal(T0.AddSeconds(60), entry.Due);

        Assert.True(StationWatch.StillNoTitles(T0, T0.AddDays(30).AddTicks(-1)));
        Assert.False(StationWatch.StillNoTitles(T0, T0.AddDays(30)));
    }

    /// <summary>One read of an own station at <paramref name="address"/>, bounded in time.</summary>
    private static async Task<(WatchOutcome, string?)> Check(Uri address)
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var station = new Station { Id = "own", Name = "Own", Url = address.AbsoluteUri, IsMine = true };
        return await StationWatch.CheckOnceAsync(station, limit.Token);
    }

    private static byte[] Playlist(Uri entry) =>
        Response("Content-Type: audio/x-scpls", Encoding.ASCII.GetBytes($"[playlist]\nFile1={entry}\nNumberOfEntries=1\n"));

    private static byte[] Response(string header, byte[] body) => LoopbackServer.Response("200 OK", header, body);
}
