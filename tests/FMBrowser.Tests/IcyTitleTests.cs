/*
 * Tests serve canned replies from LoopbackServer and check IcyTitle.ReadAsync. It answers (true,
 * title) when the stream carries ICY metadata and (false, null) when the reply has no usable
 * metadata or its redirects lead nowhere usable, and it throws HttpRequestException when nothing
 * listens.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using FMBrowser.Services;

using static FMBrowser.Tests.LoopbackServer;

namespace FMBrowser.Tests;

/// <summary>The now-playing title, read from a loopback ICY stream served by the test.</summary>
public sealed class IcyTitleTests
{
    /// <summary>Audio of 16 bytes, then a metadata record saying "Artist - Song".</summary>
    private static readonly byte[] Icy = Response("200 OK", "icy-metaint: 16",
        [.. new byte[16], 2, .. Encoding.ASCII.GetBytes("StreamTitle='Artist - Song';".PadRight(32, '\0'))]);

    [Fact]
    public async Task ReadsTheTitleTheStreamSends()
    {
        using var server = new LoopbackServer(_ => Icy);
        // The metadata length byte 2 means 2 × 16 = 32 bytes, which is why the title text is
        // padded with NULs to 32.
        Assert.Equal((true, "Artist - Song"), await IcyTitle.ReadAsync(server.At("/live"), true, CancellationToken.None));
    }

    [Fact]
    public async Task FollowsARedirectToAnotherPath()
    {
        // Every path but /live is redirected to /live, so /old reaches the stream after one hop.
        using var server = new LoopbackServer(path => path == "/live" ? Icy : Response("302 Found", "Location: /live", []));
        Assert.Equal((true, "Artist - Song"), await IcyTitle.ReadAsync(server.At("/old"), true, CancellationToken.None));
    }

    /// <summary>
    /// 262145 is one past 256 × 1024. Every request for "/again" is redirected to "/again" again,
    /// so the reader must stop following.
    /// </summary>
    [Theory]
    [InlineData("200 OK", "Content-Type: audio/mpeg")]           // no icy-metaint
    [InlineData("200 OK", "icy-metaint: 0")]
    [InlineData("200 OK", "icy-metaint: 262145")]                 // past 256 KB: bogus
    [InlineData("200 OK", "icy-metaint: sixteen")]
    [InlineData("404 Not Found", "icy-metaint: 16")]
    [InlineData("302 Found", "Location: ftp://127.0.0.1/live")]   // a target SafeUrl refuses
    [InlineData("302 Found", "Location: /again")]                 // redirects without end
    public async Task AStreamWithoutUsableMetadataIsNotAnswered(string status, string header)
    {
        // The body is 64 zero bytes after the header, never a metadata record the reader could
        // use.
        using var server = new LoopbackServer(_ => Response(status, header, new byte[64]));
        Assert.Equal((false, null), await IcyTitle.ReadAsync(server.At("/live"), true, CancellationToken.None));
    }

    [Fact]
    public async Task AStreamNobodyServesThrows()
    {
        Uri gone;
        // The server is disposed before the read, so its port has no listener.
        using (var server = new LoopbackServer(_ => Icy))
            gone = server.At("/live");
        await Assert.ThrowsAsync<HttpRequestException>(() => IcyTitle.ReadAsync(gone, true, CancellationToken.None));
    }
}
