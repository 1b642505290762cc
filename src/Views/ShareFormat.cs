namespace FMBrowser.Views;

/// <summary>
/// A size of share card, named as the share window lists it: a square post, a tall story or a wide
/// link picture. The name is what the settings keep.
/// </summary>
/// <param name="Name">The name in the list and in the settings.</param>
/// <param name="Width">The picture's width in pixels.</param>
/// <param name="Height">The picture's height in pixels.</param>
public sealed record ShareFormat(string Name, int Width, int Height)
{
    private static readonly ShareFormat[] Formats =
    [
        new("Square post", 1080, 1080),
        new("Story", 1080, 1920),
        new("Wide", 1200, 675),
    ];

    /// <summary>Every format the window offers, the default first.</summary>
    public static IEnumerable<ShareFormat> All => Formats;

    /// <summary>
    /// The format saved under this name. A name that is empty, or one no longer offered (say, a format
    /// dropped in a later version), gives the first, so the window always has a selection.
    /// </summary>
    public static ShareFormat Named(string? name) =>
        Formats.FirstOrDefault(f => f.Name == name) ?? Formats[0];

    /// <summary>The list shows the name.</summary>
    public override string ToString() => Name;
}
