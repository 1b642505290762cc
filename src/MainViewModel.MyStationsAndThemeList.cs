using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // ------------------------------------------------- my own stations

    /// <summary>Plays the stream the form has, without saving anything.</summary>
    [RelayCommand]
    private async Task TestStation()
    {
        (Station? station, string problem) = BuildFromForm(EditingStation?.Id ?? "mine-test", false);
        EditorProblem = problem ?? "";
        if (station is null) return;
        if (!await AddressIsStreamAsync()) return;
        NowPlayingStation = station;
        IsPlaying = true;
        AppLog.Info($"Testing a station's address: {station.StreamUrl}");
        await _player.PlayAsync(station.StreamUrl, true);
    }

    /// <summary>Checks that the address about to be saved or played is a stream. An
    /// address that turns out to be a station's page is scanned instead; any other
    /// problem is described in EditorProblem, so nothing plays and nothing is saved
    /// until the form holds a stream.</summary>
    private async Task<bool> AddressIsStreamAsync()
    {
        if (!SafeUrl.TryWeb(EditorUrl, out Uri url, true)) return false;
        EditorChecking = true;
        try
        {
            (string? problem, bool isStationPage) =
                await MyStations.CheckAsync(url).ConfigureAwait(true);
            // A page address is scanned instead of being played or saved. False comes back even
            // when the scan finds a stream, so the user sees what was filled in and presses Test
            // or Save again.
            if (isStationPage)
            {
                await ScanAsync();
                return false;
            }
            if (problem is not null) AppLog.Info($"A station's address isn't a stream: {problem}");
            EditorProblem = problem ?? "";
            return problem is null;
        }
        finally { EditorChecking = false; }
    }

    /// <summary>What else can be filled from the address or the station's website: other
    /// streams it serves, other names its metadata gives, and its logos.</summary>
    public ObservableCollection<StreamCandidate> FoundStreams { get; }
    public ObservableCollection<string> FoundNames { get; }
    public ObservableCollection<LogoChoice> FoundLogos { get; }

    /// <summary>Instantly-add chips for the genre box: the always-added, most-requested
    /// radio tags, so one click fills the common cases.</summary>
    public ObservableCollection<string> GenreChoices { get; }

    private void ClearFound()
    {
        FoundStreams.Clear(); FoundNames.Clear(); FoundLogos.Clear(); GenreChoices.Clear();
        foreach (string g in StreamFinder.KnownGenres) GenreChoices.Add(g);
    }

    /// <summary>Adds a genre chip to the comma list; clicking the same chip again takes
    /// it back out.</summary>
    public string? GenrePick
    {
        get => null;   // once-only display; the list itself is the truth
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Entries are trimmed and blank ones dropped, so " , jazz," gives just "jazz".
            List<string> tags = [.. EditorGenres.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
            // RemoveAll ignores case and returns how many matched; none means the tag was absent,
            // so it is added. Picking Rock turns "Jazz, rock" into "Jazz", and picking it again
            // gives "Jazz, Rock".
            if (tags.RemoveAll(g => g.Equals(value, StringComparison.OrdinalIgnoreCase)) == 0) tags.Add(value);
            EditorGenres = string.Join(", ", tags);
            // The getter always returns null, so raising this makes the chips control drop its
            // selection. Clicking the same chip again then reaches the setter again and takes the
            // tag back out.
            OnPropertyChanged(nameof(GenrePick));
        }
    }

    /// <summary>Sets the station's logo to one of the found logos.</summary>
    [RelayCommand]
    private void UseLogo(LogoChoice? logo)
    {
        if (logo is not null) EditorLogo = logo.Url;
    }

    /// <summary>Reads the address, scans it and moves past the find step. The box holds
    /// the station's website or its stream.</summary>
    [RelayCommand]
    private async Task FindStation()
    {
        // ScanAsync returns silently on a bad address, so the message is set here.
        if (!SafeUrl.TryWeb(EditorUrl, out Uri _, true))
        {
            EditorProblem = "Enter the station's website or stream address, starting with http:// or https://.";
            return;
        }
        await ScanAsync();
        // Leaves the find step even when the scan failed, so the form shows the problem text.
        IsFindStep = false;
    }

    /// <summary>Scans again over what the fields hold now, which is what the scan
    /// starts from.</summary>
    [RelayCommand]
    private Task Retest()
    {
        if (!SafeUrl.TryWeb(EditorUrl, out Uri _, true))
        {
            // Sets the message and returns an already finished task, so the command ends without
            // scanning.
            return System.Threading.Tasks.Task.FromResult<string>(EditorProblem = "Enter the station's website or stream address, starting with http:// or https://.");
        }
        return ScanAsync();
    }

    /// <summary>One scan over the address: what the form has, plus anything found. Blank
    /// fields are filled from what the stream itself says,
    /// then from what the station's own site and the Radio Browser directory say about it.</summary>
    private async Task ScanAsync()
    {
        if (!SafeUrl.TryWeb(EditorUrl, out Uri address, true)) return;
        // Clears the previous scan's finds so two scans never mix.
        ClearFound();
        EditorChecking = true;
        // Created on the UI thread, so its reports are posted back there and can set the bound
        // EditorProblem. Apply replaces the last report with its own message.
        Progress<string> progress = new(text => EditorProblem = text);
        try
        {
            StationScan scan = await FMBrowser.Services.StreamFinder.ScanAsync(
                address, EditorWebsite, EditorName, _api, progress,
                CancellationToken.None).ConfigureAwait(true);
            AppLog.Info($"Station scan of {address.Host}: {scan.Address}, " +
                        $"{scan.Streams.Count} streams, {scan.Logos.Count} logos");
            Apply(scan);
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            EditorProblem = "Looking the station up failed. Check your connection and try Retest.";
        }
        finally
        {
            EditorChecking = false;
        }
    }

    /// <summary>Fills blank fields from what the scan found and lists the streams, names
    /// and logos it found to pick from. A website address is swapped for the first
    /// stream found behind it, and the website goes in its own field. Genres the scan
    /// found go to the front of the chips.</summary>
    private void Apply(StationScan scan)
    {
        foreach (StreamCandidate s in scan.Streams) FoundStreams.Add(s);
        foreach (string n in scan.Names) FoundNames.Add(n);
        foreach (LogoCandidate l in scan.Logos) FoundLogos.Add(new LogoChoice(l.Url, l.Source));
        // Reversing, then inserting each genre at the front, keeps the scan's own order: found
        // [pop, rock] gives pop, rock, then the known genres. A chip with the same text is removed
        // first, so it moves instead of showing twice.
        foreach (string g in scan.Genres.Reverse())
        {
            GenreChoices.Remove(g);
            GenreChoices.Insert(0, g);
        }

        if (scan.Address == AddressKind.WebPage && scan.Streams.Count > 0)
        {
            // Must run before EditorUrl is overwritten, because the fallback website is the page
            // address the user typed, which EditorUrl still holds.
            if (EditorWebsite.Trim().Length == 0) EditorWebsite = scan.Website ?? EditorUrl.Trim();
            EditorUrl = scan.Streams[0].Url;
        }
        if (EditorName.Trim().Length == 0 && scan.Names.Count > 0) EditorName = scan.Names[0];
        if (EditorLogo.Trim().Length == 0 && scan.Logos.Count > 0) EditorLogo = scan.Logos[0].Url;
        if (EditorGenres.Trim().Length == 0 && scan.Genres.Count > 0)
            EditorGenres = string.Join(", ", scan.Genres.Take(3));
        // The scan's country replaces the form's only when the form has none, or when a new
        // station's place is still blank. An edited station keeps its country.
        if (scan.CountryCode is string code &&
            (EditorCountryCode.Length == 0 || (!IsEditingStation && EditorPlace.Trim().Length == 0)))
        {
            EditorCountryCode = code;
        }
        // Falls back to HomeCountryCode when neither the form nor the scan gave a country.
        if (EditorCountryCode.Length == 0) EditorCountryCode = HomeCountryCode();
        if (EditorPlace.Trim().Length == 0 && scan.State is { } stateFound) EditorPlace = stateFound;
        if (EditorFrequency.Trim().Length == 0 && scan.Frequency is { } freq) ShowFrequency(freq);
        EditorProblem = scan.Address switch
        {
            AddressKind.Stream => "That address is a stream. Check the details, Test it, then Save.",
            AddressKind.WebPage when scan.Streams.Count == 0 =>
                "That's the station's website, and no stream could be found behind it. " +
                "Some stations stream only in their own app. Look on the site for a " +
                "\"listen\" link ending in .mp3, .aac, .m3u8, .pls or .m3u, or ask the " +
                "station for its stream address.",
            AddressKind.WebPage =>
                "That's the station's website, so FM Browser found its stream (" +
                scan.Streams[0].Label + (scan.Streams.Count > 1 ? $", one of {scan.Streams.Count}" : "") +
                ") and filled in what the website says. Check the details, Test, then Save.",
            AddressKind.Problem => scan.AddressProblem ?? "That address isn't a stream.",
            _ => "FM Browser couldn't ask that address what it sends. It may still play: press Test.",
        };
    }

    [RelayCommand]
    private async Task FindStreamForCurrent()
    {
        Station? s = NowPlayingStation;
        if (s is null || !s.IsMine) return;
        CanFindStream = false;
        EditStation(s);
        await Retest();
    }

    /// <summary>Saves the form as a new station or over the one being edited. Favorites
    /// and the recently played list hold copies of stations, so editing one rebuilds
    /// those copies, or they'd show, and play, the address before the edit.
    /// A station has to stream before it's kept.</summary>
    [RelayCommand]
    private async Task SaveStation()
    {
        (Station? station, string problem) = BuildFromForm(EditingStation?.Id ?? MyStations.NewId(), true);
        EditorProblem = problem ?? "";
        if (station is null) return;
        // The station was built before this check. A page address is scanned here and may change
        // EditorUrl, but the check then returns false, so a station built from the old form is
        // never saved.
        if (!await AddressIsStreamAsync()) return;

        int index = _settings.MyStations.FindIndex(s => s.Id == station.Id);
        if (index >= 0) _settings.MyStations[index] = station;
        else _settings.MyStations.Add(station);

        ReplaceCopies(_settings.Favorites, station);
        ReplaceCopies(_settings.Recent, station);
        station.IsFavorite = _favoriteIds.Contains(station.Id);
        // Only a newly added station becomes a favorite by itself; an edit leaves its favorite
        // state alone.
        if (index < 0 && !station.IsFavorite) ToggleFavorite(station);

        if (NowPlayingStation?.Id == station.Id) NowPlayingStation = station;
        _settings.Save();
        AppLog.Info(((index >= 0) ? "Edited" : "Added") + " my station " + station.Id);
        IsStationEditorOpen = false;
        if (SelectedNav?.Kind != NavKind.Mine) SelectedNav = Nav(NavKind.Mine);
        else Refresh();
    }

    private static void ReplaceCopies(List<Station> list, Station station)
    {
        int at = list.FindIndex(s => s.Id == station.Id);
        if (at < 0) return;
        Station copy = station.Snapshot();
        // Each list's copy keeps its own favorite flag; only the station's details change.
        copy.IsFavorite = list[at].IsFavorite;
        list[at] = copy;
        _ = LogoCache.Shared.LoadAsync(copy);
    }

    [RelayCommand]
    private void DeleteStation()
    {
        Station? station = EditingStation;
        if (station is null) return;
        // Every list and the favorite ids are cleared by id, so no copy of the deleted station
        // stays in settings.
        _settings.MyStations.RemoveAll(s => s.Id == station.Id);
        _settings.Favorites.RemoveAll(s => s.Id == station.Id);
        _settings.Recent.RemoveAll(s => s.Id == station.Id);
        _favoriteIds.Remove(station.Id);
        _settings.Save();
        AppLog.Info("Deleted my station " + station.Id);
        IsStationEditorOpen = false;
        Refresh();
    }

    // ------------------------------------------------------ credits

    public string Copyright => "© 2026 BravoTra Software Co.";
    public string VersionLine => "Version " + CrashReporter.Version;
    public IReadOnlyList<Credit> Credits { get; }

    [RelayCommand] private void OpenNotices() => OpenInstalled("THIRD-PARTY-NOTICES.txt", LicensePage);
    [RelayCommand] private void OpenLicense() => OpenInstalled("LICENSE.txt", LicensePage);

    /// <summary>For links that only ever exist on the website.</summary>
    [RelayCommand] private void OpenPrivacy() => OpenLink(PrivacyPage);
    [RelayCommand] private void OpenGuide() => OpenLink(GuidePage);
    [RelayCommand] private void OpenSpeakerSync() => OpenLink(SpeakerSyncPage);

    private void OpenInstalled(string name, string webCopy)
    {
        string path = Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(path))
        {
            AppLog.Warn($"{name} is missing beside the exe; opening the website's copy");
            OpenLink(webCopy);
            return;
        }
        // UseShellExecute lets Windows open the file with its associated program instead of trying
        // to run it.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            CrashReporter.Handled(e, "Opening " + name);
        }
    }

    /// <summary>Opens a web page in the browser, only when SafeUrl takes it as an
    /// http or https address.</summary>
    [RelayCommand]
    private void OpenLink(string? url)
    {
        if (url is null || !SafeUrl.TryWeb(url, out Uri uri, false)) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            CrashReporter.Handled(e, "Opening a credit's page");
        }
    }


    /// <summary>The cards of the theme gallery, one entry per tag a card is grouped
    /// under. ThemeView groups them by tag and orders each tag by the order the cards
    /// were added in.</summary>
    public ObservableCollection<ThemeOption> ThemeOptions { get; }

    private void RebuildThemeOptions()
    {
        ThemeOptions.Clear();
        int index = 0;
        // A library card: keyed by its name, which is what the settings and ThemeManager.Apply take.
        void AddTheme(Theme theme, bool custom) =>
            ThemeOptions.Add(new ThemeOption(theme.Name, theme.Name, theme, null, custom) { Order = index++ });
        ThemeOptions.Add(new(
            "Windows", "Match Windows", ThemeManager.NeonOrbit, ThemeManager.Daylight, false) { Order = index++ });
        foreach (Theme p in ThemeManager.All) AddTheme(p, false);
        foreach (Theme p in ThemeManager.Custom) AddTheme(p, true);
        List<string> own = ThemeManager.Custom.Select(t => t.Name).ToList();
        // A shared theme already installed is one of the library's cards now.
        foreach (SharedThemeCard card in GalleryCards)
            card.Hidden = ThemeGallery.IsInstalled(card.Theme.Id, card.Theme.Name,
                _settings.InstalledSharedNames, _settings.InstalledSharedThemes, own);
        // Every card a site has sent, tagged "New" and "Shared" as well as with the tags
        // it arrived with.
        foreach (SharedThemeCard card in GalleryCards.Where(c => !c.Hidden))
        {
            // Every entry of one card shares this slot, so the card sorts at the same place under
            // each of its tags.
            int slot = index++;
            // Distinct ignoring case keeps the first spelling, so a card tagged ["Calm", "new"]
            // ends up with ["New", "Calm", "Shared"].
            List<string> tags = card.Theme.Tags.Prepend("New").Append("Shared")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Dark gets no entry of its own here, though it stays in the card's Tags.
            foreach (string tag in tags.Where(g => !g.Equals("Dark", StringComparison.OrdinalIgnoreCase)))
            {
                // One entry per tag: tags are what the gallery filters and groups by.
                ThemeOptions.Add(new ThemeOption(
                    $"shared:{card.Theme.Id}", card.Theme.Name,
                    card.Look ?? ThemeManager.NeonOrbit, null, false)
                {
                    Order = slot,
                    Group = tag,
                    Tags = tags,
                    Shared = card,
                    IsNew = true,
                });
            }
        }
        // A card listed under several tags counts once when the tag chips are collected.
        List<ThemeOption> themes = ThemeOptions.DistinctBy(o => o.Key).ToList();
        List<ThemeTag> tagCards =
        [
            ..themes.SelectMany(o => o.Tags).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(ThemeManager.GroupRank)
                .ThenBy(t => t, StringComparer.CurrentCultureIgnoreCase)
                // Counted as ThemeView's filter shows them with this tag alone on.
                .Select(t => new ThemeTag(t, ThemeOptions.Count(o => o.Group == t || (o.Key == "Windows" && o.Tags.Contains(t))),
                    _themeTagsOn.Contains(t))),
        ];
        ThemeTags = tagCards;
        // Drops filter tags that no longer have a chip, since a vanished tag would stay on with
        // nothing to turn it off.
        _themeTagsOn.IntersectWith(ThemeTags.Select(x => x.Name));
        ThemeView?.Refresh();
        OnPropertyChanged(nameof(DefaultTheme));
        OnPropertyChanged(nameof(DefaultThemeDetail));
        OnPropertyChanged(nameof(CanEditTheme));
        OnPropertyChanged(nameof(CanReportTheme));
    }

    /// <summary>What the gallery shows: the options grouped by tag, filtered to the tags
    /// that are on.</summary>
    public ICollectionView ThemeView
    {
        get
        {
            // Built once over ThemeOptions. Later Clear and Add calls reach it through change
            // notifications, so the same view survives every rebuild.
            if (_themeView is not null) return _themeView;
            ListCollectionView view = new(ThemeOptions);
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            // Groups come out in GroupRank order with ties broken by tag name, and the cards
            // within a tag in the order they were added.
            view.SortDescriptions.Add(new SortDescription("GroupRank", ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription("Group", ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
            // With no tag on, everything shows. The Windows card has a single entry, so it also
            // shows when any of its tags is on.
            view.Filter = o => o is ThemeOption option &&
                (_themeTagsOn.Count == 0 || _themeTagsOn.Contains(option.Group) ||
                 (option.Key == "Windows" && option.Tags.Any(_themeTagsOn.Contains)));
            return _themeView = view;
        }
    }

    public bool NoThemeTagOn => _themeTagsOn.Count == 0;

    /// <summary>Turns a tag of the gallery's filter on or off.</summary>
    [RelayCommand]
    private void ToggleThemeTag(ThemeTag? tag)
    {
        if (tag is null) return;
        // Remove returns false when the tag wasn't on, and the tag is then turned on.
        if (!_themeTagsOn.Remove(tag.Name)) _themeTagsOn.Add(tag.Name);
        List<ThemeTag> cards = [];
        cards.AddRange(ThemeTags.Select(t => t with { IsOn = _themeTagsOn.Contains(t.Name) }));
        ThemeTags = cards;
        OnPropertyChanged(nameof(NoThemeTagOn));
        RefreshThemeView();
    }

    // Refreshing the view changes the selection, so the selection is put back on the
    // chosen theme while _keepingThemeSelection says it isn't the user's pick.

    private void RefreshThemeView()
    {
        ThemeView.Refresh();
        _keepingThemeSelection = true;
        // Looks only among the cards the filter shows, so this is null while the chosen card is
        // filtered out.
        try { SelectedTheme = ThemeView.Cast<ThemeOption>().FirstOrDefault(o => o.Key == _settings.Theme); }
        finally { _keepingThemeSelection = false; }
    }

    /// <summary>Clears the filter so every card shows.</summary>
    [RelayCommand]
    private void ShowAllThemes()
    {
        _themeTagsOn.Clear();
        List<ThemeTag> cards = [];
        cards.AddRange(ThemeTags.Select(t => t with { IsOn = false }));
        ThemeTags = cards;
        OnPropertyChanged(nameof(NoThemeTagOn));
        RefreshThemeView();
    }

    public bool IsThemeEditorOpen => ThemeEditor is not null;

    // The theme chosen as the default, the one every station without its own shows.
    private ThemeOption? ChosenTheme => ThemeOptions.FirstOrDefault(o => o.Key == _settings.Theme);
    public bool CanEditTheme => ChosenTheme?.IsCustom == true;
    public ThemeOption? DefaultTheme => ChosenTheme;
    public string DefaultThemeDetail => ChosenTheme?.Key == "Windows"
        ? "Neon Orbit while Windows is in dark mode, Daylight in light. "
          + "Every station without its own shows it. Pick a card below to change it."
        : "Every station without its own shows it. Pick a card below to change it.";

    [RelayCommand]
    private void EditTheme()
    {
        Theme now = ThemeManager.Current;
        ThemeMessage = "";
        // A built-in theme passes null; EditThemeTip tells the user such an edit becomes a theme
        // of their own.
        ThemeEditor = new ThemeEditor(now, ThemeManager.IsCustom(now) ? now : null);
    }

    public string EditThemeTip => ThemeManager.IsCustom(ThemeManager.Current)
        ? "Change " + ThemeManager.Current.Name
        : ThemeManager.Current.Name + " is built in, so you edit a copy that becomes one of your own";

    [RelayCommand]
    private void CancelThemeEdit()
    {
        // Stopped before being dropped. The saved look and the stations' own themes are then put
        // back over the preview.
        ThemeEditor?.Stop();
        ThemeEditor = null;
        // Put the saved look back on everything the preview touched.
        ThemeManager.Reapply();
        OnStationThemesChanged();
    }
}
