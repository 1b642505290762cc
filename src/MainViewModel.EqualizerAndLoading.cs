using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;
using FMBrowser.Models;
using FMBrowser.Services;
using Wpf.Ui.Controls;
using Wpf.Ui.Appearance;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private string status = NowPlayingText();
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private int volume;
    [ObservableProperty] private bool isMuted;

    [ObservableProperty] private bool isEqualizerOpen;
    [ObservableProperty] private bool isEqualizerPopupOpen;

    /// <summary>
    /// The "Show levels" switch can be tried on any system; it takes effect only where per-process capture works.
    /// </summary>
    public bool CanShowLevels => ProcessLoopback.IsSupported;

    /// <summary>
    /// The tubes' needles dance while playing. Off shows none, for speed or just taste.
    /// </summary>
    public bool ShowLevels
    {
        // A stored "on" reads as off where capture is unsupported, but the setting itself is kept.
        get => _settings.EqualizerLevels && CanShowLevels;
        set
        {
            // Unchanged, there is nothing to save and no reason to restart capture.
            if (_settings.EqualizerLevels == value) return;
            _settings.EqualizerLevels = value;
            _settings.Save();
            OnPropertyChanged();
            UpdateMeters();
        }
    }

    /// <summary>
    /// Why the switch is off or unavailable, shown under it.
    /// </summary>
    public string ShowLevelsNote => CanShowLevels
        ? "While a station plays, each tube lights up with how loud that band is, and a brighter mark holds its peak."
        : "This needs Windows 10 version 2004 or later.";

    /// <summary>
    /// Meters run only while the rack shows, a station plays and Windows has been asked to capture our sound. The
    /// panel may be docked anywhere (or floating), so "showing" depends on where it is.
    /// </summary>
    private void UpdateMeters()
    {
        // Floating, the rack shows only in the full window with the equalizer open. Docked top or
        // bottom, it lives in the dock bar's popup. Docked left or right, it is the side panel's
        // open drawer.
        bool shown = Docked switch
        {
            DockSide.None => !IsMini && IsEqualizerOpen,
            DockSide.Top or DockSide.Bottom => IsEqualizerPopupOpen,
            _ => IsEqualizerOpen, // Left or Right panel
        };
        // Once disposed, this never starts capture again.
        bool want = ShowLevels && IsLive && shown && !_disposed;
        // `is` binds tighter than `==`, so this asks whether the meters already run exactly when
        // they should. A running timer is the only record that capture is on, which makes repeated
        // calls harmless.
        if (want == _meterTimer is not null) return;

        if (want)
        {
            _loopback = new ProcessLoopback();
            _meter = new BandMeter(Bands.Count);
            // 33 ms is about 30 frames a second, and Background priority keeps meter frames behind
            // input and layout.
            _meterTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(33),
            };
            _meterTimer.Tick += delegate { TickMeters(); };
            _meterClock.Restart();
            _meterTimer.Start();
        }
        else
        {
            _meterTimer?.Stop();
            _meterTimer = null;
            _loopback?.Dispose();
            _loopback = null;
            _meter = null;
            // Zeroed, so the tubes don't hold their last reading after capture stops.
            foreach (var b in Bands) { b.Level = b.Peak = 0; }
        }
    }

    /// <summary>
    /// One frame of the meters: what is reaching the speakers, in level with the volume the player is playing at
    /// (so the meter reads the sound rather than the slider), smoothed into the bars.
    /// </summary>
    private void TickMeters()
    {
        if (_loopback is null || _meter is null) return;
        // The real time since the last frame is passed on, so smoothing keeps pace even when
        // Background priority delays a tick.
        double seconds = _meterClock.Elapsed.TotalSeconds;
        _meterClock.Restart();

        _loopback.Read(_meterBlock);
        var levels = Spectrum.BandLevels(_meterBlock, ProcessLoopback.SampleRate, _player.BandFrequencies);
        // The captured sound already carries the player's volume. Taking the volume gain back out
        // makes the bars follow the stream, not the slider: with a gain of -12 dB, a band captured
        // at -30 reads -18. Bands at -120 or below are left alone, so silence stays at the bottom.
        // Muted, or with no gain for this volume, the capture is shown as it is.
        if (!IsMuted && RadioPlayer.VolumeGainDb(Volume) is { } gain)
            for (int i = 0; i < levels.Length; i++)
                if (levels[i] > -120) levels[i] -= gain;
        _meter.Update(levels, seconds);
        for (int i = 0; i < Bands.Count; i++)
        {
            Bands[i].Level = _meter.Bars[i];
            Bands[i].Peak = _meter.Peaks[i];
        }
    }
    /// <summary>Whether the equalizer is switched on.</summary>
    [ObservableProperty] private bool isEqualizerOn;

    /// <summary>Whether the rack's equalizer is linked.</summary>
    [ObservableProperty] private bool isEqualizerLinked;
    /// <summary>The presets in the combo: "Custom" then the catalog.</summary>
    public IReadOnlyList<string> Presets { get; }

    /// <summary>The bands, in the order they read left to right.</summary>
    public IReadOnlyList<EqBand> Bands { get; }

    /// <summary>The preamp in decibels, -8 to +8, default 0.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreampText))] private double preamp;

    /// <summary>For the readout under the preamp slider, e.g. "+3.0" or "-2.5".</summary>
    public string PreampText => $"{Preamp:+0.0;-0.0;0.0}";

    /// <summary>The range of the preamp slider, in decibels.</summary>
    public double PreampMax => RadioPlayer.MaxShownPreamp;
    /// <summary>The chosen preset name, "Custom" when the bands are hand-set.</summary>
    [ObservableProperty] private string selectedPreset;

    /// <summary>
    /// Hand-set bands switch the preset combo to "Custom". <see cref="_applyingPreset"/> guards the bands while a
    /// preset writes them.
    /// </summary>
    private bool _applyingPreset;

    private void OnBandChanged()
    {
        if (_applyingPreset) return;
        Coach.Did(CoachStep.Equalizer);
        // The flag is held while the preset switches to Custom, so ApplyEqualizer stays quiet
        // during that write. It then runs once below, with the flag clear.
        _applyingPreset = true;
        SelectedPreset = CustomPreset;
        _applyingPreset = false;
        IsEqualizerOn = true; // moving a slider is what switching it on would mean
        ApplyEqualizer();
    }

    /// <summary>
    /// Pushes the rack's settings to the player and records them in the settings.
    /// </summary>
    private void ApplyEqualizer()
    {
        // Nothing is pushed or recorded while a preset writes the bands; a later call after the
        // flag clears does it.
        if (_applyingPreset) return;
        var bands = Bands.Select(b => (float)b.Value).ToArray();
        _player.SetEqualizer(IsEqualizerOn, (float)Preamp, bands);

        _settings.EqualizerOn = IsEqualizerOn;
        _settings.Preamp = (float)Preamp;
        _settings.Bands = bands;
        _settings.EqualizerPreset = SelectedPreset;
    }

    /// <summary>A short readout for a band: "250" below a kilohertz, "1.5k" and up.</summary>
    private static string FrequencyLabel(float hz)
        => hz < 1000 ? $"{Math.Round(hz):0}" : $"{hz / 1000:0.#}k";

    public async Task StartAsync()
    {
        // Start the update check first, so its log lines come before the rest of startup - a person reading the log
        // to work out why an update didn't happen wants the timeline in order.
        Updates.Start();
        StartSharedWatch();

        if (_settings.PlayOnStart)
        {
            var last = NowPlayingStation;
            if (last is not null)
            {
                AppLog.Info("Playing the last station on opening");
                // Not awaited, so the stream connects while the country list loads.
                PlayAsync(last);
            }
        }

        // Land where you stopped; new users see everything, with favorites only if they have some.
        SelectedNav = _settings.LastList is { } start
            ? NavItems.FirstOrDefault(n => n.Kind == start) ?? Nav(NavKind.All)
            : Nav(_settings.Favorites.Count > 0 ? NavKind.Favorites : NavKind.All);
        await LoadCountriesAsync();
    }

    /// <summary>
    /// Reads the country list, cache first: a fresh copy costs no network at all, a stale one is shown straight away
    /// while the list is asked for again, and a server that can't be reached leaves the saved list showing with a
    /// quiet line rather than an error.
    /// </summary>
    [RelayCommand]
    private async Task LoadCountriesAsync()
    {
        Problem = null;
        IsBusy = true;
        try
        {
            var cached = await DiskCache.ReadAsync("countries.json", CountryListCacheAge);
            var json = cached is { Fresh: true } ? cached.Value.Bytes : null;
            if (json is null)
            {
                try
                {
                    json = await _api.CountriesAsync();
                    await DiskCache.WriteAsync("countries.json", json);
                }
                catch (Exception ex) when (IsOffline(ex) && cached is not null)
                {
                    AppLog.Warn("Couldn't refresh the country list; using the saved one", ex);
                    json = cached.Value.Bytes; // a stale list beats a blank one, and nothing the user can act on
                }
            }
            var loaded = RadioBrowserClient.ParseCountries(json)
                .Where(c => c.Code.Length == 2 && c.StationCount > 0 && !string.IsNullOrWhiteSpace(c.DisplayName))
                .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            Countries.Clear();
            // The combined entry always sits first, ahead of the sorted countries.
            Countries.Add(new Country { Code = "WORLD", Name = "All countries" });
            foreach (var c in loaded) Countries.Add(c);
            OnPropertyChanged(nameof(EditorCountries)); // the editor gets its own copy, minus the combined entry
            // In country browsing the shelf is the country list itself, so it must follow the new
            // list.
            if (BrowseBy == BrowseKind.Country) RebuildCategories();
            var code = _settings.CountryCode ?? FMBrowser.Models.Countries.Home();
            // The saved code, then the home country, then US, then the first entry. The world
            // entry is always added, so a selection is always made.
            SelectedCountry = Countries.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
                ?? Countries.FirstOrDefault(c => c.Code == "US")
                ?? Countries.FirstOrDefault();
        }
        catch (Exception ex) when (IsOffline(ex) || ex is JsonException)
        {
            AppLog.Warn("Couldn't load the country list", ex);
            Problem = "Couldn't reach the station directory (Radio Browser). Your favorites still play.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// A country's listing, the same cache rule as the country list: one read, serve it while it's fresh, ask the
    /// server otherwise, and a cache behind a broken link beats the list sitting empty.
    /// </summary>
    private async Task LoadCountryAsync(string code)
    {
        Problem = null;
        IsBusy = true;
        // The code is upper-cased so that "de" and "DE" share one cache file.
        var file = "stations-" + code.ToUpperInvariant() + ".json";
        try
        {
            var cached = await DiskCache.ReadAsync(file, CountryCacheAge);
            if (cached is not null)
                await UseCountryAsync(code, cached.Value.Bytes); // behind on purpose when the read below fails
            if (cached is { Fresh: true }) return;

            try
            {
                var json = code == "WORLD"
                    ? await _api.WorldTopAsync()
                    : await _api.CountryStationsAsync(code);
                await DiskCache.WriteAsync(file, json);
                await UseCountryAsync(code, json);
            }
            catch (Exception ex) when (IsOffline(ex) && cached is not null)
            {
                AppLog.Warn($"Couldn't refresh {code}'s stations; using the saved list", ex);
            }
        }
        catch (Exception ex) when (IsOffline(ex) || ex is JsonException)
        {
            AppLog.Warn($"Couldn't load {code}'s stations", ex);
            if (SelectedCountry?.Code == code)
                Problem = "Couldn't load this country's stations from Radio Browser. Try again in a minute.";
        }
        finally
        {
            // A load that finishes after the user moved to another country must not clear the busy
            // state of the country now loading.
            if (SelectedCountry?.Code == code) IsBusy = false;
        }
    }

    /// <summary>
    /// Turning a listing's bytes into what's on screen is the same whether they came off disk or the server, and it
    /// needs the same guard against a listing that finished arriving after the selection moved on - unlike a
    /// request, the disk read can't be cancelled.
    /// </summary>
    private async Task UseCountryAsync(string code, byte[] json)
    {
        var stations = await Task.Run(() =>
        {
            var parsed = StationCatalog.Dedupe(RadioBrowserClient.ParseStations(json));
            StationCatalog.AssignRegions(parsed);
            return parsed;
        });
        // Parsing runs off the UI thread and can't be cancelled, so a listing for a country no
        // longer selected is dropped here.
        if (SelectedCountry?.Code != code) return; // the user picked another country while this was arriving
        // Freshly parsed objects know nothing of favorites, so they are matched by Id.
        foreach (var s in stations) s.IsFavorite = _favoriteIds.Contains(s.Id);
        MarkWatch(stations);
        _countryStations = stations;
        // Filters must be back before the shelf is rebuilt, since the shelf is narrowed by them.
        RestoreFilters();
        AppLog.Info($"Showing {stations.Count:N0} stations in {code}");
        RebuildCategories();
        Refresh();
    }

    [RelayCommand]
    private Task RetryAsync()
    {
        var c = SelectedCountry;
        // If the country list never loaded, that is what gets retried.
        return c is not null && Countries.Count > 0 ? LoadCountryAsync(c.Code) : LoadCountriesAsync();
    }

    /// <summary>
    /// Runs a worldwide search for the current text, after a pause unless asked to run now. A newer search cancels
    /// the one before it. With too little text, the results are cleared and the list behind them shows again.
    /// </summary>
    private async Task SearchWorldAsync(bool now)
    {
        _searchDelay?.Cancel();
        // Kept in the field so that later code can tell whether this is still the newest search.
        var cts = _searchDelay = new CancellationTokenSource();
        try { if (!now) await Task.Delay(SearchPause, cts.Token); }
        catch (TaskCanceledException) { return; }

        var term = SearchText.Trim();
        // Fewer than two letters never reaches the server.
        if (term.Length < MinWorldSearch)
        {
            // Nothing typed (or too little to ask about): show the world list, or the country listing if there is one.
            _worldResults = [];
            _worldSearch = "";
            // A longer search still in flight is dropped when it returns, so it can't clear this itself.
            IsSearching = false;
            SearchStatus = term.Length == 0 ? "" : "Type at least two letters to search every country.";
            RebuildCategories();
            Refresh();
            return;
        }

        Problem = null;
        IsSearching = true;
        SearchStatus = "Searching every country for “" + term + "”…";
        try
        {
            var found = StationCatalog.Dedupe(await _api.SearchAsync(term, cts.Token));
            // The response arrived after a newer search cancelled this one; its results are thrown
            // away.
            if (cts.IsCancellationRequested) return; // a newer search is already in flight
            StationCatalog.AssignRegions(found);
            foreach (var s in found) s.IsFavorite = _favoriteIds.Contains(s.Id);
            MarkWatch(found);
            _worldResults = found;
            _worldSearch = term;
            AppLog.Info($"Worldwide search found {found.Count} stations");
            SearchStatus = found.Count == 0
                ? "No station names have “" + term + "” in them."
                : $"Found {found.Count:N0} stations for “{term}” worldwide.";
            RebuildCategories();
            Refresh();
        }
        catch (TaskCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex) when (IsOffline(ex) || ex is JsonException)
        {
            AppLog.Warn("Worldwide search failed", ex);
            Problem = "Couldn't search Radio Browser. Try again in a minute.";
            SearchStatus = "";
        }
        finally { if (_searchDelay == cts) IsSearching = false; }
    }

    /// <summary>
    /// What the country shelf and the filters work from: a worldwide search's results take over while they're showing,
    /// which is what lets you pick Rock and Jazz off the results.
    /// </summary>
    private IReadOnlyList<Station> BrowseBase
        => SelectedCountry?.IsWorld == true && _worldSearch.Length > 0 ? _worldResults : _countryStations;

    /// <summary>
    /// HttpClient timeouts surface as TaskCanceledException, so they count as offline too.
    /// </summary>
    private static bool IsOffline(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException;

    /// <summary>
    /// Rebuilds what the country shelf can offer, from what the browse base actually contains rather than a fixed
    /// list. <see cref="Categories"/> becomes the filtered view over it, since the shelf is bound to that.
    /// </summary>
    private void RebuildCategories()
    {
        var shown = BrowseBy == BrowseKind.Country
            ? Countries
                .Where(c => !c.IsWorld) // "All countries" is the selector in front of the shelf, not one of its rows
                .Select(c => new Category(BrowseKind.Country, c.Code, c.DisplayName, c.StationCount))
                .ToList()
            : StationCatalog.Categories(
                StationCatalog.Within(BrowseBase, _filters.Where(f => f.Kind != BrowseBy).ToList()), BrowseBy);
        var words = CategorySearch.Trim();
        Categories = words.Length == 0
            ? shown
            : shown.Where(c => c.Name.Contains(words, StringComparison.CurrentCultureIgnoreCase)).ToList();
        OnPropertyChanged(nameof(CategoryPlaceholder));
        OnPropertyChanged(nameof(LitChips));
    }

    /// <summary>
    /// Puts the last session's filters back in <see cref="_filters"/>, against the list just loaded, without the
    /// filter-change rules: a restored filter isn't a user action, it mustn't relax the others out from under its own
    /// saved set, and it mustn't overwrite the set at all until it's restored, or an empty list at startup would
    /// overwrite what was saved.
    /// </summary>
    private void RestoreFilters()
    {
        // Copied before _filters changes, so the loop works from what was stored.
        var saved = _settings.Filters.ToList();
        _filtersRestored = true;
        _filters.Clear();
        foreach (var sf in saved)
        {
            // By value, not by object: categories are ephemeral and this speaks to the one just re-derived.
            var category = StationCatalog.Categories(_countryStations, sf.Kind)
                .FirstOrDefault(c => c.Key == sf.Key);
            // A saved key listed twice is restored once.
            if (category is not null && !_filters.Contains(category)) _filters.Add(category);
        }
        SyncFilters();
    }

    /// <summary>Applies the current nav, search and sort choices to the station list.</summary>
    private void Refresh()
    {
        var country = SelectedCountry?.DisplayName ?? "";
        IEnumerable<Station> source;
        StationSort? sort = SelectedSort.Value;
        var search = SearchText.Trim();
        switch (SelectedNav?.Kind)
        {
            case NavKind.Favorites:
                source = _settings.Favorites;
                ListTitle = "Favorites";
                EmptyText = "Click the heart on a station to keep it here.";
                break;
            case NavKind.Recent:
                source = _settings.Recent; // most recently played first
                // Recent keeps its stored order, most recent first, rather than any sort.
                sort = null;
                ListTitle = "Recently played";
                EmptyText = "Stations you play show here.";
                break;
            case NavKind.Mine:
                source = _settings.MyStations;
                ListTitle = "My stations";
                EmptyText = "Have a stream's address? Add it with Add station, above.";
                break;
            case NavKind.Watching:
                source = WatchedInOrder();
                sort = null;
                ListTitle = "Watching";
                EmptyText = $"Click the eye on a station to see what's on it here, even while you listen to another (up to {StationWatch.MaxStations}).";
                break;
            default:
                // The browse shelf and the searches below it, against what the current listing holds.
                var filters = _filters.ToList();
                var world = SelectedCountry?.IsWorld == true;
                // World results already are the search's matches through BrowseBase. Searching
                // them again would filter twice.
                if (world) search = ""; // the search belongs to the BrowseBase swap, not to the filter chain again
                source = StationCatalog.Within(BrowseBase, filters);
                ListTitle = world ? WorldTitle(filters) : StationCatalog.Title(filters, country);
                EmptyText = IsBusy ? "Loading stations…"
                    : filters.Count > 0 ? "No stations match these filters. Remove one above."
                    : world && _worldSearch.Length > 0 ? "No station's name has that in it."
                    : "No stations match.";
                break;
        }
        // The selection is looked up by Id in the new list, and cleared if that station is no
        // longer there.
        var keep = SelectedStation; // the selection shouldn't drop just because the search changed the list
        Stations = StationCatalog.Apply(source,
            new StationFilter(search, "", 0, sort));
        ListSummary = Stations.Count == 1 ? "1 station" : $"{Stations.Count:N0} stations";
        SelectedStation = keep is null ? null : Stations.FirstOrDefault(s => s.Id == keep.Id);
        MarkCurrent();

    }

    /// <summary>
    /// The title for the worldwide list: «Most popular worldwide» with no filters or search, otherwise the search
    /// term and the filters' title, with " worldwide" unless a region filter is among them.
    /// </summary>
    private string WorldTitle(IReadOnlyCollection<Category> filters)
    {
        var title = filters.Count > 0 ? StationCatalog.Title(filters, "") : "";
        // With a search "jazz" and no filters the title reads “jazz” worldwide. A region filter
        // drops " worldwide", since the region already says where.
        var worldwide = filters.Any(f => f.Kind == BrowseKind.Region) ? "" : " worldwide";
        if (_worldSearch.Length > 0)
            return filters.Count > 0 ? "“" + _worldSearch + "” · " + title : "“" + _worldSearch + "”" + worldwide;
        // With filters but no search, the filters' title is followed by " worldwide" unless a
        // region is among them.
        return filters.Count > 0 ? title + worldwide : "Most popular worldwide";
    }
}
