/*
 * Alerts on watched stations are kept, matched against the titles those stations report, and acted
 * on. The watcher's titles come into CheckAlerts. It marks matching stations and, for a match on a
 * station that isn't playing, calls Fire. Fire either only notifies, starts a five-second
 * countdown, or hands the switch to an AlertSwitch that waits for the current song to end. The
 * fields _pendingSwitch, _switchTo, _countdown, _switchBackTo and _alertSwitching hold that state.
 * The one-second ribbon clock, toast clicks, hand plays and ribbon commands all read and clear
 * them. Each edit to the alert list goes through AlertsChanged, which saves it, and MarkAlertHits.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BravoTra.Diagnostics;
using FMBrowser.Models;
using FMBrowser.Services;
using LibVLCSharp.Shared;
using System.Windows;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Loads the saved alerts, listens for toast clicks and sets up the ribbon clock.</summary>
    private void StartAlerts()
    {
        // Copies the saved alerts into the bound collection; AlertsChanged later writes a fresh
        // copy back rather than sharing the list.
        foreach (var alert in _settings.Alerts)
            Alerts.Add(alert);
        // Toast clicks are passed to the WPF dispatcher so OnToastClicked runs on the UI thread;
        // with no current Application the click is dropped.
        Toasts.Activated += clicked => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => OnToastClicked(clicked));
        // Created here but not started: ShowRibbon starts it, and HideRibbon stops it only when no
        // countdown or pending switch needs the ticks.
        _ribbonClock = new() { Interval = TimeSpan.FromSeconds(1) };
        _ribbonClock.Tick += (_, _) => RibbonTick();
        UpdateWatch();
    }

    /// <summary>
    /// Counts only alerts that are on, so with three on and two off the label reads "Alerts (3)".
    /// </summary>
    public int AlertCount => Alerts.Count(a => a.On);
    public string AlertsLabel => AlertCount == 0 ? "Alerts" : $"Alerts ({AlertCount})";

    private void CheckAlerts(string id, WatchOutcome outcome, string title, bool changed)
    {
        // While a switch-after-song waits on this station, every title reported for it goes to the
        // pending switch, even an unchanged one. The predicate tells AlertSwitch whether a title
        // still matches one of the station's alerts.
        if (_pendingSwitch is { } watching && watching.StationId == id && outcome == WatchOutcome.Title)
            Follow(watching.WatchedTitle(title, t => AlertMatch.For(Alerts, id).Any(a => AlertMatch.Matches(a, t))));
        // The marking and firing below happen only on a changed title, so a song reported again
        // does not fire again.
        if (!changed) return;

        // A report that isn't a title clears the mark; otherwise the first matching alert wins.
        var alert = outcome == WatchOutcome.Title ? AlertMatch.For(Alerts, id).FirstOrDefault(a => AlertMatch.Matches(a, title)) : null;
        // Every copy of the station gets the alert's text, and an empty string clears the mark.
        foreach (var s in CopiesOf(id))
            s.AlertHit = alert?.What ?? "";
        if (alert == null || title is null) return;
        // settings.Watched, not Stations.
        var station = _settings.Watched.FirstOrDefault(s => s.Id == id);
        if (station is null) return;
        // Playing another station, or playing nothing at all, is why there is an alert. Listening to the very station it
        // would fire on is not.
        if (IsPlaying && NowPlayingStation?.Id == id) return;
        Fire(alert, station, title);
    }

    private void Fire(WatchAlert alert, Station station, string title)
    {
        AppLog.Info($"Alert: {alert.What} on {station.Name} ({station.Id}): {title}");
        var action = IsPlaying ? alert.Action : AlertAction.Notify;    // nothing on, so there is nothing to switch
        string text;
        List<(string, string)> buttons;
        switch (action)
        {
            // "now" gets five seconds to say no; past that it switches. The ribbon counts down.
            case AlertAction.SwitchNow:
                // Any switch waiting for a song to end is dropped, so only one switch is ever in
                // hand.
                _pendingSwitch = null;
                _switchTo = station;
                // RibbonTick counts this down once a second and switches on the fifth tick, when
                // it reaches 0.
                _countdown = 5;
                text = $"Switching to it in {_countdown} seconds.";
                buttons = [("Don't switch", "cancel")];
                // Kept so each tick can rewrite the ribbon with the seconds left.
                _ribbonPrefix = alert.What + " is on " + station.DisplayName + ". ";
                // Zero seconds means the ribbon has no expiry; it stays until the switch happens
                // or is cancelled.
                ShowRibbon($"{_ribbonPrefix}Switching in {_countdown} s.", true, 0);
                break;
            case AlertAction.SwitchAfterSong:
                // Likewise, a countdown still running for another station is ended.
                _countdown = 0;
                // Records the station, the title that fired and the time. From then on AlertSwitch
                // decides from later titles and clock ticks.
                _pendingSwitch = new(station.Id, title, DateTime.Now);
                _switchTo = station;
                text = "Switching to it when your song ends.";
                // The button arguments "cancel" and "listen:" plus an id are the forms
                // OnToastClicked parses.
                buttons = [("Don't switch", "cancel"), ("Switch now", "listen:" + station.Id)];
                ShowRibbon(alert.What + " is on " + station.DisplayName + ". Switching when this song ends.", true, 0);
                break;
            default:
                // A plain notify gets only a Listen now button and no ribbon.
                text = "";
                buttons = [("Listen now", "listen:" + station.Id)];
                break;
        }
        var body = text.Length == 0 ? title : title + "\n" + text;           // the song first
        // A click on the toast body sends "show", which OnToastClicked treats as bring forward;
        // the "alert-" tag lets CancelPendingSwitch remove this toast.
        Toasts.Show(alert.What + " is on " + station.DisplayName, body, "show", buttons, "alert-" + station.Id);
    }

    /// <summary>The player box changed title.</summary>
    private void AlertPlayingTitleChanged(string title)
    {
        // Blank titles and repeats of the last one are ignored.
        if (string.IsNullOrWhiteSpace(title) || title == _lastPlayingTitle) return;
        // The first title after a hand play (PlayedByHand resets the field) only sets the baseline
        // and is not treated as a song change.
        var first = _lastPlayingTitle is null;
        _lastPlayingTitle = title;
        // A title change caused by our own switch is not passed on to the pending switch.
        if (!first && _pendingSwitch is { } watching && !_alertSwitching)
            Follow(watching.PlayingTitleChanged());
    }

    /// <summary>Acts on what the pending switch says: switch now, or give up and say so.</summary>
    private void Follow(AlertSwitch.Next next)
    {
        switch (next)
        {
            // Not awaited; SwitchToAlertAsync clears the switch state itself before it plays.
            case AlertSwitch.Next.Switch: _ = SwitchToAlertAsync(); break;
            case AlertSwitch.Next.GiveUp:
                // Read before CancelPendingSwitch clears _switchTo.
                string what = _switchTo?.DisplayName ?? "the station";  // what the alert was about, not the song it followed
                CancelPendingSwitch();
                ShowRibbon($"{what} moved on to another song, so FM Browser stayed here.", false, 8);
                break;
        }
    }


    /// <summary>Switch to the station in the alert.</summary>
    private async Task SwitchToAlertAsync()
    {
        // Nothing happens if the switch was already cancelled or done.
        if (_switchTo is not { } to) return;
        var from = NowPlayingStation;
        // Cleared before the await, so a tick or a toast click during PlayAsync finds nothing left
        // to do.
        _pendingSwitch = null;
        _switchTo = null;
        _countdown = 0;
        // If the player stopped in the meantime, or is already on that station, only the ribbon
        // goes.
        if (!IsPlaying || from?.Id == to.Id) { HideRibbon(); return; }
        _alertSwitching = true;     // from here on the title change is ours, not somebody else's
        try { await PlayAsync(to); }
        finally { _alertSwitching = false; }
        // Set after the play, and ShowRibbon keeps it only when a Back button is shown; with no
        // earlier station, the Back button and this value are both dropped.
        _switchBackTo = from;
        ShowRibbon($"Switched to {to.DisplayName}.", false, 20, from is not null);
    }

    /// <summary>No longer switching: the toast and the choice clear.</summary>
    private void CancelPendingSwitch()
    {
        // The toast tag is built from _switchTo, so it is removed before that field is cleared.
        if (_switchTo is { } cancel) Toasts.Remove("alert-" + cancel.Id);
        _pendingSwitch = null;
        _switchTo = null;
        _countdown = 0;
    }

    /// <summary>Something was played by hand.</summary>
    private void PlayedByHand()
    {
        _lastPlayingTitle = null;   // the first title from the station you asked for is not a change
        if (_alertSwitching) return;    // the switch we ordered; "Back" must be able to survive it
        // A hand play cancels a switch in hand; otherwise it only hides a Back ribbon that is now
        // out of date.
        if (_pendingSwitch is not null || _countdown > 0)
        {
            CancelPendingSwitch();
            HideRibbon();
        }
        else if (_switchBackTo is not null) HideRibbon();
    }

    /// <summary>
    /// Arguments are "cancel", "listen:" followed by a station id, or anything else, such as the
    /// body's "show".
    /// </summary>
    private void OnToastClicked(string args)
    {
        if (args == "cancel") { DontSwitch(); return; }
        if (args.StartsWith("listen:", StringComparison.Ordinal))
        {
            // "Listen now" wins: cancels a switch already in hand, and a pending one.
            var id = args["listen:".Length..];
            CancelPendingSwitch();
            HideRibbon();
            // settings.Watched, not Stations.
            if (_settings.Watched.FirstOrDefault(s => s.Id == id) is { } to)
                _ = PlayAsync(to);
            return;
        }
        // The body of the toast: bring the window forward.
        BringForwardRequested?.Invoke();
    }

    // Set together. CanCancelSwitch shows Don't switch; CanSwitchBack shows Back.
    [ObservableProperty] public partial string? AlertRibbon {get;set;}
    [ObservableProperty] public partial bool CanCancelSwitch { get; set; }
    [ObservableProperty] public partial bool CanSwitchBack {get;set;}
    public string SwitchBackLabel => _switchBackTo is null ? "Back" : $"Back to {_switchBackTo.DisplayName}";
    /// <summary>
    /// Seconds of zero or less keep the ribbon until it is hidden; for example 8 shows it until
    /// eight seconds from now.
    /// </summary>
    private void ShowRibbon(string text, bool canCancel, int seconds, bool canGoBack = false)
    {
        AlertRibbon = text;
        CanCancelSwitch = canCancel;
        CanSwitchBack = canGoBack;
        // Any ribbon without Back forgets the station to go back to, so the label is refreshed
        // just after.
        if (!canGoBack) _switchBackTo = null;
        OnPropertyChanged(nameof(SwitchBackLabel));
        _ribbonUntil = seconds > 0 ? DateTime.Now.AddSeconds(seconds) : DateTime.MaxValue;
        _ribbonClock?.Start();
    }
    private void HideRibbon()
    {
        AlertRibbon = "";
        CanCancelSwitch = CanSwitchBack = false;
        _switchBackTo = null;
        // The clock keeps running while a countdown or a pending switch still needs its ticks.
        if (_pendingSwitch is null && _countdown == 0) _ribbonClock?.Stop();    // a song on watch keeps watching
    }

    private void RibbonTick()
    {
        // The countdown comes first: from 5 the ribbon shows 4, 3, 2 and 1 on later ticks, and the
        // fifth tick switches.
        if (_countdown > 0)
        {
            if (--_countdown == 0) _ = SwitchToAlertAsync();
            else AlertRibbon = $"{_ribbonPrefix}Switching in {_countdown} s.";
            return;
        }
        // While a song is on watch, each tick lets AlertSwitch decide by time, and the ribbon's
        // expiry is not checked.
        if (_pendingSwitch is { } watching) { Follow(watching.Tick(DateTime.Now)); return; }
        if (DateTime.Now >= _ribbonUntil) HideRibbon();
    }

    [RelayCommand]
    private void DontSwitch()
    {
        // A null name means no switch was in hand, so the ribbon is simply hidden.
        var what = _switchTo?.DisplayName;
        CancelPendingSwitch();
        if (what is null) { HideRibbon(); return; }
        ShowRibbon($"Staying here. {what} is in Watching if you change your mind.", false, 6);
    }

    [RelayCommand]
    private async Task SwitchBack()
    {
        // Captured before HideRibbon, because HideRibbon clears _switchBackTo.
        if (_switchBackTo is not { } back) return;
        HideRibbon();
        await PlayAsync(back);
    }

    [RelayCommand]
    private void CloseRibbon()
    {
        // Closing the ribbon during a countdown or a wait counts as declining the switch.
        if (_pendingSwitch is not null || _countdown > 0)
            DontSwitch();

        else HideRibbon();
    }

    /// <summary>The artist of the song now playing, or empty.</summary>
    public string PlayingArtist => NowPlaying is not null && AlertMatch.Split(NowPlaying) is var (artist, song)
        && song is not null && AlertMatch.Tidy(artist).Length > 0 ? artist.Trim() : "";

    public bool HasPlayingArtist => PlayingArtist.Length > 0;

    /// <summary>
    /// Only artist-only alerts (empty song) count, whether on or off, and names are compared in
    /// their tidied form.
    /// </summary>
    public bool PlayingArtistAlerted => HasPlayingArtist
        && Alerts.Any(a => a.Song.Length == 0 && AlertMatch.Tidy(a.Artist) == AlertMatch.Tidy(PlayingArtist));

    public string PlayingArtistTip => PlayingArtistAlerted
        ? $"You'll be told when {PlayingArtist} is on a station you watch (Alerts, in Watching)"
        : $"Alert me when {PlayingArtist} is on a station I watch";

    /// <summary>
    /// These properties are computed, so they raise change notices only through this call.
    /// </summary>
    private void PlayingArtistChanged()
    {
        OnPropertyChanged(nameof(PlayingArtist));
        OnPropertyChanged(nameof(HasPlayingArtist));
        OnPropertyChanged(nameof(PlayingArtistAlerted));
        OnPropertyChanged(nameof(PlayingArtistTip));
    }

    /// <summary>The button in the player bar. Quick adds the alert silently; otherwise the alert form opens.</summary>
    [RelayCommand]
    private void AlertPlayingArtist(bool quick)
    {
        if (!HasPlayingArtist) return;
        // An artist who already has an alert gets no duplicate; a quick click does nothing and a
        // normal one opens the list.
        if (PlayingArtistAlerted) { if (!quick) OpenAlerts(); return; }
        if (!quick)
        {
            IsStationEditorOpen = false;
            IsAlertsOpen = true;
            OpenAlertForm(null, PlayingArtist, "", null);
            return;
        }
        // The same 50-alert limit as SaveAlert, but a quick add stops without a message.
        if (Alerts.Count >= 50)
            return;
        var alert = new WatchAlert { Artist = PlayingArtist };
        Alerts.Add(alert);
        AppLog.Info($"Alert added from the player: {alert}");
        AlertsChanged();
        // Called so the station marks take the new alert at once.
        MarkAlertHits();
    }

    [ObservableProperty] public partial bool IsAlertsOpen {get;set;}
    [ObservableProperty]
    public partial bool IsAlertFormOpen
    {
        get; set;
    }
    [ObservableProperty]
    public partial string AlertArtist { get; set; }

    [ObservableProperty]
    public partial string AlertSong { get; set; }

    [ObservableProperty]
    public partial Option<string>? AlertStation { get; set; }

    [ObservableProperty]
    public partial Option<AlertAction>? AlertActionChoice { get; set; }

    [ObservableProperty]
    public partial string AlertNote { get; set; }

    /// <summary>"Any watched station" first, then every watched station by name. Rebuilt each time it is read, so it has the current watch list in it.</summary>
    public IReadOnlyList<Option<string>> AlertStations
    {
        get
        {
            // The empty value means any station; SaveAlert stores it as a null StationId.
            List<Option<string>> choices = [new("", "Any watched station")];
            choices.AddRange(_settings.Watched.OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(s => new Option<string>(s.Id, s.DisplayName)));
            return choices.AsReadOnly();
        }
    }

    /// <summary>What an alert can do.</summary>
    public IReadOnlyList<Option<AlertAction>> AlertActionChoices
    {
        // EditAlert picks from this with First, which throws if an alert's action has no entry
        // here.
        get;
    }

    public bool HasAlerts => Alerts.Count > 0;

    public string AlertFormTitle => _editingAlert is null ? "New alert" : "Edit alert";

    [RelayCommand]
    private void OpenAlerts()
    {
        IsStationEditorOpen = false;
        IsAlertFormOpen = false;
        IsAlertsOpen = true;
    }

    [RelayCommand]
    private void CloseAlerts() => IsAlertsOpen = false;
    [RelayCommand]
    private void NewAlert() => OpenAlertForm(null, "", "", null);

    [RelayCommand]
    private void AlertFromStation(Station? station)
    {
        var artist = "";
        if (station is not null && _watchInfo.TryGetValue(station.Id, out var info)
            && info.Title is not null && AlertMatch.Split(info.Title) is var (a, song) && song is not null)
        {
            artist = a.Trim();
        }
        IsStationEditorOpen = false;
        IsAlertsOpen = true;
        OpenAlertForm(null, artist, "", null);
    }

    [RelayCommand]
    private void EditAlert(WatchAlert? alert)
    {
        if (alert is null)
            return;
        OpenAlertForm(alert, alert.Artist, alert.Song, alert.StationId);
        // Set after OpenAlertForm, because that resets the action to the first choice.
        AlertActionChoice = AlertActionChoices.First(o => o.Value == alert.Action);
    }

    private void OpenAlertForm(WatchAlert? alert, string artist, string song, string? stationId)
    {
        _editingAlert = alert;
        AlertArtist = artist;
        AlertSong = song;
        OnPropertyChanged(nameof(AlertStations));
        // A station id that is missing or no longer watched falls back to "Any watched station".
        AlertStation = AlertStations.FirstOrDefault(o => o.Value == (stationId ?? "")) ?? AlertStations[0];
        AlertActionChoice = AlertActionChoices[0];
        AlertNote = "";
        OnPropertyChanged(nameof(AlertFormTitle));
        IsAlertFormOpen = true;
    }

    [RelayCommand]
    private void CancelAlertForm() => IsAlertFormOpen = false;

    [RelayCommand]
    private void SaveAlert()
    {
        // The problem text is shown in the form and nothing is saved.
        if (AlertMatch.ProblemWith(AlertArtist, AlertSong) is { } problem)
        {
            AlertNote = problem;
            return;
        }
        // The limit applies only to new alerts; an edit still saves when there are 50.
        if (_editingAlert is null && Alerts.Count >= 50)
        {
            AlertNote = "There can be 50 alerts at most.";
            return;
        }
        // An edit changes the existing object in place.
        var alert = _editingAlert ?? new();
        alert.Artist = AlertArtist.Trim();
        alert.Song = AlertSong.Trim();
        var station = AlertStation?.Value;
        alert.StationId = station is { Length: > 0 } ? station : null;
        // A station name is kept only when a particular station is chosen.
        alert.StationName = alert.StationId == null ? "" : AlertStation!.Name;
        alert.Action = AlertActionChoice?.Value ?? AlertAction.Notify;
        // Saving turns an alert on, even one that was off.
        alert.On = true;
        if (_editingAlert is null)
            Alerts.Add(alert);
        else
        {
            var i = Alerts.IndexOf(alert);
            // Writing the same object back into its slot replaces it in the collection.
            Alerts[i] = alert;              // the whole item, so the list rebinds it
        }
        AppLog.Info($"Alert saved: {alert}");
        AlertsChanged();
        IsAlertFormOpen = false;
        MarkAlertHits();
    }

    [RelayCommand]
    private void DeleteAlert(WatchAlert? alert)
    {
        if (alert is null)
            return;
        Alerts.Remove(alert);
        // The form closes when the alert being edited is deleted.
        if (_editingAlert == alert)
            IsAlertFormOpen = false;        // the one you were editing is gone
        AlertsChanged();
        MarkAlertHits();
    }

    [RelayCommand]
    private void AlertToggled()
    {
        // Takes no argument; it only saves and refreshes after an alert's state has changed.
        AlertsChanged();
        MarkAlertHits();
    }

    /// <summary>Any change to the alerts: the watcher picks it up, the file gets it, the buttons refresh.</summary>
    private void AlertsChanged()
    {
        // The watch is updated, then the settings get a copy of the list and are saved, then the
        // computed properties are refreshed.
        UpdateWatch();
        _settings.Alerts = Alerts.ToList();
        _settings.Save();
        OnPropertyChanged(nameof(HasAlerts));
        OnPropertyChanged(nameof(AlertCount));
        OnPropertyChanged(nameof(AlertsLabel));
        OnPropertyChanged(nameof(PlayingArtistAlerted));
        OnPropertyChanged(nameof(PlayingArtistTip));
    }

    /// <summary>Marks each watched station whose current song matches an alert.</summary>
    private void MarkAlertHits()
    {
        foreach (var station in _settings.Watched)
        {
            // A station with no info passes a null title to Matches.
            var title = _watchInfo.TryGetValue(station.Id, out var info) ? info.Title : null;
            var alert = AlertMatch.For(Alerts, station.Id).FirstOrDefault(a => AlertMatch.Matches(a, title));
            foreach (var copy in CopiesOf(station.Id)) copy.AlertHit = alert?.What ?? "";
        }
    }

    public AppSettings Settings => _settings;

    public ObservableCollection<Country> Countries
    {
        get;
    }

    [ObservableProperty]
    public partial Models.Country? SelectedCountry
    {
        get; set;
    }
}
