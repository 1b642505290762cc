using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Marks the station that's playing, wherever its row is.</summary>
    private void MarkCurrent()
    {
        var id = NowPlayingStation?.Id;
        // Each list holds its own Station objects, so rows are matched by id rather than by
        // reference.
        foreach (var station in Stations) station.IsCurrent = station.Id == id;
        foreach (var watched in _settings.Watched) watched.IsCurrent = watched.Id == id;
    }

    [RelayCommand]
    private async Task PlayAsync(Station? station)
    {
        // TogglePlayAsync can pass a null SelectedStation, which ends here without playing.
        station ??= SelectedStation;
        if (station is null) return;
        PlayedByHand();

        Coach.Did(CoachStep.Play);
        NowPlayingStation = station;
        IsPlaying = true;
        CanFindStream = false;

        _settings.LastStationId = station.Id;
        StationCatalog.AddRecent(_settings.Recent, station, MaxRecent);
        // Recent[0] is read as the entry just added, and it takes the station's favourite flag.
        _settings.Recent[0].IsFavorite = station.IsFavorite;
        _ = LogoCache.Shared.LoadAsync(_settings.Recent[0]);
        MarkWatch([_settings.Recent[0]]);

        // The side list shows favourites, or recent when there are none; a first play with
        // no favourites adds a row, which needs restating.
        if (_settings.Favorites.Count == 0) OnPropertyChanged(nameof(SideStations));
        if (SelectedNav?.Kind == NavKind.Recent) Refresh();
        _settings.Save();

        // Only directory stations are counted. The call isn't awaited, so playback never waits on
        // it.
        if (!station.IsMine) _ = _api.CountPlayAsync(station.Id);
        AppLog.Info($"Playing {station.Name} ({station.Id}, {station.Format}) {station.StreamUrl}");
        // The lookup runs alongside playback, and a found frequency lands on the station later.
        _ = FindDialAsync(station);

        // Awaited last, so the playing station, recents and settings are already saved if the
        // stream fails.
        await _player.PlayAsync(station.StreamUrl, station.IsMine);
    }

    /// <summary>
    /// A US station nobody has given a frequency, looked up among the FCC licences by its
    /// call sign: AM when its name says so, FM otherwise.
    /// </summary>
    private static async Task FindDialAsync(Station station)
    {
        if (station.Tuning is not null) return; // a given frequency takes precedence
        if (station.Dial is { Length: 0 } || station.CallSign is not { } call) return;
        if (!station.CountryCode.Equals("US", StringComparison.OrdinalIgnoreCase)) return;

        // Whole words only: "WABC-AM" or "News AM 770" yield the token "AM", but "AMERICA"
        // doesn't.
        var band = station.Name.Split(' ', '-').Contains("AM") ? Band.Am : Band.Fm;
        var found = await FccLookup.FindAsync(call, band);
        if (found is null) return;

        station.UseFoundTuning(found.Tuning);
        AppLog.Info($"Frequency for {call} from the FCC: {Frequency.Format(found.Tuning)}");
    }

    /// <summary>Stops what's playing; otherwise plays the last station, or the selected one.</summary>
    [RelayCommand]
    private async Task TogglePlayAsync()
    {
        // PlayAsync sets IsPlaying before the stream starts, so a press while connecting stops it.
        if (IsPlaying) await StopAsync();
        else if (NowPlayingStation is not null) await PlayAsync(NowPlayingStation);
        else await PlayAsync(SelectedStation);
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // Cleared before awaiting the player, so the controls change at once.
        IsPlaying = false;
        await _player.StopAsync();
    }

    [RelayCommand]
    private void ToggleMute() => IsMuted = !IsMuted;

    [RelayCommand]
    private void ToggleFavorite(Station? station)
    {
        if (station is null) return;

        Coach.Did(CoachStep.Favorite);
        var adding = !_favoriteIds.Contains(station.Id);
        if (adding)
        {
            _favoriteIds.Add(station.Id);
            var copy = station.Snapshot();
            copy.IsFavorite = true;
            _settings.Favorites.Add(copy);
            _ = LogoCache.Shared.LoadAsync(copy);
        }
        else
        {
            _favoriteIds.Remove(station.Id);
            // RemoveAll drops every entry with this id, duplicates included.
            _settings.Favorites.RemoveAll(f => f.Id == station.Id);
        }

        // The side list's source can change from favourites to recent (or back): restate
        // it and its name.
        OnPropertyChanged(nameof(SideStations));
        OnPropertyChanged(nameof(SideListTitle));

        // No round trip: keep every visible copy in step.
        foreach (var copy in _countryStations.Concat(_worldResults)
                                             .Concat(_settings.Recent)
                                             .Concat(_settings.MyStations)
                                             .Concat(_settings.Watched)
                                             .Append(station))
            if (copy.Id == station.Id) copy.IsFavorite = adding;

        // The playing station can be a separate object from every row above.
        if (NowPlayingStation?.Id == station.Id) NowPlayingStation.IsFavorite = adding;

        _settings.Save();
        if (SelectedNav?.Kind == NavKind.Favorites) Refresh();
    }

    /// <summary>
    /// The station's own site, in the browser. Only a link that looks like one is opened;
    /// a directory entry can name anything as its homepage.
    /// </summary>
    [RelayCommand]
    private void OpenHomepage(Station? station)
    {
        if (station is null || !SafeUrl.TryWeb(station.Homepage, out var web, false)) return;

        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(web.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            BravoTra.Diagnostics.CrashReporter.Handled(e, "Opening a station's website");
        }
    }

    /// <summary>Back to the catalog's first preset, the flat one.</summary>
    [RelayCommand]
    private void ResetEqualizer() => SelectedPreset = EqPresets.All[0].Name;

    /// <summary>The short list of presets for quick choice.</summary>
    public IReadOnlyList<string> QuickPresets { get; } = AudioFx.QuickPresets;

    [RelayCommand]
    private void ChoosePreset(string? name)
    {
        // A null name leaves the current preset in place.
        if (name is not null) SelectedPreset = name;
    }

    [RelayCommand]
    private void ToggleEqualizerPanel() => IsEqualizerOpen = !IsEqualizerOpen;

    private void OnPlayerState(PlayerState state, int percent)
    {
        // Logged only on a change of state, so later buffering percentages aren't logged.
        if (state != _playerState)
            AppLog.Info($"Player: {state}{(state == PlayerState.Buffering ? $" {percent}%" : "")}");
        _playerState = state;
        IsLive = state == PlayerState.Playing;
        UpdateGaugeCaption();

        Status = state switch
        {
            PlayerState.Connecting => "Connecting…",
            PlayerState.Buffering => $"Buffering {percent}%",
            PlayerState.Playing => "Live",
            PlayerState.Failed => "Couldn't play this station. It may be off the air right now.",
            PlayerState.Ended => NowPlayingStation is { IsMine: true }
                ? "No audio came from that address. It may be the station's website: Find the stream looks behind it."
                : "The station stopped sending.",
            _ => "Stopped",
        };

        // Find the stream is offered only for one's own stations, after a failure or an end.
        CanFindStream = state is (PlayerState.Failed or PlayerState.Ended) && NowPlayingStation is { IsMine: true };
        if (state is PlayerState.Failed or PlayerState.Ended)
        {
            // With IsPlaying cleared, the toggle plays again rather than stopping.
            IsPlaying = false;
            AppLog.Warn($"Player: {state} on {NowPlayingStation?.Name} ({NowPlayingStation?.Id})");
        }
    }

    [RelayCommand]
    private void ToggleMini()
    {
        // Docked counts as folded too, so the toggle returns to the full window from either.
        if (IsMini || Docked is not DockSide.None) { ShowFull(); return; }
        IsMini = true;
    }

    /// <summary>Fold to the mini, rather than toggling it closed.</summary>
    [RelayCommand]
    private void ShowMini() { Coach.Did(CoachStep.MiniDock); IsMini = true; }

    /// <summary>Back to the full window.</summary>
    [RelayCommand]
    private void ShowFull() { Docked = DockSide.None; IsMini = false; }

    [RelayCommand]
    private void DockLeft() => DockTo(DockSide.Left);

    [RelayCommand]
    private void DockRight() => DockTo(DockSide.Right);

    [RelayCommand]
    private void DockTop() => DockTo(DockSide.Top);

    [RelayCommand]
    private void DockBottom() => DockTo(DockSide.Bottom);

    private void DockTo(DockSide side)
    {
        Coach.Did(CoachStep.MiniDock);
        Docked = side;
    }

    /// <summary>Move the dock to the opposite edge; anything else goes to the top.</summary>
    [RelayCommand]
    private void SwapSide() => Docked = Docked switch
    {
        DockSide.Left => DockSide.Right,
        DockSide.Right => DockSide.Left,
        DockSide.Top => DockSide.Bottom,
        _ => DockSide.Top,
    };

    /// <summary>Favourites; with none yet, recent plays fill the gap.</summary>
    public IReadOnlyList<Station> SideStations => _settings.Favorites.Count > 0
        ? [.. _settings.Favorites]
        : [.. _settings.Recent];

    /// <summary>Named to say what's actually listed, since the shown source can be recent plays
    /// as well as favourites.</summary>
    public string SideListTitle => _settings.Favorites.Count > 0 ? "Favorites" : "Recently played";

    [RelayCommand]
    private void ToggleMiniOnTop() => IsMiniOnTop = !IsMiniOnTop;

    /// <summary>
    /// Unlike SideStations, stepping falls back to the browsed list, not to recent plays.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<Station> StepList =>
        _settings.Favorites.Count > 0 ? _settings.Favorites : Stations;

    [RelayCommand]
    private Task NextStation() => StepAsync(1);

    [RelayCommand]
    private Task PreviousStation() => StepAsync(-1);

    private async Task StepAsync(int direction)
    {
        var stations = StepList;
        if (stations.Count == 0) return;

        var current = NowPlayingStation;
        // FindIndex gives -1 when nothing plays or the playing station isn't in this list.
        var index = current is null ? -1 : stations.ToList().FindIndex(s => s.Id == current.Id);
        // Adding Count keeps the result non-negative, because C# % keeps the sign. With 5
        // stations, index 4 forward gives (4+1+5)%5 = 0 and index 0 back gives (0-1+5)%5 = 4. A
        // station not in the list starts at the first going forward and at the last going back.
        var next = index < 0
            ? (direction > 0 ? 0 : stations.Count - 1)
            : (index + direction + stations.Count) % stations.Count;

        await PlayAsync(stations[next]);
    }

    /// <summary>The bands the dial can be set in.</summary>
    public IReadOnlyList<string> DialBands { get; } = ["FM", "AM"];

    private void ShowFrequency(Tuning? tuning)
    {
        EditorFrequency = tuning?.Text ?? "";
        // With no tuning, the band defaults to FM.
        EditorBand = tuning?.Unit ?? "FM";
    }

    /// <summary>
    /// "101.1" in FM gives "101.1 FM". A blank field gives "", so no frequency is sent.
    /// </summary>
    private string FormFrequency =>
        EditorFrequency.Trim().Length == 0 ? "" : $"{EditorFrequency.Trim()} {EditorBand}";

    public ObservableCollection<string> EditorStates { get; } = [];

    /// <summary>
    /// Every country a station can be listed under: the sidebar's country list without the
    /// World entry.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Models.Country> EditorCountries =>
        Countries.Where(c => !c.IsWorld);

    public string EditorTitle => EditingStation is not null ? "Edit station" : "Add a station";

    public bool IsEditingStation => EditingStation is not null;

    [RelayCommand]
    private void AddStation() => OpenEditor(null);

    /// <summary>
    /// A station of mine, opened for correction; the command ignores any other.
    /// </summary>
    [RelayCommand]
    private void EditStation(Station? station)
    {
        if (station is not { IsMine: true }) return;
        // Edits go to the stored copy in MyStations when there is one, otherwise to the row passed
        // in.
        OpenEditor(_settings.MyStations.FirstOrDefault(s => s.Id == station.Id) ?? station);
    }

    private void OpenEditor(Station? station)
    {
        EditingStation = station;
        EditorUrl = station?.StreamUrl ?? "";
        EditorName = station?.Name ?? "";
        EditorGenres = station is null ? "" : string.Join(", ", StationCatalog.TagsOf(station));
        // A country code that isn't two letters gives way to the home country.
        EditorCountryCode = station is null
            ? ""
            : station.CountryCode.Length == 2 ? station.CountryCode.ToUpperInvariant() : HomeCountryCode();
        EditorPlace = station?.State ?? "";
        EditorWebsite = station?.Homepage ?? "";
        EditorLogo = station?.Favicon ?? "";
        ShowFrequency(station?.Tuning);
        EditorProblem = "";
        ClearFound();
        // Only a new station starts at the find step; an edit goes straight to the fields.
        IsFindStep = station is null;
        IsStationEditorOpen = true;
    }

    private string HomeCountryCode()
    {
        var country = SelectedCountry;
        // The World entry has no country of its own, so the home country stands in.
        return country is null || country.IsWorld
            ? Models.Countries.Home().ToUpperInvariant()
            : country.Code.ToUpperInvariant();
    }

    [RelayCommand]
    private void CancelStation() => IsStationEditorOpen = false;

    /// <summary>Editor fields to a station; an address the core refuses says why, there.</summary>
    private (Station? Station, string? Problem) BuildFromForm(string id, bool needName = true) =>
        Services.MyStations.Build(id, EditorUrl, needName || EditorName.Trim().Length > 0 ? EditorName : "Test",
            EditorGenres, EditorPlace, EditorWebsite, EditorLogo, EditorCountryCode, FormFrequency);
}
