using LibVLCSharp.Shared;

namespace FMBrowser.Services;

/// <summary>Where the media player is in its life.</summary>
public enum PlayerState
{
    /// <summary>
    /// As the first member, Stopped is the default of any unset PlayerState.
    /// </summary>
    Stopped,
    Connecting,
    Buffering,
    Playing,

    /// <summary>It never started: the station is off the air, or the link gave out setting up.</summary>
    Failed,

    /// <summary>It was playing, and stopped on its own with a reason.</summary>
    Ended,
}
