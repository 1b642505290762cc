using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMBrowser.Models;
using FMBrowser.Services;
using Wpf.Ui.Controls;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private const int MaxRecent = 30;
    private const string CustomPreset = "Custom";

    private readonly RadioBrowserClient _api;
    private readonly RadioPlayer _player;
    private readonly AppSettings _settings;
    private readonly HashSet<string> _favoriteIds;
    private List<Station>? _countryStations;
    private List<Station>? _worldResults;
    /// <summary>
    /// Browsing starts by genre until something else is chosen.
    /// </summary>
    private BrowseKind _browseBy = BrowseKind.Genre;
    /// <summary>
    /// Starts as an empty list rather than null, so it can be read before any categories load.
    /// </summary>
    private IReadOnlyList<Category> _categories = [];

    private readonly List<Category> _filters = [];
    private string? _filterSummary;
    private IReadOnlyList<Station>? _filterSource;
    private int _fetchVersion;
    private string? _stationSearch;
    private string? _worldError;
    private string? _emptyMessage;
    private string? _listTitle;

    private const int MinWorldSearch = 2;
    private CancellationTokenSource? _searchDelay;
    private string? _worldSearchError;
    private Option<StationSort> _selectedSort;
    private string _streamNote = "";
    private PlayerState _playerState = PlayerState.Stopped;
    private string _playingArtist = "";
    private ProcessLoopback? _loopback;
    private BandMeter? _meter;
    private DispatcherTimer? _meterTimer;
    /// <summary>
    /// Created with the view model, so it exists before any meter timer is set up.
    /// </summary>
    private readonly Stopwatch _meterClock = new();
    /// <summary>
    /// One block of BandMeter.FftSize samples. The field is readonly, so every meter read uses this
    /// same array, and its length always matches the meter's FFT size.
    /// </summary>
    private readonly float[] _meterBlock = new float[BandMeter.FftSize];
    /// <summary>What the countdown is waiting to do.</summary>
    private AlertSwitch? _pendingSwitch;
    /// <summary>Where Switch back sends you. Null until the switch happens.</summary>
    private Station? _switchBackTo;
    /// <summary>Ticks once a second while the ribbon counts down.</summary>
    private DispatcherTimer? _ribbonClock;
    private DateTime _ribbonUntil;
    private int _countdown;
    private bool _alertSwitching;
    private Station? _switchTo;
    private string _ribbonPrefix = "";
    // The title most recently shown, so the ribbon can quote it later.
    private string _lastPlayingTitle = "";
    private string? _ribbonText;
    private string? _alertArtist;
    private string? _alertTitle;
    private string? _alertFormError;
    private WatchAlert? _editingAlert;
    private string _worldSearch = "";

    // Set once the saved filters are loaded, so we do not save back what we
    // just read.
    private bool _filtersRestored;
    private string? _versionText;
    private string? _updateStatus;
    private string? _updateUrl;
    private string? _noticesText;
    private string? _logsStatus;
    private string? _feedbackText;
    private string? _chipText;
    private string? _chipDetail;
    private string? _speakerSyncStatus;
    private string? _helpTopic;

    private const string LicensePage = "https://radio-vendor.example/fmbrowser/license/";
    private const string PrivacyPage = "https://radio-vendor.example/fmbrowser/privacy/";
    private const string GuidePage = "https://radio-vendor.example/fmbrowser/guide/";
    private const string SpeakerSyncPage = "https://radio-vendor.example/speakersync/";

    // Themes.
    private ListCollectionView _themeView;
    [ObservableProperty] private IReadOnlyList<ThemeTag> _themeTags = [];
    private readonly HashSet<string> _themeTagsOn = [];
    private bool _keepingThemeSelection;
    private string? _themeSearch;
    [ObservableProperty] private string _themeMessage = "";

    private bool _disposed;

    // The theme gallery loads once, the first time its tab opens.
    private bool _galleryLoaded;
    private const int GalleryPages = 10;
    private const int LookFiles = 48;
    private const int LookAtOnce = 3;
    /// <summary>
    /// Readonly and non-nullable, so only the constructor can create this timer. Unlike the
    /// nullable timers above, it needs no null check before use.
    /// </summary>
    private readonly DispatcherTimer _sharedWatch; private string _galleryError = "";
    private string _galleryMessage = "";

    private readonly StationWatch _watch = new();
    private readonly HashSet<string> _watchedIds;
    private readonly Dictionary<string, WatchInfo> _watchInfo;
    private DispatcherTimer? _watchClock;
    private readonly HashSet<string> _watchChecking = [];

    private bool _loading;
    private bool _settingsReady;
    private bool _applyingSettings;
    // False while the window is down in the tray. Stops the meter timer
    // burning a CPU for bars nobody can see.
    private bool _visible = true;
    private Option<string> _fitPrompting;
    private Option<AlertAction> _alertCasting;
    private Country? _selectedCountry;
    private NavItem _selectedFolder;
    private Station? _selectedStation;
    private bool _isEditingStation;
    private bool _addingStation;
    private string _formName = "";
    private Station? _reportedStation;
    private bool _reportSent;
    private string _reportFindings = "";
    private bool _isPaused;
    private int _busy;
    private bool _equalizerEnabled;
    private bool _equalizerOpen;
    private bool _showStationArt = true;
    [ObservableProperty] private bool _isMini;
    private bool _miniOnTop;
    private double _volume = 80;
    private string _status = "Loading...";
    private bool _loadingCountries;
    private DockSide _miniDock;
    private bool _drawerOpen;
    private bool _isMuted;
    private bool _hasError;
    private Station? _playingStation;
    private bool _themeMakerOpen;
    private bool _themeEditorOpen;
    private bool _keepThemeSynced;
    [ObservableProperty] private ThemeEditor? _themeEditor;
    private bool _themePickerOpen;
    [ObservableProperty] private ThemeOption? _selectedTheme;
    private bool _settingsOpen;
    private string _profileIdText = "";
    private bool _galleryBusy;
    private SharedThemeCard? _reportingCard;
    private bool _shareOpen;
    private bool _shareQrVisible;
    private string _profileMessage = "";
    private bool _profileBusy;
    private bool _codeSent;
    private string _profileError = "";

    /// <summary>
    /// Getter-only, so only the constructor can assign this collection instance.
    /// </summary>
    public ObservableCollection<WatchAlert> Alerts { get; }

    public event Action? BringForwardRequested;

    // The pages, the compact forms and the station editor.
    [ObservableProperty] private DockSide _docked;
    [ObservableProperty] private bool _isMiniOnTop;
    [ObservableProperty] private bool _isThemesOpen;
    [ObservableProperty] private bool _isSettingsOpen;
    [ObservableProperty] private bool _isStationEditorOpen;
    [ObservableProperty] private bool _canFindStream;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EditorTitle)), NotifyPropertyChangedFor(nameof(IsEditingStation))]
    private Station? _editingStation;
    [ObservableProperty] private bool _isFindStep;
    [ObservableProperty] private bool _editorChecking;
    [ObservableProperty] private string _editorUrl = "";
    [ObservableProperty] private string _editorName = "";
    [ObservableProperty] private string _editorGenres = "";
    [ObservableProperty] private string _editorCountryCode = "";
    [ObservableProperty] private string _editorPlace = "";
    [ObservableProperty] private string _editorWebsite = "";
    [ObservableProperty] private string _editorLogo = "";
    [ObservableProperty] private string _editorFrequency = "";
    [ObservableProperty] private string _editorBand = "FM";
    [ObservableProperty] private string _editorProblem = "";
    [ObservableProperty] private bool _isThemeDeleteArmed;
    [ObservableProperty] private string? _galleryStatus;
    [ObservableProperty] private string _sendLogsText = "";

    /// <summary>Whether the theme on show came from the gallery, so it can be reported.</summary>
    public bool CanReportTheme => SharedIdOfShowing() is not null;

    /// <summary>The status line before anything has played.</summary>
    private static string NowPlayingText() => "Pick a station to listen to.";

    /// <summary>
    /// Everything the window shows, restored from the saved settings. Made on the window's
    /// thread: the player raises its events on the thread that created it.
    /// </summary>
    public MainViewModel(AppSettings settings)
    {
        _settings = settings;
        _api = new RadioBrowserClient();
        _player = new RadioPlayer();
        _favoriteIds = [.. settings.Favorites.Select(s => s.Id)];
        _watchedIds = [];
        _watchInfo = [];
        _countryStations = [];
        _worldResults = [];
        // The first look for shared themes comes a minute after the start.
        _sharedWatch = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        foreach (var station in settings.Favorites.Concat(settings.Recent).Concat(settings.MyStations))
            station.IsFavorite = !IsNotFavorite(station);

        Alerts = [];
        Countries = [];
        AlertActionChoices =
        [
            new(AlertAction.Notify, "Just tell me"),
            new(AlertAction.SwitchNow, "Switch to it now"),
            new(AlertAction.SwitchAfterSong, "Switch when my song ends"),
        ];
        NavItems =
        [
            new(NavKind.All, "All stations", "All", SymbolRegular.Globe24),
            new(NavKind.Favorites, "Favorites", "Favorites", SymbolRegular.Star24),
            new(NavKind.Recent, "Recently played", "Recent", SymbolRegular.History24),
            new(NavKind.Mine, "My stations", "Mine", SymbolRegular.Person24),
            new(NavKind.Watching, "Watching", "Watching", SymbolRegular.Eye24),
        ];
        ThemesItem = new(NavKind.Themes, "Themes", "Themes", SymbolRegular.PaintBrush24);
        SettingsItem = new(NavKind.Settings, "Settings", "Settings", SymbolRegular.Settings24);
        PageItems = [ThemesItem, SettingsItem];
        Sorts =
        [
            new(StationSort.Popular, "Most popular"),
            new(StationSort.Trending, "Trending"),
            new(StationSort.Name, "Name"),
            new(StationSort.Bitrate, "Bitrate"),
        ];
        _selectedSort = Sorts.FirstOrDefault(IsCurrentSort) ?? Sorts[0];
        _browseBy = settings.BrowseBy;
        Presets = [CustomPreset, .. EqPresets.All.Select(p => p.Name)];
        Bands = _player.BandFrequencies.Select(MakeBand).ToList();
        FoundStreams = [];
        FoundNames = [];
        FoundLogos = [];
        GenreChoices = [];
        Credits =
        [
            new("LibVLC and LibVLCSharp", "Playback", "LGPL 2.1 or later", "https://www.videolan.org/vlc/libvlc.html"),
            new("CommunityToolkit.Mvvm", "The view model's plumbing", "MIT", "https://github.com/CommunityToolkit/dotnet"),
            new("Radio Browser", "The directory of stations", "Public domain", "https://www.radio-browser.info/"),
            new("FCC licence data", "US frequencies by call sign", "Public record", "https://www.fcc.gov/media/radio/fm-query"),
        ];
        ReportChoices = [.. ThemeGallery.ReportReasons.Select(r => new ReportChoice(r.Reason, r.Words))];
        Coach = new Coach();
        Coach.Finished += CoachFinished;
        Updates = new UpdateCheck(settings.CheckForUpdates);
        // The check runs on a timer's thread; its news is shown on the window's.
        Updates.Changed += () => Application.Current?.Dispatcher.BeginInvoke(OnUpdateChanged);

        // The equalizer as it was left, written with the preset guard held so that no hook turns
        // the preset to Custom on the way; then given to the player once.
        _applyingPreset = true;
        SelectedPreset = settings.EqualizerPreset;
        Preamp = settings.Preamp;
        for (var i = 0; i < Bands.Count && i < settings.Bands.Length; i++)
            Bands[i].Value = settings.Bands[i];
        IsEqualizerOn = settings.EqualizerOn;
        IsEqualizerLinked = settings.EqualizerLinked;
        _applyingPreset = false;
        ApplyEqualizer();
        // The volume first: a volume above zero un-mutes. The player is set too, since a saved 0
        // raises no change.
        _player.Volume = Volume = settings.Volume;
        IsMuted = settings.Muted;
        IsMiniOnTop = settings.MiniOnTop;
        IsMini = settings.MiniMode;
        if (settings.DockSide is not DockSide.None) Docked = settings.DockSide;

        ThemeOptions = [];
        RebuildThemeOptions();
        _keepingThemeSelection = true;
        SelectedTheme = ThemeOptions.FirstOrDefault(IsCurrentTheme);
        _keepingThemeSelection = false;
        NowPlaying = "";
        Problem = "";
        NowPlayingStation = settings.Recent.FirstOrDefault(IsLastStation);
        UpdateGaugeCaption();
        // What the side panel lists, next and previous step through and the watched strip shows has
        // no tile to fetch its logo.
        foreach (var station in settings.Favorites.Concat(settings.Recent).Concat(settings.Watched))
            _ = LogoCache.Shared.LoadAsync(station);

        _player.StateChanged += OnPlayerState;
        _player.NowPlayingChanged += SetNowPlaying;
        ThemeManager.Changed += RaiseThemeChanged;
        StartAlerts();
        StartWatch();
        if (ShouldOnboard) Coach.Start();
    }

    /// <summary>The logos of the stations a list shows, fetched as the list changes.</summary>
    partial void OnStationsChanged(IReadOnlyList<Station> value)
    {
        foreach (var station in value)
            _ = LogoCache.Shared.LoadAsync(station);
    }
}
