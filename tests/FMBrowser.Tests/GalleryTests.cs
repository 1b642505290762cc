/*
 * Tests check how ThemeGallery reads the gallery's list answers and its refusals, how Request
 * reports a reply cut short, and that Sharer keeps a sign-in in the data folder. Each test points
 * the static AppPaths.Data at its own temporary folder, and the shared collection keeps these
 * tests from running alongside others that set it.
 */
using System.IO;
using System.Net.Http;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>
/// The theme gallery's answers as the program reads them, and the sign-in it keeps. The theme files themselves are read into WPF
/// colours, which the test host can't load, so they are left to the code.
/// </summary>
[Collection("The data folder")]
public sealed class GalleryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh empty folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("fmbrowser-").FullName;

    public GalleryTests() => AppPaths.Data = _folder;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void APageListsTheThemesItCanShowWithTheirTags()
    {
        // The cleaning rules under test: a blank tag key and the fractional count 1.5 are dropped,
        // tags are capitalised and deduplicated, a theme with id 0 or a blank name is skipped, and
        // a control character is stripped from the line.
        var page = ThemeGallery.ParseList("""
            { "ok": true, "more": true, "tags": { "retro": 3, "  ": 2, "dark": 1.5 },
              "themes": [
                { "id": 7, "name": "Dusk", "line": "Warm\u0007 evening", "tags": ["retro", "Retro", "night"], "by": "Ana",
                  "installs": 12, "shared": "2024-05-01", "pictures": true, "status": "pending" },
                { "id": 8, "name": "Neon", "status": "lost" },
                { "id": 0, "name": "Zero" },
                { "id": 9, "name": "   " } ] }
            """);

        Assert.True(page.More);
        // A tag that cleans to nothing, or a count that isn't a whole number, is left out.
        Assert.Equal([("Retro", 3)], page.Tags);
        Assert.Equal([7L, 8L], page.Themes.Select(t => t.Id));
        var dusk = page.Themes[0];
        Assert.Equal(("Warm evening", "Ana", 12, true, "pending"), (dusk.Line, dusk.By, dusk.Installs, dusk.HasPictures, dusk.Status));
        Assert.Equal(["Retro", "Night"], dusk.Tags);
        var neon = page.Themes[1];
        // Neon's missing author becomes "Someone" and its missing installs become 0, and the
        // unknown status "lost" falls back to "approved".
        Assert.Equal(("Someone", 0, "approved"), (neon.By, neon.Installs, neon.Status));
    }

    [Fact]
    public void AnAnswerWithoutOkCantBeRead()
    {
        // A JSON answer without "ok" and a non-JSON page both raise GalleryException.
        Assert.Equal("The gallery's answer couldn't be read.",
            Assert.Throws<GalleryException>(() => ThemeGallery.ParseList("""{ "themes": [] }""")).Message);
        Assert.Throws<GalleryException>(() => ThemeGallery.ParseList("<html>busy</html>"));
    }

    [Fact]
    public void ARefusalSaysWhatTheGallerySaid()
    {
        // The gallery's own error text is passed on, trimmed of its trailing newline. With no
        // readable text, 429 gets a fixed message and any other status is named by its code.
        Assert.Equal("That email address can't share themes.",
            ThemeGallery.ErrorOf("""{ "ok": false, "error": "That email address can't share themes.\n" }""", 403));
        Assert.Equal("Too many tries. Try again later.", ThemeGallery.ErrorOf("", 429));
        Assert.Equal("The gallery couldn't do that right now (502).", ThemeGallery.ErrorOf("<html>Bad gateway</html>", 502));
    }

    [Fact]
    public async Task AnAnswerCutOffMidwayCantBeReached()
    {
        // Content-Length promises 100 bytes but only 6 arrive, so the body ends early and Request
        // reports it as unreachable rather than unreadable.
        using var server = new LoopbackServer(_ => LoopbackServer.Response("200 OK", "Content-Length: 100", "{ \"ok\""u8.ToArray()));
        var cut = await Assert.ThrowsAsync<GalleryException>(() =>
            ThemeGallery.Request(HttpMethod.Get, server.At("/").AbsoluteUri, null, null, 1 << 20, CancellationToken.None));
        Assert.Equal("The gallery can't be reached. Check the connection and try again.", cut.Message);
    }

    [Fact]
    public void TheSharersTokenIsKeptUntilForgotten()
    {
        var token = new string('a', 64);
        // Load gives null before any save and again after Forget, and the round-tripped Sharer
        // compares equal by value.
        Assert.Null(Sharer.Load());

        Sharer.Save(new Sharer(token, "Ana"));
        Assert.Equal(new Sharer(token, "Ana"), Sharer.Load());

        Sharer.Forget();
        Assert.Null(Sharer.Load());
    }
}
