/*
 * Backs the browse side of the main window: the navigation rail and footer pages, the filter
 * chips, the category list, the station grid, search and the tuner caption. Filters come from two
 * sources: non-country chips sit in _filters, while the country chip is derived from
 * SelectedCountry, with World meaning no country filter. Most filter edits end in FiltersChanged,
 * which runs SyncFilters to rebuild the filter bar and save settings, then RebuildCategories, then
 * either switches to the All section or calls Refresh. Changes to the browse tab and the sort
 * order are written to _settings when they happen.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // The chip for the selected country. World isn't a country to narrow
    // by, so it yields no filter — it just means "everywhere".
    private Category CountryFilter =>
        SelectedCountry is { IsWorld: false } c
            ? new(BrowseKind.Country, c.Code, c.DisplayName, c.StationCount)
            : null;

    /// <summary>
    /// Null when the Countries list has no World entry, so every caller checks for it before
    /// resetting the country.
    /// </summary>
    private Country WorldCountry => Countries.FirstOrDefault(c => c.IsWorld);

    public IReadOnlyList<NavItem> NavItems { get; }

    /// <summary>
    /// First throws if NavItems has no entry of the requested kind.
    /// </summary>
    private NavItem Nav(NavKind kind) => NavItems.First(n => n.Kind == kind);

    [ObservableProperty]
    private NavItem selectedNav;

    // The rail shows no selection while a footer page occupies the main
    // area; picking a rail item closes the pages.
    public NavItem RailSelected { get => IsPageOpen ? null : SelectedNav; set { if (value is null) return; IsThemesOpen = false; IsSettingsOpen = false; SelectedNav = value; OnPropertyChanged(); } }
    public NavItem ThemesItem { get; }
    public NavItem SettingsItem { get; }
    public IReadOnlyList<NavItem> PageItems { get; }
    /// <summary>
    /// The getter prefers Settings when both pages are open. Setting null or any other kind opens
    /// nothing and closes nothing; it only raises the change.
    /// </summary>
    public NavItem PageSelected
    {
        get => IsSettingsOpen ? SettingsItem : IsThemesOpen ? ThemesItem : null;
        set
        {
            if (value?.Kind == NavKind.Settings) IsSettingsOpen = true;
            else if (value?.Kind == NavKind.Themes) IsThemesOpen = true;
            OnPropertyChanged();
        }
    }
    public bool IsPageOpen => IsThemesOpen || IsSettingsOpen;
    /// <summary>
    /// These three properties are all derived from IsThemesOpen and IsSettingsOpen, so they have to
    /// be raised together whenever either flag changes.
    /// </summary>
    private void PageChanged()
    {
        OnPropertyChanged(nameof(RailSelected));
        OnPropertyChanged(nameof(PageSelected));
        OnPropertyChanged(nameof(IsPageOpen));
    }

    public bool IsBrowsing => SelectedNav?.Kind == NavKind.All;
    public bool IsMineList => SelectedNav?.Kind == NavKind.Mine;

    public BrowseKind BrowseBy
    {
        get => _browseBy;
        set
        {
            // SetProperty returns false for the same tab, so picking the current tab again keeps
            // the search text and categories as they are.
            if (!SetProperty(ref _browseBy, value)) return;
            _settings.BrowseBy = value;
            // The search is cleared before the rebuild, so the new tab's categories are not
            // narrowed by text typed for the previous tab.
            CategorySearch = "";
            RebuildCategories();
            OnPropertyChanged(nameof(LitChips));
            OnPropertyChanged(nameof(IsKindUnfiltered));
        }
    }

    [ObservableProperty] private IReadOnlyList<Category> categories = [];
    public ObservableCollection<Category> ActiveFilters { get; } = [];
    /// <summary>
    /// The country chip counts as a filter even though it is never stored in _filters.
    /// </summary>
    public bool HasFilters => _filters.Count > 0 || CountryFilter is not null;

    /// <summary>
    /// Only chips of the current tab's kind are lit. For example, with Genre:jazz and Language:fr
    /// parked, the Genre tab lights jazz alone.
    /// </summary>
    public IReadOnlyList<Category> LitChips =>
        BrowseBy != BrowseKind.Country
            ? [.. _filters.Where(f => f.Kind == BrowseBy)]
            : CountryFilter is { } f ? [f] : [];

    [RelayCommand]
    private void ToggleFilter(Category chip)
    {
        if (chip is null) return;
        if (chip.Kind == BrowseKind.Country)
        {
            // Country chips drive the selected country rather than the filter list.
            if (Equals(chip, CountryFilter))
            {
                // Tapping the lit country chip again returns to World. If there is no World entry,
                // the selection stays as it is.
                if (WorldCountry is { } world) SelectedCountry = world;
            }
            else if (Countries.FirstOrDefault(c => c.Code == chip.Key) is { } country)
            {
                SelectedCountry = country;
            }
            // A country pick always brings the browse section into view, even when the chip is
            // tapped from another section.
            if (SelectedNav?.Kind != NavKind.All) SelectedNav = Nav(NavKind.All);
            OnPropertyChanged(nameof(LitChips));
            return;
        }
        // Remove returns false when the chip is absent, in which case it is added. Tapping the
        // same chip twice therefore cancels out, based on Category equality.
        if (!_filters.Remove(chip)) _filters.Add(chip);
        FiltersChanged();
    }

    // Whether the current tab's filter is the catch-all, ignoring chips
    // left parked over from other tabs: in the Country tab that is World,
    // anywhere else no chip of the current tab's kind.
    public bool IsKindUnfiltered => BrowseBy != BrowseKind.Country
        ? !_filters.Any(f => f.Kind == BrowseBy)
        : CountryFilter is null;

    [RelayCommand]
    private void ShowAll()
    {
        if (BrowseBy == BrowseKind.Country)
        {
            // In the Country tab, "all" means World. The assignment is skipped when World is
            // already selected.
            if (WorldCountry is { } world && SelectedCountry != world) SelectedCountry = world;
            if (SelectedNav?.Kind != NavKind.All) SelectedNav = Nav(NavKind.All);
        }
        else if (_filters.RemoveAll(f => f.Kind == BrowseBy) > 0)
        {
            FiltersChanged();
        }
        else if (SelectedNav?.Kind != NavKind.All)
        {
            // With nothing to clear, the command still takes the user to the browse section.
            SelectedNav = Nav(NavKind.All);
        }
    }

    [RelayCommand]
    private void RemoveFilter(Category filter)
    {
        // Writing World through the Countries path is the same ✕.
        if (filter?.Kind == BrowseKind.Country)
        {
            if (WorldCountry is { } world) SelectedCountry = world;
            return;
        }
        if (filter is not null && _filters.Remove(filter)) FiltersChanged();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // The country is reset only when a country chip was showing, so clearing only parked chips
        // leaves SelectedCountry alone.
        var hadCountry = CountryFilter is not null;
        if (!HasFilters) return;
        _filters.Clear();
        if (hadCountry && WorldCountry is { } world) SelectedCountry = world;
        FiltersChanged();
    }

    // Any change in the filter set rebuilds the categories and refetches,
    // switching to the browse section first when another one is shown.
    private void FiltersChanged()
    {
        SyncFilters();
        RebuildCategories();
        OnPropertyChanged(nameof(LitChips));
        // When the section has to switch, the method returns without calling Refresh here.
        if (SelectedNav?.Kind != NavKind.All)
        {
            SelectedNav = Nav(NavKind.All);
            return;
        }
        Refresh();
    }

    // The filter bar mirrors the active set: the country chip leads,
    // then the parked filters ordered by kind.
    private void SyncFilters()
    {
        // The bar is rebuilt from scratch on every sync rather than patched.
        ActiveFilters.Clear();
        if (CountryFilter is { } country) ActiveFilters.Add(country);
        // OrderBy is stable, so chips of the same kind keep the order in which they were added.
        foreach (var f in _filters.OrderBy(f => f.Kind)) ActiveFilters.Add(f);
        // Persisted only once the saved filters have been restored.
        if (_filtersRestored)
        {
            // Only the kind and key of each parked chip are saved. The country is not part of this
            // list.
            _settings.Filters =
            [
                .. _filters.Select(f => new SavedFilter(f.Kind, f.Key)),
            ];
        }
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(LitChips));
        OnPropertyChanged(nameof(IsKindUnfiltered));
    }

    [ObservableProperty] private string categorySearch = "";
    /// <summary>
    /// Any kind not listed here falls through to "Languages".
    /// </summary>
    public string CategoryPlaceholder => BrowseBy switch
    {
        BrowseKind.Region => "States",
        BrowseKind.Genre => "Genres",
        BrowseKind.Country => "Countries",
        BrowseKind.Format => "Formats",
        BrowseKind.Quality => "Bitrates",
        _ => "Languages",
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StationRows))]
    [NotifyPropertyChangedFor(nameof(WatchingRows))]
    private IReadOnlyList<Station> stations = [];
    /// <summary>
    /// Empty unless the watching list is shown, so the watching view binds to nothing otherwise.
    /// </summary>
    public IReadOnlyList<Station> WatchingRows => IsWatchingList ? Stations : [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StationRows))]
    private int tileColumns = 4;
    /// <summary>
    /// For example, 10 stations at 4 columns give rows of 4, 4 and 2. Math.Max keeps the chunk size
    /// at least 1, because Chunk throws for sizes below 1.
    /// </summary>
    public IReadOnlyList<StationRow> StationRows =>
        [.. Stations.Chunk(Math.Max(1, TileColumns)).Select(chunk => new StationRow(chunk))];
    [ObservableProperty] private Station selectedStation;
    [ObservableProperty] private string listTitle = "";
    [ObservableProperty] private string listSummary = "";
    [ObservableProperty] private string emptyText = "";

    [ObservableProperty]
    private string searchText = "";
    public string SearchPlaceholder
        => SelectedCountry?.IsWorld == true ? "Search every country by station name" : "Search stations, genres, places";

    [RelayCommand]
    private Task SearchNow()
    {
        // A World search goes through the asynchronous path. Any other country filters
        // synchronously via Refresh, and the status is read straight from the new Stations.
        if (SelectedCountry?.IsWorld == true) return SearchWorldAsync(true);
        var text = SearchText.Trim();
        Refresh();
        // Blank text clears the status. Otherwise N0 formats the count with culture grouping, for
        // example "1,234 stations match".
        SearchStatus = text.Length == 0
            ? ""
            : Stations.Count == 0
                ? $"No stations match “{text}”."
                : $"{Stations.Count:N0} stations match “{text}”.";
        return Task.CompletedTask;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWorking))] private bool isSearching;
    [ObservableProperty] private string searchStatus = "";
    public bool IsWorking => IsSearching || IsBusy;
    public IReadOnlyList<Option<StationSort>> Sorts { get; }
    public Option<StationSort> SelectedSort
    {
        get => _selectedSort;
        set
        {
            // Picking the already selected sort neither saves nor refreshes.
            if (SetProperty(ref _selectedSort, value))
            {
                _settings.Sort = value.Value;
                Refresh();
            }
        }
    }

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string problem;

    [ObservableProperty] private Station nowPlayingStation;
    [ObservableProperty] private string gaugeCaption;
    [ObservableProperty] private bool isLive;

    /// <summary>
    /// For example, Playing with format "mp3" gives "LIVE  ·  MP3", and Playing with an empty
    /// format gives "LIVE". States not listed show only the upper-cased format, which may be blank.
    /// </summary>
    private void UpdateGaugeCaption() => GaugeCaption = NowPlayingStation is null
        ? "PICK A STATION"
        : _playerState switch
        {
            PlayerState.Connecting => "TUNING IN…",
            PlayerState.Buffering => "BUFFERING…",
            PlayerState.Playing when NowPlayingStation.Format.Length > 0
                => $"LIVE  ·  {NowPlayingStation.Format.ToUpperInvariant()}",
            PlayerState.Playing => "LIVE",
            PlayerState.Failed => "NO SIGNAL",
            _ => NowPlayingStation.Format.ToUpperInvariant(),
        };

    [ObservableProperty] private string nowPlaying;
}
