/*
 * Handles themes shared through an online gallery: it flags new ones, fetches card pictures,
 * installs and reports them, and shares the user's own custom theme after an emailed code.
 * LookForSharedThemes saves one listing page to settings, and UpdateSharedDot checks it against
 * the installed ids and names to set HasNewSharedThemes. InstallShared records each theme's id,
 * saved name and look, which IsInstalled, IsUnchangedFromGallery and SharedIdOfShowing read later.
 * Sharing goes OpenShare, SendShareCode, ConfirmShareCode, then SendShare, and each network step
 * runs through Sharing, which holds IsShareBusy and writes ShareStatus. The last part sets up
 * station watching: StartWatch loads the watched ids and a 15-second clock, and UpdateWatch passes
 * the list to the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMBrowser.Models;
using FMBrowser.Services;
using LibVLCSharp.Shared;
using Wpf.Ui.Appearance;
using BravoTra.Diagnostics;

namespace FMBrowser;

public sealed partial class MainViewModel
{
    /// <summary>Get the pictures for the cards that don't have one yet, a few at a time.</summary>
    private async Task LoadLooks(IReadOnlyList<SharedThemeCard> cards)
    {
        // Names of the user's custom themes, so IsInstalled can match a card against what is
        // already on disk and skip fetching its picture.
        var own = ThemeManager.Custom.Select(t => t.Name).ToList();
        // Only cards with no look yet that aren't installed, and at most LookFiles of them per
        // call.
        var wanted = cards.Where(c => c.Look is null
                && !ThemeGallery.IsInstalled(c.Theme.Id, c.Theme.Name,
                    _settings.InstalledSharedNames, _settings.InstalledSharedThemes, own))
            .Take(LookFiles).ToList();
        if (wanted.Count == 0)
        {
            return;
        }
        // At most LookAtOnce fetches run at once. Each task waits for a slot, and Release sits in
        // finally so a failed fetch still frees its slot.
        using var turns = new SemaphoreSlim(LookAtOnce);
        await Task.WhenAll(wanted.Select(async card =>
        {
            await turns.WaitAsync();
            try
            {
                // A failed fetch leaves Look null, so a later call picks the card up again.
                card.Look = await ThemeGallery.LookAsync(card.Theme.Id);
            }
            catch (Exception ex) when (ex is GalleryException or ThemeFileException or OperationCanceledException)
            {
                // Only these three kinds are swallowed. Any other exception comes out of
                // Task.WhenAll.
                AppLog.Warn($"Couldn't draw shared theme {card.Theme.Id}'s card: {ex.Message}");
            }
            finally
            {
                turns.Release();
            }
        }));
        // Redraw only if at least one picture arrived. When every fetch failed, nothing is
        // rebuilt.
        if (wanted.Any(c => c.Look is not null))
        {
            RebuildThemeOptions();
            RefreshThemeView();
        }
    }

    /// <summary>Fetch one in the background if the window is opened.</summary>
    private static async Task LoadPreview(SharedThemeCard card)
    {
        try
        {
            // A null result means the gallery has no picture, and the card is left as it was.
            var png = await ThemeGallery.PreviewAsync(card.Theme.Id);
            if (png is not null)
            {
                card.Preview = ThemeImage.Decode(png);
                // Card is built from the decoded Preview, so it has to come after it.
                card.Card = ThemePreview.CardOf(card.Preview);
            }
        }
        catch (Exception ex) when (ex is GalleryException or OperationCanceledException)
        {
            // no picture, the window still works
        }
    }

    /// <summary>At least one shared theme hasn't been seen yet.</summary>
    [ObservableProperty]
    public partial bool HasNewSharedThemes { get; set; }

    /// <summary>Work out if there's anything new to show.</summary>
    private void UpdateSharedDot()
    {
        // After the window has looked, use what it got - those are its cards.
        var listed = _galleryLoaded
            ? GalleryCards.Select(c => (c.Theme.Id, c.Theme.Name))
            : _settings.SharedThemesListed.Select(p => (p.Key, p.Value));
        // The same own-name list as in LoadLooks, so the dot and the pictures agree on what counts
        // as installed.
        var own = ThemeManager.Custom.Select(t => t.Name).ToList();
        // With checking switched off this is always false, which is how turning the setting off
        // clears the dot.
        HasNewSharedThemes = _settings.CheckSharedThemes
            && listed.Any(t => !ThemeGallery.IsInstalled(t.Item1, t.Item2,
                _settings.InstalledSharedNames, _settings.InstalledSharedThemes, own));
    }

    /// <summary>Go through the shared themes and leave a dot if any of them is new.</summary>
    private async Task LookForSharedThemes()
    {
        if (!_settings.CheckSharedThemes)
        {
            return;
        }
        try
        {
            // Only the page this call returns is kept. Themes beyond it play no part in the dot.
            var page = await ThemeGallery.ListAsync(null, null, false, 1);
            // The saved list is replaced whole and saved, so on the next start UpdateSharedDot has
            // something to go on before any network call.
            _settings.SharedThemesListed = page.Themes.ToDictionary(t => t.Id, t => t.Name);
            _settings.Save();
            UpdateSharedDot();
        }
        catch (GalleryException ex)
        {
            // On failure the saved list and the dot stay as they were.
            AppLog.Warn($"Couldn't look for new shared themes: {ex.Message}");
        }
    }

    /// <summary>Check the portal again later, until the window is closed.</summary>
    private void StartSharedWatch()
    {
        // Show the dot from the saved list at once, before the first check.
        UpdateSharedDot();
        _sharedWatch.Tick += async (_, _) =>
        {
            // The first tick comes after whatever interval the timer was made with, and every tick
            // after that is six hours apart.
            _sharedWatch.Interval = TimeSpan.FromHours(6);
            await LookForSharedThemes();
        };
        _sharedWatch.Start();
    }

    /// <summary>Whether to look for new shared themes.</summary>
    public bool CheckSharedThemes
    {
        get => _settings.CheckSharedThemes;
        set
        {
            // Setting the same value does nothing: no save, no notification, no check.
            if (_settings.CheckSharedThemes == value)
            {
                return;
            }
            _settings.CheckSharedThemes = value;
            _settings.Save();
            OnPropertyChanged(nameof(CheckSharedThemes));
            if (value)
            {
                // Not awaited. The dot updates when the listing comes back.
                _ = LookForSharedThemes();
            }
            else
            {
                // UpdateSharedDot reads the setting just changed, so this clears the dot.
                UpdateSharedDot();
            }
        }
    }

    /// <summary>Get a shared theme.</summary>
    [RelayCommand]
    private async Task InstallShared(SharedThemeCard? card)
    {
        // IsBusy keeps a second click from starting a second install of the same card.
        if (card is null || card.IsBusy)
        {
            return;
        }
        card.IsBusy = true;
        ThemeMessage = "Installing “" + card.Theme.Name + "”…";
        try
        {
            // UniqueName is given the current custom names so a clash gets a different name. The
            // message at the end compares the two names to say which happened.
            var theme = await ThemeGallery.DownloadAsync(card.Theme.Id);
            var named = theme with
            {
                Name = ThemeFile.UniqueName(theme.Name, ThemeManager.Custom.Select(t => t.Name))
            };
            CustomThemes.Save(named);

            // remember it, so the portal's other tries at it aren't offered back
            if (!_settings.InstalledSharedThemes.Contains(card.Theme.Id))
            {
                // The Contains check keeps the id list free of repeats.
                _settings.InstalledSharedThemes.Add(card.Theme.Id);
            }
            // The name lets SharedIdOfShowing map the shown theme back to its id. The look lets
            // IsUnchangedFromGallery refuse to share it while it is unedited.
            _settings.InstalledSharedNames[card.Theme.Id] = named.Name;
            _settings.InstalledSharedLooks[card.Theme.Id] = ThemeGallery.LookOf(named);
            _settings.Save();
            AppLog.Info($"Shared theme installed: {named.Name} ({card.Theme.Id})");
            card.IsInstalled = true;
            ShowThemeList(named.Name);
            UpdateSharedDot();
            ThemeMessage = named.Name == theme.Name
                ? "Installed “" + named.Name + "”, and showing it. It's one of your themes now."
                : "Installed as “" + named.Name + "”, and showing it.";
        }
        catch (Exception ex) when (ex is GalleryException or ThemeFileException)
        {
            // Gallery and file errors carry a message fit to show as is.
            ThemeMessage = ex.Message;
            RefreshThemeView();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ThemeMessage = "Couldn't save it: " + ex.Message;
            RefreshThemeView();
        }
        finally
        {
            // Cleared in finally, so the card is usable again after any failure.
            card.IsBusy = false;
        }
    }

    /// <summary>The card whose report form is open, if any.</summary>
    [ObservableProperty]
    public partial SharedThemeCard? ReportingCard { get; set; }

    /// <summary>
    /// Resets the form's fields each time. Calling it for the card already open closes the form
    /// instead, since ReportingCard goes back to null.
    /// </summary>
    [RelayCommand]
    private void OpenReport(SharedThemeCard? card)
    {
        if (card is null)
        {
            return;
        }
        card.ReportReason = null;
        card.ReportWords = "";
        card.Message = null;
        ReportingCard = ReferenceEquals(ReportingCard, card) ? null : card;
    }

    /// <summary>
    /// Closes the report form without sending.
    /// </summary>
    [RelayCommand]
    private void CloseReport()
    {
        ReportingCard = null;
    }

    /// <summary>The portal id of the theme being shown, if it came from the gallery.</summary>
    private long? SharedIdOfShowing()
    {
        // Only a custom theme can have come from the gallery.
        var chosen = ChosenTheme;
        if (chosen is null || !chosen.IsCustom)
        {
            return null;
        }
        // found by what it's called, but the menu can't have two of one name
        return _settings.InstalledSharedNames
            .Where(p => string.Equals(p.Value, chosen.Look.Name, StringComparison.OrdinalIgnoreCase))
            .Select(p => (long?)p.Key)
            .FirstOrDefault();
    }

    /// <summary>Report the theme that's switched on, from the menu.</summary>
    [RelayCommand]
    private void ReportShowingTheme()
    {
        // Needs both a gallery id and a chosen theme, or there is nothing to report.
        if (SharedIdOfShowing() is not { } id || ChosenTheme is not { } chosen)
        {
            return;
        }
        // an installed theme, from this session's card when there is one
        var card = GalleryCards.FirstOrDefault(c => c.Theme.Id == id)
            ?? new SharedThemeCard(new SharedTheme(id, chosen.Look.Name, null, [], "", 0, "", false, "approved", null));
        // Cleared first so OpenReport opens the form even if this same card was already the
        // reporting one.
        ReportingCard = null;
        OpenReport(card);
    }

    /// <summary>
    /// Needs a reason. Blank words are sent as null, and the form closes only when the report goes
    /// through.
    /// </summary>
    [RelayCommand]
    private async Task SendReport(SharedThemeCard? card)
    {
        if (card is null || card.IsBusy)
        {
            return;
        }
        if (card.ReportReason is null)
        {
            card.Message = "Pick what's wrong with it.";
            return;
        }
        card.IsBusy = true;
        try
        {
            var words = card.ReportWords.Trim();
            await ThemeGallery.ReportAsync(card.Theme.Id, card.ReportReason,
                words.Length > 0 ? words : null);
            // On a GalleryException the form stays open with the message on the card.
            ReportingCard = null;
            ThemeMessage = "Thanks for reporting “" + card.Theme.Name
                + "”. BravoTra will look at it.";
        }
        catch (GalleryException ex)
        {
            card.Message = ex.Message;
        }
        finally
        {
            card.IsBusy = false;
        }
    }

    /// <summary>The current theme, when it can be shared: a custom one.</summary>
    public Theme? ShareableTheme => ThemeManager.IsCustom(ThemeManager.Current) ? ThemeManager.Current : null;

    /// <summary>The share form is open.</summary>
    [ObservableProperty]
    public partial bool IsShareOpen { get; set; }

    /// <summary>A step of sharing is under way.</summary>
    [ObservableProperty]
    public partial bool IsShareBusy { get; set; }

    /// <summary>What the last step of sharing said.</summary>
    [ObservableProperty]
    public partial string? ShareStatus { get; set; }

    /// <summary>The MADE BY of the theme to share, or nothing when it's missing or just "You".</summary>
    private string? ShareBy
    {
        get
        {
            // A maker named exactly "You" is treated as no maker at all.
            var maker = ShareableTheme?.Maker;
            if (maker is null || maker.Name == "You")
            {
                return null;
            }
            return ThemeFile.CleanName(maker.Name);
        }
    }

    /// <summary>
    /// The address the portal mails the code to, trimmed before each use.
    /// </summary>
    [ObservableProperty]
    public partial string ShareEmail { get; set; } = "";

    /// <summary>
    /// Cleared when the form opens and again after a successful check.
    /// </summary>
    [ObservableProperty]
    public partial string ShareCode { get; set; }

    /// <summary>
    /// True once a code has been mailed, and cleared again after the share attempt.
    /// </summary>
    [ObservableProperty]
    public partial bool ShareCodeSent { get; set; }

    /// <summary>Open the share form, unless there's nothing of the user's own to share.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task OpenShare()
    {
        // AllowConcurrentExecutions lets a click during a share reach the "Still sharing" message
        // rather than being ignored.
        var theme = ShareableTheme;
        if (theme is null)
        {
            GalleryShareMessage = "To share a theme, show one of your own first: make one with Edit on the Themes page, or import one.";
            return;
        }
        if (IsShareBusy)
        {
            GalleryShareMessage = "Still sharing, one moment.";
            return;
        }
        // A theme whose look still matches what was stored at install, under its stored name,
        // counts as the gallery's and is refused.
        if (ThemeGallery.IsUnchangedFromGallery(theme, _settings.InstalledSharedLooks, _settings.InstalledSharedNames))
        {
            IsShareOpen = false;
            GalleryShareMessage = "“" + theme.Name + "” came from the gallery, so it's someone else's theme and can't be shared again. You can share themes you made yourself.";
            return;
        }
        // Each opening starts the code steps over.
        ShareCode = "";
        ShareCodeSent = false;
        ShareStatus = null;
        GalleryShareMessage = null;
        // Lets the form warn up front when Made by is missing.
        ShareMadeByMissing = ShareBy is null;
        IsShareOpen = true;
    }

    /// <summary>
    /// Set by OpenShare from ShareBy.
    /// </summary>
    [ObservableProperty]
    public partial bool ShareMadeByMissing { get; set; }

    [RelayCommand]
    private void CancelShare()
    {
        IsShareOpen = false;
    }

    /// <summary>Have the portal mail a code to the address given.</summary>
    [RelayCommand]
    private async Task SendShareCode()
    {
        // Checked before any network call, since the gallery shows this name with the theme.
        if (ShareBy is null)
        {
            ShareStatus = "Add who made it first: Edit this theme and fill in Made by. That's the name shown with it in the gallery.";
            return;
        }
        await Sharing(async () =>
        {
            await ThemeGallery.SendCodeAsync(ShareEmail.Trim());
            ShareCodeSent = true;
            return "We emailed a code to " + ShareEmail.Trim() + ". Type it below.";
        });
    }

    /// <summary>Confirm the code, send the theme, then sign out again.</summary>
    [RelayCommand]
    private async Task ConfirmShareCode()
    {
        // Set inside the step. It stays null when VerifyAsync throws, because Sharing catches the
        // error and shows it.
        Sharer? sharer = null;
        await Sharing(async () =>
        {
            // "Someone" is only a fallback here. SendShareCode already refused an empty Made by.
            sharer = await ThemeGallery.VerifyAsync(ShareEmail.Trim(), ShareCode, ShareBy ?? "Someone");
            ShareCode = "";
            return "Address confirmed.";
        });
        if (sharer is null)
        {
            return;
        }
        // Whatever the upload does, the session is signed out (not awaited), forgotten, and
        // ShareCodeSent is reset, so the next share needs a new code.
        try
        {
            await SendShare(sharer);
        }
        finally
        {
            _ = ThemeGallery.SignOutAsync(sharer);
            Sharer.Forget();
            ShareCodeSent = false;
        }
    }

    /// <summary>Upload the theme being shown, with its picture, line and tags.</summary>
    private async Task SendShare(Sharer sharer)
    {
        var theme = ShareableTheme;
        if (theme is null)
        {
            return;
        }
        await Sharing(async () =>
        {
            var png = ThemePreview.Png(theme);
            // The stock line "A custom theme" is sent as an empty line.
            var line = theme.Maker?.Line is { } own && own != "A custom theme" ? own : "";
            var id = await ThemeGallery.UploadAsync(sharer, theme, png, line, ThemeManager.TagsOf(theme));
            AppLog.Info($"Theme shared: {theme.Name} ({id}), waiting to be looked at");
            IsShareOpen = false;
            return "Shared “" + theme.Name + "”. BravoTra reviews every theme before it appears in the gallery, and emails you either way.";
        });
        // IsShareOpen goes false only when the upload succeeds, so only the success text moves out
        // to GalleryShareMessage. On failure the form stays open showing ShareStatus.
        if (!IsShareOpen)
        {
            GalleryShareMessage = ShareStatus;
        }
    }

    [ObservableProperty]
    public partial string? GalleryShareMessage { get; set; }

    /// <summary>
    /// Runs one sharing step. If one is already running, the new step is dropped without a word.
    /// The step's returned text, or the message of a gallery or file error, goes into ShareStatus.
    /// Other exceptions escape, but IsShareBusy is still cleared.
    /// </summary>
    private async Task Sharing(Func<Task<string?>> work)
    {
        if (IsShareBusy)
        {
            return;
        }
        IsShareBusy = true;
        ShareStatus = null;
        try
        {
            ShareStatus = await work();
        }
        catch (Exception ex) when (ex is GalleryException or ThemeFileException)
        {
            ShareStatus = ex.Message;
        }
        finally
        {
            IsShareBusy = false;
        }
    }

    [RelayCommand]
    private void OpenGalleryTerms()
    {
        OpenLink(ThemeGallery.TermsUrl);
    }

    /// <summary>Pick up the watched stations and start checking them.</summary>
    private void StartWatch()
    {
        // Only the first MaxStations watched stations are checked and shown. The rest stay in
        // settings.
        foreach (var station in _settings.Watched.Take(StationWatch.MaxStations))
        {
            _watchedIds.Add(station.Id);
        }
        foreach (var station in _settings.Watched)
        {
            station.IsFavorite = _favoriteIds.Contains(station.Id);
        }
        // Drops stations whose no-title period is over. ToList copies the keys first so removing
        // entries doesn't change the dictionary while it is being enumerated.
        foreach (var id in _settings.NoTitleStations
            .Where(p => !StationWatch.StillNoTitles(p.Value, DateTime.Now))
            .Select(p => p.Key)
            .ToList())
        {
            _settings.NoTitleStations.Remove(id);
        }
        _watch.Checked += (id, outcome, title) =>
        {
            // Checked may fire off the UI thread, so the handler is queued on the dispatcher. With
            // no Application the result is dropped.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnWatchChecked(id, outcome, title)));
        };
        // Background priority so the refresh waits behind other UI work. UpdateWatch decides
        // whether it runs.
        _watchClock = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
        _watchClock.Tick += (_, _) =>
        {
            // The station playing now is skipped by the watcher.
            _watch.Skip = IsPlaying ? NowPlayingStation?.Id : null;
            foreach (var id in _watchedIds)
            {
                ShowWatch(id);
            }
        };
        // The same station can appear in any of these lists, and each copy gets its own marks.
        foreach (var list in new[] { _settings.Watched, _settings.Favorites, _settings.Recent, _settings.MyStations })
        {
            MarkWatch(list);
        }
        UpdateWatch();
    }

    /// <summary>Hand the watched stations to the watcher and run the clock only while there are any.</summary>
    private void UpdateWatch()
    {
        // Stations marked as having no titles aren't handed over. The second argument says, per
        // id, whether any alert matches it.
        _watch.Set([.. _settings.Watched.Where(s => !_settings.NoTitleStations.ContainsKey(s.Id))],
            id => AlertMatch.For(Alerts, id).Any());
        // Null until StartWatch has made the clock.
        if (_watchClock is null)
        {
            return;
        }
        // Goes by _watchedIds, not by the list just handed to the watcher.
        if (_watchedIds.Count > 0)
        {
            _watchClock.Start();
        }
        else
        {
            _watchClock.Stop();
        }
    }

    private void MarkWatch(IEnumerable<Station> stations)
    {
        foreach (var station in stations)
        {
            station.IsWatched = _watchedIds.Contains(station.Id);
            station.IsUnwatchable = _settings.NoTitleStations.ContainsKey(station.Id);
            // A station that isn't watched gets empty parts, which clears its line.
            Show(station, station.IsWatched ? PartsOf(station.Id) : ("", ""));
        }
    }

    private static void Show(Station station, (string What, string Ago) parts)
    {
        station.WatchWhat = parts.What;
        station.WatchAgo = parts.Ago;
        // For example, What "Song" with Ago "2 min" gives "Song · 2 min", and with Ago "" just
        // "Song". An empty What gives "" whatever Ago holds.
        station.WatchLine = parts.What.Length == 0
            ? ""
            : parts.Ago.Length == 0 ? parts.What : parts.What + " · " + parts.Ago;
    }

    /// <summary>
    /// Raises no change notification of its own.
    /// </summary>
    public bool HasWatched => _watchedIds.Count > 0;
}
