/*
 * Tests check that AppSettings survives a save and a load with its lists and falls back to
 * defaults, and that DiskCache reports cached bytes as fresh or stale by the age of the file. Each
 * test runs against its own temporary data folder.
 */
using System.IO;
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser.Tests;

/// <summary>What the program keeps on disk: the settings file and the cached directory answers.</summary>
[Collection("The data folder")]
public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fmbrowser-").FullName;

    public SettingsTests() => AppPaths.Data = _folder;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SettingsSurviveSaveAndLoadWithTheirLists()
    {
        // With no file yet, Load gives the defaults: the Windows theme and browsing by genre.
        var settings = AppSettings.Load();
        Assert.Equal("Windows", settings.Theme);
        Assert.Equal(BrowseKind.Genre, settings.BrowseBy);
        settings.Volume = 35;
        settings.DockSide = DockSide.Left;
        settings.Favorites.Add(new Station { Id = "a", Name = "Jazz FM", Url = "http://jazz.example/live", Dial = "" });
        settings.Alerts.Add(new WatchAlert { Artist = "Nina Simone", On = false });
        settings.Filters.Add(new SavedFilter(BrowseKind.Genre, "jazz"));
        settings.InstalledSharedNames[7] = "Dusk";
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal(35, loaded.Volume);
        Assert.Equal(DockSide.Left, loaded.DockSide);
        var favorite = Assert.Single(loaded.Favorites);
        // The favourite saved with Url is read back through StreamUrl, and an empty Dial stays
        // empty rather than null.
        Assert.Equal(("a", "http://jazz.example/live", ""), (favorite.Id, favorite.StreamUrl, favorite.Dial));
        Assert.False(Assert.Single(loaded.Alerts).On);
        Assert.Equal(new SavedFilter(BrowseKind.Genre, "jazz"), Assert.Single(loaded.Filters));
        Assert.Equal("Dusk", loaded.InstalledSharedNames[7]);
    }

    [Fact]
    public void ADamagedSettingsFileGivesTheDefaults()
    {
        // Unparseable JSON gives the default volume of 80 rather than an error.
        File.WriteAllText(AppPaths.Settings, "{ not json");
        Assert.Equal(80, AppSettings.Load().Volume);
    }

    [Fact]
    public async Task CacheTellsFreshFromStale()
    {
        // Reading before any write gives null.
        Assert.Null(await DiskCache.ReadAsync("countries.json", TimeSpan.FromDays(7)));
        await DiskCache.WriteAsync("countries.json", [1, 2, 3]);

        var (bytes, fresh) = (await DiskCache.ReadAsync("countries.json", TimeSpan.FromDays(7)))!.Value;
        Assert.Equal([1, 2, 3], bytes);
        Assert.True(fresh);
        // Dated two days back, the file is stale against a one-day limit but is still returned, so
        // the bytes stay usable with Fresh false.
        File.SetLastWriteTimeUtc(Path.Combine(AppPaths.Cache, "countries.json"), DateTime.UtcNow.AddDays(-2));
        Assert.False((await DiskCache.ReadAsync("countries.json", TimeSpan.FromDays(1)))!.Value.Fresh);
    }
}
