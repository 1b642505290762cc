/*
 * Holds the view model's small shared pieces: fixed cache ages and a search pause, a record of one
 * watched item, tests that compare a station, theme or sort with the saved settings or favorites,
 * and one call that announces every theme-dependent property together.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FMBrowser.Models;
using FMBrowser.Services;

namespace FMBrowser;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private static readonly TimeSpan CountryCacheAge = TimeSpan.FromDays(1);
    private static readonly TimeSpan CountryListCacheAge = TimeSpan.FromDays(7);
    private sealed class WatchInfo
    {
        public string Title;
        public WatchOutcome? Outcome;
        public DateTime? Checked;
        /// <summary>
        /// Starts at DateTime.MinValue, so it compares earlier than any real time until it is set.
        /// </summary>
        public DateTime Changed = DateTime.MinValue;
    }
    private static readonly TimeSpan SearchPause = TimeSpan.FromMilliseconds(600);
    private bool IsNotFavorite(Station m) { return !_favoriteIds.Contains(m.Id); }
    private EqBand MakeBand(float f, int i) { return new EqBand(i, FrequencyLabel(f), OnBandChanged); }
    /// <summary>
    /// Each of the twelve properties that follow the theme is announced here, so a new
    /// theme-dependent property must join this list or its bindings won't refresh.
    /// </summary>
    private void RaiseThemeChanged()
    {
        OnPropertyChanged(nameof(ThemeMaker));
        OnPropertyChanged(nameof(ThemeMakerTip));
        OnPropertyChanged(nameof(FrontOfDial));
        OnPropertyChanged(nameof(BehindDial));
        OnPropertyChanged(nameof(HasDialLayers));
        OnPropertyChanged(nameof(ThemeLogo));
        OnPropertyChanged(nameof(ThemeLogoWaves));
        OnPropertyChanged(nameof(ThemeLogoClip));
        OnPropertyChanged(nameof(ShareableTheme));
        OnPropertyChanged(nameof(UseThemeText));
        OnPropertyChanged(nameof(CanUseThemeForStation));
        OnPropertyChanged(nameof(EditThemeTip));
    }
    private bool IsCurrentTheme(ThemeOption o) { return o.Key == _settings.Theme; }
    private void SetNowPlaying(string t) { NowPlaying = t; }
    private bool IsCurrentSort(Option<StationSort> s) { return s.Value == _settings.Sort; }
    private bool IsLastStation(Station r) { return r.Id == _settings.LastStationId; }
}
