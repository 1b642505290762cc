namespace FMBrowser.Services;

/// <summary>How a recorded alert should fire when its watched station's song changes.</summary>
public enum AlertAction
{
    /// <summary>Just mark it on the watchlist and toast.</summary>
    Notify,
    /// <summary>Switch to the station immediately, dropping the current song.</summary>
    SwitchNow,
    /// <summary>Switch to the station after the current song ends.</summary>
    SwitchAfterSong,
}
