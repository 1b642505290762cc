namespace FMBrowser.Services;

/// <summary>
/// The dial face the interface is laid out on. Everything on that face is placed
/// in device-independent pixels.
/// </summary>
public static class DialLayer
{
    public const double Width = 480;
    public const double Height = 300;

    /// <summary>The dial face's diameter.</summary>
    public const double Dial = 300;
    /// <summary>
    /// Centres the dial across the face: (480 - 300) / 2 = 90.
    /// </summary>
    public const double DialLeft = 90;

    /// <summary>Pixel size of the 1600x1000 face art.</summary>
    public const int TemplateWidth = 1600;
    /// <summary>
    /// Same 8:5 ratio as the 480x300 face, so the art scales evenly by 10/3.
    /// </summary>
    public const int TemplateHeight = 1000;
}
