/*
 * Runs the theme, settings, update, logging, lifecycle and shared-gallery parts of the main view
 * model. Custom themes come from the theme editor, from imported files, or from stations that have
 * their own theme. Each change goes through CustomThemes or _settings and is saved at once, then
 * rebuilds and reapplies the theme list through ShowThemeList. Many read-only properties here are
 * computed from _settings, ThemeManager.Current, NowPlayingStation or Updates and have no backing
 * fields, so helper methods raise their change notifications by name whenever the state behind
 * them moves. The gallery is loaded page by page the first time the Themes page opens, and the
 * newest shared theme id is remembered in _settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FMBrowser.Models;
using FMBrowser.Services;
using FMBrowser.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // -- Making a theme --

    [RelayCommand]
    private void SaveThemeEdit()
    {
        // Returns quietly when no editor is open.
        if (ThemeEditor is null) return;
        ThemeEditor.Stop();

        Theme made = ThemeEditor.Build();
        // Names already used by other custom themes; the theme being edited is left out, so saving
        // it again under its own name keeps that name rather than getting a new one.
        IEnumerable<string> taken = ThemeManager.Custom.Where(t => t != ThemeEditor.Editing).Select(t => t.Name);
        // The with expression copies the built theme with only Name replaced.
        Theme named = made with { Name = ThemeFile.UniqueName(made.Name, taken) };
        // On a disk or access error, ThemeEditor is not cleared before the return, so the editor
        // stays open with its edits and the message is shown.
        try
        { CustomThemes.Save(named, ThemeEditor.Editing); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { ThemeMessage = $"Couldn't save the theme: {e.Message}"; return; }

        AppLog.Info($"Theme saved: {named.Name}");
        // The typed name is read before ThemeEditor is set to null on the next line. A null result
        // means there was no usable name, which picks the first message below.
        string? asTyped = ThemeFile.CleanName(ThemeEditor.Name);
        ThemeEditor = null;
        ShowThemeList(named.Name);
        // There are three outcomes. No usable name gives the first message. A kept name gives the
        // second. If the typed name belonged to another custom theme, UniqueName returned a
        // different name and the third message is shown.
        ThemeMessage = asTyped is null ? $"Saved as “{named.Name}”: it had no name." :
                       asTyped == named.Name ? $"Saved “{named.Name}”." :
                       $"Saved as “{named.Name}”: “{asTyped}” was taken.";
    }

    /// <summary>
    /// Selects the option whose Key equals name, or the first option when none matches or name is
    /// null, so ThemeOptions must not be empty. It then applies that choice.
    /// </summary>
    private void ShowThemeList(string? name)
    {
        RebuildThemeOptions();
        SelectedTheme = ThemeOptions.FirstOrDefault(o => o.Key == name) ?? ThemeOptions[0];
        ThemeManager.Apply(SelectedTheme.Key);
    }

    [RelayCommand]
    private void ImportTheme()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import a theme",
            Filter = "FM Browser themes (*.fmtheme)|*.fmtheme",
        };
        if (dialog.ShowDialog() != true) return;
        ImportThemeFile(dialog.FileName);
    }

    /// <summary>
    /// Size and format problems arrive as ThemeFileException and show their own text. Disk and
    /// access errors get a prefix. Any other exception is not caught here.
    /// </summary>
    internal void ImportThemeFile(string path)
    {
        try
        {
            // ThemeFile.MaxPackageBytes, 8,388,608 bytes, is checked before the whole file is read
            // into memory. Throwing ThemeFileException puts this text in ThemeMessage through the
            // catch below.
            if (new FileInfo(path).Length > ThemeFile.MaxPackageBytes) throw new ThemeFileException("That file is too big to be a theme.");
            Theme read = ThemeFile.ReadFile(File.ReadAllBytes(path));
            // Unlike a save from the editor, an import is checked against every custom theme name,
            // so it never replaces an existing theme.
            Theme kept = read with
            {
                Name = ThemeFile.UniqueName(read.Name, ThemeManager.Custom.Select(t => t.Name)),
            };
            CustomThemes.Save(kept);
            AppLog.Info($"Theme imported: {kept.Name}");
            ShowThemeList(kept.Name);
            ThemeMessage = kept.Name == read.Name ? $"Imported “{kept.Name}”." :
                           $"Imported as “{kept.Name}” (that name was taken).";
        }
        catch (ThemeFileException e) { ThemeMessage = e.Message; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { ThemeMessage = $"Couldn't read that file: {e.Message}"; }
    }

    [RelayCommand]
    private void ShareListening()
    {
        if (NowPlayingStation is null) return;
        // The share window is owned by the active app window, or has no owner when no window is
        // active.
        Window? owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        ShareWindow.Open(this, owner);
    }

    [RelayCommand]
    private void ExportTheme()
    {
        // Export always writes the applied theme, ThemeManager.Current.
        Theme theme = ThemeManager.Current;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export this theme",
            FileName = ThemeFile.FileNameFor(theme.Name),
            Filter = "FM Browser themes (*.fmtheme)|*.fmtheme",
            DefaultExt = ".fmtheme",
        };
        if (dialog.ShowDialog() != true) return;
        ExportThemeFile(theme, dialog.FileName);
    }

    internal void ExportThemeFile(Theme theme, string path)
    {
        try
        {
            // includeMaker is true only when ThemeManager.IsCustom says the theme is custom.
            File.WriteAllBytes(path, ThemeFile.WriteFile(theme, includeMaker: ThemeManager.IsCustom(theme)));
            ThemeMessage = $"Exported “{theme.Name}” to {Path.GetFileName(path)}.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { ThemeMessage = $"Couldn't save it there: {e.Message}"; }
    }

    /// <summary>
    /// AllowConcurrentExecutions lets the second, confirming press run while the first press is
    /// still awaiting its delay. Otherwise the command would stay busy for those 4 seconds and the
    /// confirming press could not run.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DeleteTheme()
    {
        ThemeOption? chosen = ChosenTheme;
        if (chosen is not { IsCustom: true }) return;
        // Deleting takes two presses. The first press only arms the button. A second press within
        // 4000 ms does the delete.
        if (!IsThemeDeleteArmed)
        {
            IsThemeDeleteArmed = true;
            // When the delay ends the button is disarmed, so a press after 4 seconds only arms it
            // again.
            await Task.Delay(4000);
            IsThemeDeleteArmed = false;
            return;
        }
        IsThemeDeleteArmed = false;
        CustomThemes.Delete(chosen.Look);
        AppLog.Info($"Theme deleted: {chosen.Look.Name}");
        // The list then falls back to the option keyed "Windows", or to the first option if no
        // option has that key.
        ShowThemeList("Windows");
        UpdateSharedDot();
        ThemeMessage = $"Deleted “{chosen.Look.Name}”.";
    }

    // The playing station's own theme, if it has one that still exists.
    private StationTheme? ThemeOfPlaying
    {
        // An entry is ignored when ThemeManager.Find no longer finds its theme, so a station whose
        // theme was deleted uses the default again.
        get
        {
            Station? station = NowPlayingStation;
            return station is null ? null
                : _settings.StationThemes.FirstOrDefault(x => x.StationId == station.Id && ThemeManager.Find(x.Theme) is not null);
        }
    }

    private void ShowStationTheme()
    {
        // Does nothing while the theme editor is open, or before ThemeOptions has been built.
        if (ThemeEditor is not null || ThemeOptions is null) return;
        StationTheme? own = ThemeOfPlaying;
        // The ! relies on ThemeOfPlaying having already checked that Find returns a theme.
        ThemeManager.Apply(own is null ? _settings.Theme : ThemeManager.Find(own.Theme)!.Name);
        OnStationThemesChanged();
    }

    /// <summary>
    /// Each get returns a new read-only copy, so a binding re-reading it after a change event sees
    /// the edited list.
    /// </summary>
    public IReadOnlyList<StationTheme> StationThemes => new ReadOnlyCollection<StationTheme>([.. _settings.StationThemes]);
    public bool HasStationThemes => _settings.StationThemes.Count > 0;
    public bool HasPlayingStation => NowPlayingStation is not null;
    public string PlayingStationTitle => NowPlayingStation?.DisplayName ?? "No station playing";
    public string PlayingThemeLine => NowPlayingStation is null
        ? "Play a station to give it a theme of its own, shown whenever it plays."
        : ThemeOfPlaying is null ? "Uses the default theme."
        : $"Its own: {ThemeManager.Find(ThemeOfPlaying.Theme)!.Name}, shown whenever it plays.";
    public bool PlayingHasOwnTheme => ThemeOfPlaying is not null;
    /// <summary>
    /// True only while a station plays and the applied theme is not already that station's own
    /// theme.
    /// </summary>
    public bool CanUseThemeForStation => NowPlayingStation is not null
        && (ThemeOfPlaying is null || ThemeManager.Find(ThemeOfPlaying.Theme) != ThemeManager.Current);
    public string UseThemeText => NowPlayingStation is { } s ? $"Use {ThemeManager.Current.Name} for {s.DisplayName}" : "";

    /// <summary>
    /// These properties have no backing fields and are computed on each read, so each one is raised
    /// here by name. Any new property of that kind needs a line here.
    /// </summary>
    private void OnStationThemesChanged()
    {
        OnPropertyChanged(nameof(StationThemes));
        OnPropertyChanged(nameof(HasStationThemes));
        OnPropertyChanged(nameof(HasPlayingStation));
        OnPropertyChanged(nameof(PlayingThemeLine));
        OnPropertyChanged(nameof(PlayingStationTitle));
        OnPropertyChanged(nameof(PlayingHasOwnTheme));
        OnPropertyChanged(nameof(UseThemeText));
        OnPropertyChanged(nameof(CanUseThemeForStation));
    }

    [RelayCommand]
    private void UseThemeForStation()
    {
        Station? station = NowPlayingStation;
        if (station is null) return;
        // Removing before adding keeps at most one entry per station id. The entry stores the
        // current theme's Name.
        _settings.StationThemes.RemoveAll(x => x.StationId == station.Id);
        _settings.StationThemes.Add(new StationTheme(station.Id, station.DisplayName, ThemeManager.Current.Name));
        // The list is kept ordered by station name, ignoring case under the current culture, so
        // StationThemes reads alphabetically.
        _settings.StationThemes.Sort((a, b) => string.Compare(a.StationName, b.StationName, StringComparison.CurrentCultureIgnoreCase));
        _settings.Save();
        AppLog.Info($"Station theme: {station.Name} uses {ThemeManager.Current.Name}");
        OnStationThemesChanged();
    }

    [RelayCommand]
    private void RemoveStationTheme(StationTheme? which)
    {
        // The row passed from the list wins. With no row, the playing station is used. When
        // nothing is removed, nothing is saved or raised.
        string? id = which?.StationId ?? NowPlayingStation?.Id;
        if (id is null || _settings.StationThemes.RemoveAll(x => x.StationId == id) == 0) return;
        _settings.Save();
        // The applied theme is redone only when the removed entry was the playing station's, which
        // makes it fall back to _settings.Theme.
        if (NowPlayingStation?.Id == id) ShowStationTheme();
        OnStationThemesChanged();
    }

    // -- Settings --

    public string VersionText => $"FM Browser {CrashReporter.Version}";



    // -- Getting started --

    /// The walkthrough: which step, and the words for it. It runs on the first start, until it's
    /// done; again only when someone asks for it.
    public Coach Coach { get; }

    public bool ShouldOnboard => _settings.Onboarded == false || App.Tutorial;

    private void CoachFinished()
    {
        // Once this is saved, ShouldOnboard stays false on later starts unless App.Tutorial is
        // set.
        _settings.Onboarded = true;
        _settings.Save();
        AppLog.Info($"Coach marks done at step {Coach.Counter}");
    }

    [RelayCommand]
    private void ShowMeHow()
    {
        // Laid out like the first run: the player, full size, with nothing else open.
        IsSettingsOpen = false;
        IsThemesOpen = false;
        // Undocking and leaving the mini player give the full-size layout before Coach.Start.
        Docked = DockSide.None;
        IsMini = false;
        Coach.Start();
    }



    /// <summary>
    /// The maker is looked up afresh from the current theme on each read.
    /// </summary>
    public ThemeMaker ThemeMaker => ThemeManager.MakerOf(ThemeManager.Current);

    // The dial's layers, when the current theme has pictures for them.
    public ImageSource? FrontOfDial => ThemeImage.Decode(ThemeManager.Current.Images?.Front);
    public ImageSource? BehindDial => ThemeImage.Decode(ThemeManager.Current.Images?.Behind);
    public bool HasDialLayers => ThemeManager.Current.Images?.HasDialLayers ?? false;

    // The theme's logo: the maker's picture, the theme's own, or the first frame of its animation.
    public ImageSource? ThemeLogo
    {
        get
        {
            byte[]? logo = ThemeManager.Current.Images?.Logo;
            // With no theme logo, the maker's Logo is loaded as a URI into a BitmapImage. With a
            // logo and an animation, the first frame is used. Otherwise the logo bytes are
            // decoded.
            if (logo is null) return new System.Windows.Media.Imaging.BitmapImage(new Uri(ThemeMaker.Logo));
            LogoClip? clip = ThemeLogoClip;
            return clip is null ? ThemeImage.Decode(logo) : clip.Images[0];
        }
    }

    public bool ThemeLogoWaves => ThemeLogoClip is not null;

    /// <summary>
    /// A new clip is built on every read, so ThemeLogo and ThemeLogoWaves each build their own. A
    /// theme without a logo uses its maker's Frames folder under "Assets/Makers". A theme with a
    /// logo animates only when it has a LogoSheet.
    /// </summary>
    public LogoClip? ThemeLogoClip
    {
        get
        {
            ThemeImages? images = ThemeManager.Current.Images;
            byte[]? logo = images?.Logo;
            if (logo is null)
            {
                string? frames = ThemeMaker.Frames;
                return frames is null ? null : LogoClip.FromFolder(frames, "Assets/Makers");
            }
            return images!.LogoSheet is { } sheet ? LogoClip.FromSheet(logo, sheet) : null;
        }
    }

    /// <summary>
    /// An empty Url gives the own-theme tip. Otherwise the tip shows only the host part of Url.
    /// </summary>
    public string ThemeMakerTip => ThemeMaker.Url.Length > 0 ? $"Open {ThemeMaker.Name}'s website ({new Uri(ThemeMaker.Url).Host})" : "A theme of your own";

    [RelayCommand]
    private void OpenThemeMaker() => OpenLink(ThemeMaker.Url);

    // -- Updates --
    public UpdateCheck Updates { get; }
    public UpdateCheck.Status UpdateState => Updates.State;
    public bool IsUpdateAvailable => Updates.State == UpdateCheck.Status.Available;

    public string UpdateText => IsUpdateAvailable ? "Update available" : $"v{UpdateCheck.Running}";

    public string UpdateName => IsUpdateAvailable
        ? $"Update available: version {Updates.Newest}"
        : $"Version {UpdateCheck.Running}";

    public string UpdateTip
    {
        get
        {
            string running = $"v{UpdateCheck.Running}";
            // CheckedAt is shown with the short time pattern "t", and only in the Latest and
            // Unknown texts.
            string last = Updates.CheckedAt is { } when ? $" Checked at {when:t}." : "";
            // Any status not listed, in the default arm, is described as checking being turned
            // off.
            return Updates.State switch
            {
                UpdateCheck.Status.Available => $"FM Browser v{Updates.Newest} is out; this is {running}. Click to open FM Browser's page and download it. Installing it keeps your favorites, stations and settings.",
                UpdateCheck.Status.Latest => $"FM Browser {running} is the newest version.{last} Click to check again.",
                UpdateCheck.Status.Checking => "Asking fmbrowser.example whether there's a newer FM Browser...",
                UpdateCheck.Status.NotYet => $"FM Browser {running}. It will look for a newer version in a moment. Click to check now.",
                UpdateCheck.Status.Unknown => $"FM Browser {running}. Couldn't check for a newer version: {Updates.Problem}.{last} Click to try again.",
                UpdateCheck.Status.Store => $"FM Browser {running}, from the Microsoft Store, which keeps it up to date.",
                _ => $"FM Browser {running}. Looking for new versions is off (Settings > General). Click to check once now.",
            };
        }
    }

    /// <summary>
    /// All five are derived from Updates, so they are raised together whenever its state changes.
    /// </summary>
    private void OnUpdateChanged()
    {
        OnPropertyChanged(nameof(UpdateState));
        OnPropertyChanged(nameof(IsUpdateAvailable));
        OnPropertyChanged(nameof(UpdateText));
        OnPropertyChanged(nameof(UpdateName));
        OnPropertyChanged(nameof(UpdateTip));
    }

    [RelayCommand]
    private async Task UpdateChip()
    {
        // If a newer version is known, the click opens its page. Otherwise it forces a check.
        if (IsUpdateAvailable) OpenLink(Updates.PageUrl); else await Updates.CheckAsync(forced: true);
    }

    public bool IsStoreCopy => !Updates.IsOffered;

    public bool CheckForUpdates
    {
        get => _settings.CheckForUpdates;
        set
        {
            // An unchanged value returns early, with no save or notification. The update checker
            // is told without awaiting, so a failure in that task is not observed here.
            if (_settings.CheckForUpdates == value) return;
            _settings.CheckForUpdates = value;
            _settings.Save();
            OnPropertyChanged();
            _ = Updates.SetEnabledAsync(value);
        }
    }

    // Where the mini player is kept.
    public bool MiniDockInRail
    {
        get => _settings.MiniDockInRail;
        set
        {
            // Same pattern as the other settings: an unchanged value returns early; otherwise the
            // value is written, saved and raised.
            if (_settings.MiniDockInRail == value) return;
            _settings.MiniDockInRail = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    public bool PlayOnStart
    {
        get => _settings.PlayOnStart;
        set
        {
            if (_settings.PlayOnStart == value) return;
            _settings.PlayOnStart = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    // "Send crash reports" in Settings; off until it's turned on.
    public bool SendCrashReports
    {
        // Reads as off unless AutoSend is exactly true.
        get => CrashReporter.AutoSend == true;
        set
        {
            if (SendCrashReports == value) return;
            CrashReporter.AutoSend = value;
            OnPropertyChanged();
        }
    }

    [RelayCommand]
    private async Task SendLogsAsync()
    {
        // Cleared first so an earlier result is not shown during the send. Outcomes other than
        // Sent and Failed leave the text empty.
        SendLogsText = "";
        (SendLogsOutcome outcome, int number) = await CrashReporter.SendLogsAsync();
        SendLogsText = outcome switch
        {
            SendLogsOutcome.Sent => $"Thanks! Your logs were sent (report #{number}).",
            SendLogsOutcome.Failed => "Your logs couldn't be sent right now. Open the log folder and email them to support@fmbrowser.example, or try again later.",
            _ => "",
        };
        // Raised after the send so the checkbox reads CrashReporter.AutoSend again.
        OnPropertyChanged(nameof(SendCrashReports));
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            // A failure to start Explorer is passed to CrashReporter.Handled rather than thrown to
            // the caller.
            Process.Start("explorer.exe", Packaged.ForExplorer(AppLog.Folder));
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            CrashReporter.Handled(e, "Opening the log folder");
        }
    }

    /// When the app has hit an unhandled exception: silence the speakers - audio mustn't
    /// carry on behind the crash dialog - and save any pending writes; the OS can kill the
    /// process while that dialog is still on screen.
    public void StopAfterCrash()
    {
        // Settings are saved before the audio is stopped.
        _settings.Save();
        _player.StopNow();
    }

    // -- Lifecycle --

    public void Dispose()
    {
        // The flag makes a second Dispose call do nothing. Settings are saved before the player is
        // disposed.
        if (_disposed) return;
        _disposed = true;
        Updates.Stop();
        StopWatch();
        UpdateMeters();
        _settings.Save();
        _player.Dispose();
    }

    /// The Themes page is on screen: the gallery loads once, and a saved sharer is signed out.
    private void ThemesPageOpened()
    {
        OnPropertyChanged(nameof(ShareableTheme));
        // The first opening loads the gallery, which calls MarkSharedSeen at its end. Later
        // openings only mark it seen. _galleryLoaded is set only after a load succeeds, so a
        // failed load is tried again on the next opening.
        if (!_galleryLoaded) _ = LoadGallery();
        else MarkSharedSeen();
        Sharer? saved = Sharer.Load();
        if (saved is not null)   // "Forget me": gone from the disk here, and from the gallery
        {
            // Sign-out runs without being awaited, while Forget removes the saved sharer at once.
            _ = ThemeGallery.SignOutAsync(saved);
            Sharer.Forget();
        }
    }

    // The gallery on the Themes page: one card per shared theme.
    public List<SharedThemeCard> GalleryCards { get; } = [];

    public IReadOnlyList<ReportChoice> ReportChoices { get; }

    private async Task LoadGallery()
    {
        GalleryStatus = null;
        try
        {
            var cards = new List<SharedThemeCard>();
            // Reads up to GalleryPages pages and stops early when a page reports no more. Cards
            // are gathered in a local list, so a GalleryException partway through leaves
            // GalleryCards as it was.
            for (int i = 1; i <= GalleryPages; i++)
            {
                GalleryPage page = await ThemeGallery.ListAsync(page: i);
                cards.AddRange(page.Themes.Select(t => new SharedThemeCard(t)));
                if (!page.More) break;
            }
            _galleryLoaded = true;
            GalleryCards.Clear();
            GalleryCards.AddRange(cards);
            // Grouping by Id keeps the first name for a repeated id, because ToDictionary would
            // throw on a duplicate key.
            _settings.SharedThemesListed = cards.GroupBy(c => c.Theme.Id).ToDictionary(g => g.Key, g => g.First().Theme.Name);
            _settings.Save();
            foreach (SharedThemeCard card in cards) LoadPreview(card);
            LoadLooks(cards);
            RebuildThemeOptions();
            RefreshThemeView();
            MarkSharedSeen();
        }
        catch (GalleryException e) { GalleryStatus = $"Shared themes can't be shown right now: {e.Message}"; }
    }

    private void MarkSharedSeen()
    {
        UpdateSharedDot();
        // An empty gallery gives 0, and SeenSharedTheme only ever moves up, so it is never
        // lowered.
        long latest = GalleryCards.Count == 0 ? 0 : GalleryCards.Max(c => c.Theme.Id);
        if (latest <= _settings.SeenSharedTheme) return;
        _settings.SeenSharedTheme = latest;
        _settings.Save();
    }
}
