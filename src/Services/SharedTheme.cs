namespace FMBrowser.Services;

/// <summary>One theme as the gallery lists it.</summary>
public sealed record SharedTheme(
    long Id,
    string Name,
    string Line,
    IReadOnlyList<string> Tags,
    string By,
    int Installs,
    string Shared,
    bool HasPictures,
    string Status = "approved",     // pending, approved, rejected or removed
    string? Reason = null)          // a note from the gallery keepers
{
    /// <summary>In words an ordinary person can read, so it never says
    /// "approved" at someone the gallery has not looked at yet.</summary>
    public string StatusShown => Status switch
    {
        "pending"  => "Waiting to be looked at",
        "approved" => $"In the gallery  ·  {Installs} install{(Installs == 1 ? "" : "s")}",
        "rejected" => "Not added" + (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason),
        "removed"  => "Taken out of the gallery" + (string.IsNullOrEmpty(Reason) ? "" : ": " + Reason),
        _          => Status,
    };
    /// <summary>
    /// Leaves off the colon when Line is null or empty, so a theme with no line reads "Name, by By"
    /// and has no trailing ": ".
    /// </summary>
    public override string ToString() => Name + ", by " + By + (string.IsNullOrEmpty(Line) ? "" : ": " + Line);
}

/// <summary>
/// More says whether a further page can be asked for. Tags pairs each tag name with its count.
/// </summary>
public sealed record GalleryPage(
    IReadOnlyList<SharedTheme> Themes,
    bool More,
    IReadOnlyList<(string Name, int Count)> Tags);

/// <summary>Doing something the gallery would not allow.  Says what happened,
/// so the screen can tell the person.</summary>
public sealed class GalleryException : Exception
{
    /// <summary>
    /// The message becomes Message, which is the text the screen shows.
    /// </summary>
    public GalleryException(string message) : base(message) { }
}
