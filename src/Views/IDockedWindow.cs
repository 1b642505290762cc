namespace FMBrowser.Views;

/// <summary>A window that may be docked to the screen edge and can be closed quietly.</summary>
public interface IDockedWindow
{
    /// <summary>
    /// Each implementer decides what a quiet close leaves out compared with a normal close.
    /// </summary>
    void CloseQuietly();
}
