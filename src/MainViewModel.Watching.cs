using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;
using FMBrowser.Models;
using FMBrowser.Services;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using ApplicationTheme = Wpf.Ui.Appearance.ApplicationTheme;
using UiColor = System.Windows.Media.Color;
using VlcMedia = LibVLCSharp.Shared.Media;
using Wpf.Ui.Appearance;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // MARK: Watched now (the stations being watched, as a plain list)

    /// <summary>The watched stations in the order the watching list is sorted by —
    /// the order the watched strip and the Watching list share.</summary>
    public IReadOnlyList<Station> WatchedNow => [.. WatchedInOrder()];

    /// <summary>Whether the Watching list is the list on screen.</summary>
    public bool IsWatchingList => SelectedNav?.Kind == NavKind.Watching;

    private void WatchListChanged()
    {
        OnPropertyChanged(nameof(HasWatched));
        OnPropertyChanged(nameof(WatchedNow));
    }

    // MARK: Watching stations

    /// <summary>
    /// Adds or removes a station from the set of stations being watched. A station is
    /// only added once a check has shown that it says what's playing.
    /// </summary>
    /// <param name="station">The station the eye was clicked on.</param>
    /// <remarks>Async, but still one-at-a-time per station: a second click while the
    /// first check is in flight is ignored, so adding and removing a station can't
    /// race each other into a double entry.</remarks>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ToggleWatch(Station? station)
    {
        // Different stations can be checked at once, since the command allows concurrent runs.
        // Only a repeat click on a station whose check is still running is ignored here.
        if (station is null || _watchChecking.Contains(station.Id))
        {
            return;
        }

        // Whether this click adds or removes is decided before the check's await, so the state is
        // tested again once the check returns.
        var on = !_watchedIds.Contains(station.Id);
        if (on && _watchedIds.Count >= StationWatch.MaxStations)
        {
            SearchStatus = "You're watching 50 stations, the most there can be. " +
                           "Take the eye off one to watch another.";
            return;
        }
        // Already known not to share titles (from an earlier check, or a previous
        // session) — no point asking again.
        if (on && _settings.NoTitleStations.ContainsKey(station.Id))
        {
            SearchStatus = NoTitlesMessage(station);
            return;
        }

        // A station may be unreachable or never share titles. Check before listing
        // it; the check's own result doubles as the first reading of what's on air.
        var outcome = default((WatchOutcome Outcome, string Title));
        if (on)
        {
            _watchChecking.Add(station.Id);
            SearchStatus = $"Checking whether “{station.DisplayName}” says what's playing…";
            try
            {
                // The check can't be cancelled. The finally below takes the id out of the
                // in-flight set even if the check throws; otherwise every later click on this
                // station would be ignored.
                outcome = await StationWatch.CheckOnceAsync(station, CancellationToken.None);
            }
            finally
            {
                _watchChecking.Remove(station.Id);
            }
            if (outcome.Outcome == WatchOutcome.NoTitles)
            {
                MarkNoTitles(station.Id);
                SearchStatus = NoTitlesMessage(station);
                AppLog.Info($"Not watching {station.Name} ({station.Id}): no song titles");
                return;
            }
            // Checking is the slow part: a double-click could have added it while the
            // station answered.
            if (_watchedIds.Count >= StationWatch.MaxStations || _watchedIds.Contains(station.Id))
            {
                // This clears the "Checking whether…" line this call put up.
                SearchStatus = "";
                return;
            }
        }

        if (on)
        {
            _watchedIds.Add(station.Id);
            // The watched list keeps its own snapshot, not the browsed object. Its favorite mark
            // is copied in at the moment it is added.
            var remembered = station.Snapshot();
            remembered.IsFavorite = _favoriteIds.Contains(station.Id);
            _settings.Watched.Add(remembered);
            _ = LogoCache.Shared.LoadAsync(remembered);
            AppLog.Info($"Watching {station.Name} ({station.Id})");
        }
        else
        {
            _watchedIds.Remove(station.Id);
            // Dropping what was learned means re-watching starts again at "Checking…", and the
            // station counts as the oldest change.
            _watchInfo.Remove(station.Id);
            _settings.Watched.RemoveAll(w => w.Id == station.Id);
        }
        // This clears only the messages this method itself posts, leaving any other status alone.
        if (SearchStatus.StartsWith("You're watching", StringComparison.Ordinal)
            || SearchStatus.StartsWith("Checking whether", StringComparison.Ordinal)
            || SearchStatus.Contains("can't be watched", StringComparison.Ordinal))
        {
            SearchStatus = "";
        }
        if (on)
        {
            // This must come before the redraw loop, because PartsOf reads what Record stores.
            Record(station.Id, outcome.Outcome, outcome.Title);
        }
        // The clicked object is appended in case none of the lists holds it. If a list does hold
        // it, it is set twice.
        foreach (var copy in CopiesOf(station.Id).Append(station))
        {
            copy.IsWatched = on;
            // Unwatching blanks the title and the age.
            Show(copy, on ? PartsOf(station.Id) : ("", ""));
        }
        WatchListChanged();
        _settings.Save();
        UpdateWatch();
        if (SelectedNav?.Kind == NavKind.Watching)
        {
            Refresh();
        }
    }

    /// <summary>A check finished: remembers what it found, re-sorts the list when
    /// what's on air has changed, and redraws the station.</summary>
    private void OnWatchChecked(string id, WatchOutcome outcome, string title)
    {
        // A check that finishes after its station was unwatched is dropped, so it can't recreate
        // _watchInfo.
        if (!_watchedIds.Contains(id))
        {
            return;
        }
        // The source doesn't share song titles — mark it so rather than checking
        // again and again.
        if (outcome == WatchOutcome.NoTitles)
        {
            MarkNoTitles(id);
            UpdateWatch();
        }
        var changed = Record(id, outcome, title);
        // Only the "Last changed" order depends on the title, so "Date added" is never re-sorted
        // here.
        if (changed && _settings.WatchSort == WatchSort.Changed)
        {
            if (SelectedNav?.Kind == NavKind.Watching)
            {
                Refresh();
            }
            OnPropertyChanged(nameof(WatchedNow));
        }
        ShowWatch(id);
        CheckAlerts(id, outcome, title, changed);
    }

    /// <summary>
    /// Remembers a check's outcome and when it happened, and when a new title was
    /// last heard.
    /// </summary>
    /// <returns>Whether it was a different title from the one remembered.</returns>
    private bool Record(string id, WatchOutcome outcome, string title)
    {
        if (!_watchInfo.TryGetValue(id, out var info))
        {
            _watchInfo[id] = info = new WatchInfo();
        }
        info.Checked = DateTime.Now;
        info.Outcome = outcome;
        var changed = false;
        if (outcome == WatchOutcome.Title)
        {
            // A fresh entry has no title yet, so the first title heard always counts as a change
            // and sets Changed. Hearing the same title again leaves Changed as it was. A Failed
            // check keeps the old title.
            if (title != info.Title)
            {
                info.Title = title;
                info.Changed = DateTime.Now;
                changed = true;
            }
        }
        else if (outcome == WatchOutcome.NoTitles)
        {
            // Clearing the title makes PartsOf fall back to its no-title wording.
            info.Title = null;
        }
        return changed;
    }

    /// <summary>Remembers that a station doesn't share song titles, so it isn't
    /// offered for watching again.</summary>
    private void MarkNoTitles(string id)
    {
        // The time is stored, and saved at once, so the station stays marked in later sessions
        // too.
        _settings.NoTitleStations[id] = DateTime.Now;
        _settings.Save();
        foreach (var copy in CopiesOf(id))
        {
            copy.IsUnwatchable = true;
        }
        ShowWatch(id);
    }

    private static string NoTitlesMessage(Station station) =>
        $"“{station.DisplayName}” doesn't say what's playing, so it can't be watched.";

    /// <summary>
    /// Redraws every watched copy of a station from what's been learned about it.
    /// </summary>
    private void ShowWatch(string id)
    {
        var parts = PartsOf(id);
        foreach (var copy in CopiesOf(id))
        {
            if (copy.IsWatched)
            {
                Show(copy, parts);
            }
        }
    }

    /// <summary>What a watched station shows beside its name: what's playing, and how
    /// long ago it was last checked. A check that didn't get a title keeps the title
    /// already known.</summary>
    private (string Title, string Ago) PartsOf(string id)
    {
        // A station marked this way shows this text whatever title was remembered before.
        if (_settings.NoTitleStations.ContainsKey(id))
        {
            return ("Doesn't share song titles", "");
        }
        var info = _watchInfo.TryGetValue(id, out var i) ? i : null;
        // There has been no check yet, or _watchInfo was cleared by unwatching.
        if (info?.Checked is not { } checked_)
        {
            return ("Checking…", "");
        }
        return (info.Title ?? (info.Outcome == WatchOutcome.Failed ? "Can't check this station" : "No song info"),
            Ago(DateTime.Now - checked_));
    }

    /// <summary>How long ago a data point is, worded for the watching list: "just now",
    /// "45 s ago", "7 min ago", "3 h ago".</summary>
    internal static string Ago(TimeSpan span)
    {
        // A negative span, such as after the clock moves back, also lands here and reads "just
        // now".
        if (span.TotalSeconds < 10)
        {
            return "just now";
        }
        // From 10 to 59 seconds, the count is rounded down to a multiple of 15, the watch clock's
        // step: 45 to 59 seconds read "45 s ago".
        if (span.TotalSeconds < 60)
        {
            // Stepped, so clock-phase doesn't decide whether an on-screen update paints.
            return $"{((int)span.TotalSeconds / 15) * 15} s ago";
        }
        // Minutes and hours are truncated: 7.9 minutes reads "7 min ago", and 150 minutes reads "2
        // h ago".
        if (span.TotalMinutes < 60)
        {
            return $"{(int)span.TotalMinutes} min ago";
        }
        return $"{(int)span.TotalHours} h ago";
    }

    /// <summary>The watched stations in the order <see cref="AppSettings.WatchSort"/>
    /// asks for. A station with no change heard yet counts as the oldest change.</summary>
    private IEnumerable<Station> WatchedInOrder() =>
        WatchOrder.Sort(_settings.Watched, _settings.WatchSort,
            id => _watchInfo.TryGetValue(id, out var info) ? info.Changed : DateTime.MinValue);

    /// <summary>How the watching list and the watched strip are sorted. Changing it
    /// re-sorts whatever is on screen — the list if the user is looking at it, the
    /// strip always.</summary>
    public IReadOnlyList<Option<WatchSort>> WatchSorts { get; } =
    [
        new(WatchSort.Changed, "Last changed"),
        new(WatchSort.Added, "Date added")
    ];

    public Option<WatchSort> SelectedWatchSort
    {
        // A stored sort with no matching option still shows the first option.
        get => WatchSorts.FirstOrDefault(o => o.Value == _settings.WatchSort) ?? WatchSorts[0];
        set
        {
            // Re-choosing the current sort does nothing, which avoids a needless Refresh.
            if (value is null || value.Value == _settings.WatchSort)
            {
                return;
            }
            _settings.WatchSort = value.Value;
            OnPropertyChanged(nameof(SelectedWatchSort));
            OnPropertyChanged(nameof(WatchedNow));
            if (SelectedNav?.Kind == NavKind.Watching)
            {
                Refresh();
            }
        }
    }

    /// <param name="id">A station's id.</param>
    /// <returns>Every in-memory copy of the station the app is showing. A browsed
    /// station, a favorited one, a Recent one and a watched one are separate objects,
    /// so the watched mark and the song have to reach all of them.</returns>
    private IEnumerable<Station> CopiesOf(string id)
    {
        // The lists are scanned on every call. An object held by several lists is yielded once per
        // list.
        foreach (var station in
                 _countryStations.Concat(_worldResults)
                     .Concat(_settings.Favorites).Concat(_settings.Recent)
                     .Concat(_settings.MyStations).Concat(_settings.Watched)
                     .Concat(Stations))
        {
            if (station.Id == id)
            {
                yield return station;
            }
        }
        // The playing station is yielded too, even when one of the lists above already yielded it.
        if (NowPlayingStation?.Id == id)
        {
            yield return NowPlayingStation;
        }
    }

    private void StopWatch()
    {
        _watchClock?.Stop();
        _watch.Dispose();
    }

    // MARK: Property change hooks (generated by [ObservableProperty])

    partial void OnSelectedCountryChanged(Country? value)
    {
        // A null country leaves the stored code and loaded stations as they were.
        if (value is null)
        {
            return;
        }
        // Whatever the debounce was about was asked in the old country.
        _searchDelay?.Cancel();
        _worldResults = [];
        _worldSearch = "";
        OnPropertyChanged(nameof(SearchPlaceholder));
        _settings.CountryCode = value.Code;
        SyncFilters();
        if (BrowseBy == BrowseKind.Country)
        {
            RebuildCategories();
        }
        // The load is not awaited. The handler returns before the stations arrive.
        _ = LoadCountryAsync(value.Code);
    }

    partial void OnSelectedNavChanged(NavItem? value)
    {
        // These are raised before the null check, so bindings also update when the selection is
        // cleared.
        OnPropertyChanged(nameof(RailSelected));
        OnPropertyChanged(nameof(IsBrowsing));
        OnPropertyChanged(nameof(IsMineList));
        OnPropertyChanged(nameof(IsWatchingList));
        OnPropertyChanged(nameof(WatchingRows));
        if (value is null)
        {
            return;
        }
        _settings.LastList = value.Kind;
        Refresh();
    }

    partial void OnCategorySearchChanged(string value) => RebuildCategories();

    partial void OnSearchTextChanged(string value)
    {
        // Typing starts a fresh search, not the old one's aftermath.
        SearchStatus = "";
        if (SelectedCountry?.IsWorld == true)
        {
            SearchWorldAsync(false);
        }
        else
        {
            // Browsing a country: filter what's loaded.
            Refresh();
        }
    }

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsWorking));

    partial void OnNowPlayingStationChanged(Station? value)
    {
        // The dial and the compact forms show its logo, whatever list it was played from.
        if (value is not null) _ = LogoCache.Shared.LoadAsync(value);
        MarkCurrent();
        UpdateGaugeCaption();
        // Recolor for the new station.
        ShowStationTheme();
    }

    partial void OnIsLiveChanged(bool value) => UpdateMeters();

    partial void OnNowPlayingChanged(string value)
    {
        _watch.Skip = NowPlayingStation?.Id;
        // The mini player's card follows the song.
        PlayingArtistChanged();
        AlertPlayingTitleChanged(value);
        // For a watched station that is playing, the player's own title counts as a Title check.
        // Blank titles are not passed on, so they never wipe the remembered song.
        if (NowPlayingStation is { } current
            && _watchedIds.Contains(current.Id)
            && !string.IsNullOrWhiteSpace(value))
        {
            OnWatchChecked(current.Id, WatchOutcome.Title, value);
        }
    }

    partial void OnIsPlayingChanged(bool value)
    {
        // Stopping ends an in-progress switch.
        if (!value && (_pendingSwitch is not null || _countdown > 0))
        {
            CancelPendingSwitch();
            HideRibbon();
        }
    }

    partial void OnVolumeChanged(int value)
    {
        _player.Volume = value;
        _settings.Volume = value;
        // Raising the volume past zero un-mutes — the usual behavior, and what the
        // dragged fader expects.
        if (value > 0 && IsMuted)
        {
            // Setting IsMuted runs OnIsMutedChanged, which un-mutes the player. A volume of zero
            // does not mute.
            IsMuted = false;
        }
    }

    partial void OnIsMutedChanged(bool value)
    {
        _player.Muted = value;
        _settings.Muted = value;
    }

    partial void OnIsEqualizerOpenChanged(bool value) => UpdateMeters();

    partial void OnIsEqualizerPopupOpenChanged(bool value) => UpdateMeters();

    partial void OnIsEqualizerOnChanged(bool value) => ApplyEqualizer();

    partial void OnIsEqualizerLinkedChanged(bool value) => _settings.EqualizerLinked = value;

    partial void OnPreampChanged(double value) => OnBandChanged();

    partial void OnSelectedPresetChanged(string? value)
    {
        // While a preset's values are being written, _applyingPreset is true so re-entry here is
        // ignored. Choosing "Custom" changes no values.
        if (_applyingPreset || value is null || value == CustomPreset)
        {
            return;
        }
        if (EqPresets.Find(value) is not { } preset)
        {
            return;
        }
        Coach.Did(CoachStep.Equalizer);
        _applyingPreset = true;
        // Keep the preset's preamp within the fader's travel.
        Preamp = Math.Clamp(preset.Preamp, -20f, RadioPlayer.MaxShownPreamp);
        // This copies as many values as both sides have. Any bands beyond the preset's keep their
        // values.
        for (var i = 0; i < Bands.Count && i < preset.Bands.Length; i++)
        {
            Bands[i].Value = preset.Bands[i];
        }
        _applyingPreset = false;
        // Setting IsEqualizerOn applies only when it actually changes, so the explicit call covers
        // an equalizer that was already on.
        IsEqualizerOn = true;
        ApplyEqualizer();
    }

    partial void OnIsMiniChanged(bool value)
    {
        _settings.MiniMode = value;
        // The station list rides the same window, so only one of them holds the
        // edge at a time.
        if (value)
        {
            // Mini and docked exclude each other. Docked = None doesn't touch IsMini, and IsMini =
            // false doesn't touch Docked, so the two hooks can't loop.
            Docked = DockSide.None;
        }
        UpdateMeters();
    }

    partial void OnDockedChanged(DockSide value)
    {
        _settings.DockSide = value;
        if (value != DockSide.None)
        {
            IsMini = false;
        }
        UpdateMeters();
        OnPropertyChanged(nameof(SideStations));
        OnPropertyChanged(nameof(SideListTitle));
    }

    partial void OnIsMiniOnTopChanged(bool value) => _settings.MiniOnTop = value;

    partial void OnIsStationEditorOpenChanged(bool value)
    {
        // The editor is its own place to work, like settings — opening it backs out
        // of the themes page and settings.
        if (!value)
        {
            return;
        }
        IsThemesOpen = false;
        IsSettingsOpen = false;
    }

    partial void OnEditorFrequencyChanged(string value)
    {
        // The band follows the frequency: 530 and up is AM (kHz), 87.5–108 is FM (MHz).
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz))
        {
            return;
        }
        else if (mhz >= 530)
        {
            EditorBand = "AM";
        }
        else if (mhz is >= 87.5 and <= 108)
        {
            EditorBand = "FM";
        }
    }

    partial void OnEditorCountryCodeChanged(string value)
    {
        // The state list is a United States thing; other countries get none.
        EditorStates.Clear();
        // The match is exact and case-sensitive, so "us" gets no states.
        if (value == "US")
        {
            foreach (var state in UsStates.All)
            {
                EditorStates.Add(state);
            }
        }
    }

    partial void OnIsThemesOpenChanged(bool value)
    {
        if (!value)
        {
            // Leaving the themes page drops any card being reported.
            ReportingCard = null;
        }
        if (value)
        {
            IsSettingsOpen = false;
        }
        UpdateSharedDot();
        if (value)
        {
            Coach.Did(CoachStep.Themes);
        }
        PageChanged();
        if (!value)
        {
            return;
        }
        // The themes page, settings and the station editor each close the other two only when
        // opened. Closing one never cascades.
        IsStationEditorOpen = false;
        ThemesPageOpened();
    }

    partial void OnThemeEditorChanged(ThemeEditor? value) => OnPropertyChanged(nameof(IsThemeEditorOpen));

    partial void OnSelectedThemeChanged(ThemeOption? value)
    {
        // While _keepingThemeSelection is set, selection changes don't apply a theme.
        if (value is null || ThemeOptions is null || _keepingThemeSelection)
        {
            return;
        }
        // A shared card goes through installing it.
        if (value.Shared is { } card)
        {
            // A shared card is installed instead of applied, so the stored theme stays unchanged
            // here.
            InstallShared(card);
            return;
        }
        // A library card isn't armed for deletion once it's been chosen.
        IsThemeDeleteArmed = false;
        _settings.Theme = value.Key;
        ThemeManager.Apply(value.Key);
        OnPropertyChanged(nameof(CanEditTheme));
        OnPropertyChanged(nameof(CanReportTheme));
        OnPropertyChanged(nameof(DefaultTheme));
        OnPropertyChanged(nameof(DefaultThemeDetail));
        // A station keeping its own palette opts out of the whole-app one.
        OnStationThemesChanged();
    }

    partial void OnIsSettingsOpenChanged(bool value)
    {
        // Settings is its own full-page view; it replaces the themes page rather than
        // sitting on top of it.
        if (value)
        {
            IsThemesOpen = false;
        }
        PageChanged();
        if (!value)
        {
            return;
        }
        // The station editor is its own full-page view, so it closes.
        IsStationEditorOpen = false;
    }
}
