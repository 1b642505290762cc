namespace FMBrowser;

/// <summary>Which edge of a monitor the player is docked to; None, first, is not docked.</summary>
public enum DockSide
{
    None,
    Left,
    Right,
    Top,
    Bottom,
}
