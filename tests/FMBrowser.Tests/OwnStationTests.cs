/*
 * Tests cover three steps of adding one's own station. MyStations.Build turns the editor's text
 * fields into a Station or a problem message, and MyStations.CheckAsync fetches an address and
 * reports a problem and whether it served a web page. StreamFinder.ScanAsync reads a page or a
 * stream for stream, logo, name, genre and frequency candidates, with loopback servers giving
 * canned replies.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>A station of the user's own: built from the editor's fields, checked and scanned against loopback servers.</summary>
public sealed class OwnStationTests
{
    /// <summary>
    /// The page supplies every field the scan fills: a site name, a title, a description with
    /// genres and a frequency, a touch icon and an audio player.
    /// </summary>
    private const string Page = """
        <html><head>
        <title>Test Radio | Home</title>
        <meta property="og:site_name" content="Test Radio">
        <meta name="description" content="Jazz and blues all night on 101.1 FM">
        <link rel="apple-touch-icon" href="/logo.png">
        </head><body><audio controls src="/live.mp3"></audio><a href="/about">About</a></body></html>
        """;

    [Fact]
    public void BuildsAnOwnStationFromTheFields()
    {
        // The stream address is trimmed, blank tag entries are dropped and the rest are trimmed,
        // and the country code is uppercased. The empty homepage comes back null, and the dial
        // text "101.1 FM" is kept and also parsed into an FM tuning.
        var (station, problem) = MyStations.Build("mine-1", " http://127.0.0.1:8000/live ", "Test Radio", "Jazz, ,blues ",
            "Texas", "", "http://127.0.0.1/logo.png", "us", "101.1 FM");

        Assert.Null(problem);
        Assert.True(station!.IsMine);
        Assert.Equal(("http://127.0.0.1:8000/live", "Jazz,blues", "US", "Texas"), (station.Url, station.Tags, station.CountryCode, station.State));
        Assert.Equal(("101.1 FM", null, "http://127.0.0.1/logo.png"), (station.Dial, station.Homepage, station.Favicon));
        Assert.Equal(new Tuning(Band.Fm, 101.1), station.Tuning);
    }

    /// <summary>
    /// A refused scheme and a frequency off the FM dial each give a problem and no station.
    /// </summary>
    [Theory]
    [InlineData("ftp://127.0.0.1/live", "", "stream address")]
    [InlineData("http://127.0.0.1/live", "200 FM", "isn't on the dial")]
    public void SaysWhatIsWrongWithTheFields(string url, string frequency, string said)
    {
        var (station, problem) = MyStations.Build("mine-1", url, "Test Radio", "", "", "", "", "", frequency);

        Assert.Null(station);
        Assert.Contains(said, problem);
    }

    /// <summary>
    /// Each head is followed by the same HTML page, so the head decides. An HTML type counts as a
    /// station page, while an ICY status line or plain text passes without a problem, and a failing
    /// status or an image type is named in the problem.
    /// </summary>
    [Theory]
    [InlineData("HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg", null, false)]
    [InlineData("ICY 200 OK\r\nicy-name: Old Server", null, false)]   // unreadable as HTTP: it may still play
    [InlineData("HTTP/1.0 200 OK\r\nContent-Type: text/html", null, true)]
    [InlineData("HTTP/1.0 404 Not Found\r\nContent-Type: text/html", "404 Not Found", false)]
    [InlineData("HTTP/1.0 200 OK\r\nContent-Type: image/png", "image/png", false)]
    [InlineData("HTTP/1.0 200 OK\r\nContent-Type: text/plain", null, false)]   // a playlist on a plain web host
    public async Task ChecksWhatTheAddressSends(string head, string? said, bool isStationPage)
    {
        using var server = new LoopbackServer(_ => Encoding.ASCII.GetBytes(head + "\r\n\r\n" + Page));

        var (problem, stationPage) = await MyStations.CheckAsync(server.At("/listen.pls"));

        Assert.Equal(isStationPage, stationPage);
        if (said is null) Assert.Null(problem);
        else Assert.Contains(said, problem);
    }

    [Fact]
    public async Task AnAddressNobodyServesIsAProblem()
    {
        Uri gone;
        // The server is gone before the check, so nothing listens, and CheckAsync reports a
        // problem instead of throwing.
        using (var server = new LoopbackServer(_ => []))
            gone = server.At("/live");

        var (problem, stationPage) = await MyStations.CheckAsync(gone);

        Assert.False(stationPage);
        Assert.Contains("Nothing answered", problem);
    }

    [Fact]
    public async Task ScansAStationsPageForItsStreamLogoNameAndFrequency()
    {
        using var server = new LoopbackServer(path => Encoding.UTF8.GetBytes(
            "HTTP/1.0 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" + Page));
        var host = server.At("/").Authority;
        List<string> said = [];

        // No network reaches the directory here: the scan keeps what the page gave.
        var scan = await StreamFinder.ScanAsync(server.At("/"), "", "", new RadioBrowserClient(),
            new Said(said), CancellationToken.None);

        // The address counts as a web page, and that address is kept as the website.
        Assert.Equal((AddressKind.WebPage, server.At("/").AbsoluteUri), (scan.Address, scan.Website));
        // The player's relative src is resolved against the page, and the host in the labels is
        // the authority with its port.
        Assert.Equal([new StreamCandidate(server.At("/live.mp3").AbsoluteUri, $"MP3 on {host}", $"the player on {host}")], scan.Streams);
        Assert.Equal([new LogoCandidate(server.At("/logo.png").AbsoluteUri, $"the icon of {host}")], scan.Logos);
        // The site name comes before the title, and the description gives the genres in lower case
        // as well as the frequency.
        Assert.Equal(["Test Radio", "Test Radio | Home"], scan.Names);
        Assert.Equal(["jazz", "blues"], scan.Genres);
        Assert.Equal(new Tuning(Band.Fm, 101.1), scan.Frequency);
        Assert.Contains("Asking the Radio Browser directory about Test Radio…", said);
    }

    [Fact]
    public async Task AStreamAnswersForItself()
    {
        // A reply with an audio type makes the address itself the stream. Its icy-genre is split
        // at the slash and lowercased, and the 97.3 in icy-name becomes an FM tuning.
        using var server = new LoopbackServer(_ => Encoding.ASCII.GetBytes(
            "HTTP/1.0 200 OK\r\nContent-Type: audio/aac\r\nicy-name: Smooth 97.3\r\nicy-genre: Soul/Jazz\r\n\r\n" + new string('x', 64)));

        var scan = await StreamFinder.ScanAsync(server.At("/live"), "", "", new RadioBrowserClient(),
            new Said([]), CancellationToken.None);

        Assert.Equal(AddressKind.Stream, scan.Address);
        Assert.Equal([new StreamCandidate(server.At("/live").AbsoluteUri, $"AAC on {server.At("/").Authority}", "the address itself")], scan.Streams);
        Assert.Equal(["Smooth 97.3"], scan.Names);
        Assert.Equal(["soul", "jazz"], scan.Genres);
        Assert.Equal(new Tuning(Band.Fm, 97.3), scan.Frequency);
    }

    /// <summary>Progress kept as it is reported, with no thread hop in between.</summary>
    private sealed class Said(List<string> lines) : IProgress<string>
    {
        /// <summary>
        /// Progress&lt;T&gt; would post each report through the synchronization context, so adding
        /// at once lets the assertions see every line right after the await.
        /// </summary>
        public void Report(string value) => lines.Add(value);
    }
}
