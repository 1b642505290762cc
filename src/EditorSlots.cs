using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using FMBrowser.Services;

namespace FMBrowser;

/// <summary>One colour of a theme in the editor, under the name a theme file writes it by, with its picker's label and hint.</summary>
public sealed partial class ColorSlot : ObservableObject
{
    public ColorSlot(string key, string label, string hint, Color color)
    {
        Key = key;
        Label = label;
        Hint = hint;
        Color = color;
    }

    /// <summary>The name in a theme file, such as "accent1".</summary>
    public string Key { get; }
    public string Label { get; }
    public string Hint { get; }

    /// <summary>The colour, as the picker sets it.</summary>
    [ObservableProperty] public partial Color Color { get; set; }

    /// <summary>Raised when the colour changes, so the editor can repaint its preview.</summary>
    public event Action? Changed;

    partial void OnColorChanged(Color value) => Changed?.Invoke();
}

/// <summary>A block of colour slots in the editor, with a title and a line on what they colour.</summary>
public sealed record SlotGroup(string Title, string Description, IReadOnlyList<ColorSlot> Slots);

/// <summary>
/// One of a theme's pictures in the editor: its bytes, or none, and for the logo the sheet that makes it an animation.
/// </summary>
public sealed partial class PictureSlot : ObservableObject
{
    public PictureSlot(string key, string label, string hint, byte[]? bytes)
    {
        Key = key;
        Label = label;
        Hint = hint;
        Bytes = bytes;
    }

    /// <summary>The picture's place in a theme file, such as "frontOfDial".</summary>
    public string Key { get; }
    public string Label { get; }
    public string Hint { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPicture))] public partial byte[]? Bytes { get; set; }

    /// <summary>How the logo's picture is cut into frames; null for a still picture.</summary>
    [ObservableProperty] public partial LogoSheet? Sheet { get; set; }

    public bool HasPicture => Bytes is not null;

    /// <summary>Raised when the picture or its sheet changes.</summary>
    public event Action? Changed;

    partial void OnBytesChanged(byte[]? value) => Changed?.Invoke();
    partial void OnSheetChanged(LogoSheet? value) => Changed?.Invoke();
}

/// <summary>
/// One line of the editor's legibility check: a kind of text and the worst contrast it has against what it sits on.
/// </summary>
public sealed record ContrastLine(string Label, double Ratio)
{
    /// <summary>Whether it reads as normal text should: 4.5 to 1 or better.</summary>
    public bool IsEnough => Ratio >= Contrast.Enough;
}
