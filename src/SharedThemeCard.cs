/*
 * Holds WPF view-model and record types for a shared-theme gallery and an equalizer.
 * SharedThemeCard wraps a shared theme, deriving its display text from it while carrying
 * observable preview, install, busy and report state. The records build their display text in
 * ToString, and EqBand reports each value change through a callback its owner supplies.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FMBrowser;

public sealed record Credit(string Name, string Use, string License, string Url);

public sealed partial class SharedThemeCard : ObservableObject
{
    [ObservableProperty] private ImageSource? preview;
    [ObservableProperty] private Brush? card;
    [ObservableProperty] private bool isInstalled;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isReporting;
    [ObservableProperty] private string? reportReason;
    [ObservableProperty] private string reportWords = "";
    [ObservableProperty] private string? message;

    public SharedThemeCard(Services.SharedTheme theme)
    {
        Theme = theme;
    }

    public Services.SharedTheme Theme { get; }
    public string Name => Theme.Name;
    /// <summary>
    /// Pluralises on the count, so 1 gives "1 install" and 3 gives "3 installs".
    /// </summary>
    public string ByLine => $"by {Theme.By}  ·  {Theme.Installs} install{(Theme.Installs == 1 ? "" : "s")}";
    public string Line => Theme.Line;
    public string TagsShown => string.Join("  ·  ", Theme.Tags);
    public Services.Theme? Look { get; set; }

    /// <summary>Installed already, so the gallery doesn't offer it again.</summary>
    public bool Hidden { get; set; }

    public override string ToString() => Theme.ToString();
}

public sealed record ReportChoice(string Key, string Words)
{
    /// <summary>
    /// Text shows Words only, never Key.
    /// </summary>
    public override string ToString() => Words;
}

public sealed record GalleryTag(string Name, int Count, bool IsOn)
{
    /// <summary>
    /// A tag named "dark" with Count 1 reads "dark, 1 theme".
    /// </summary>
    public override string ToString() => $"{Name}, {Count} theme{(Count == 1 ? "" : "s")}";
}

public sealed partial class EqBand(int index, string label, Action changed) : ObservableObject
{
    public int Index { get; } = index;
    public string Label { get; } = label;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValueText))] private double value;
    /// <summary>
    /// One decimal with an explicit sign, so 1.5 shows "+1.5", -2 shows "-2.0" and zero shows
    /// "0.0".
    /// </summary>
    public string ValueText => $"{Value:+0.0;-0.0;0.0}";
    [ObservableProperty] private double level;
    [ObservableProperty] private double peak;
    /// <summary>
    /// The generated setter skips equal values, so the callback runs once per real change.
    /// </summary>
    partial void OnValueChanged(double value) => changed();
    public override string ToString() => Label + " Hz";
}
