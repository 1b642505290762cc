using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LibVLCSharp.Shared;
using Wpf.Ui;
using Wpf.Ui.Controls;
using FMBrowser.Models;
using FMBrowser.Services;
using FMBrowser.Views;

namespace FMBrowser;

public sealed record Option<T>(T Value, string Name) { public override string ToString() { return Name; } }
/// <summary>
/// This is the text lists show and read aloud. For example, Count 1 gives "Rock, 1 theme" and Count
/// 3 gives "Rock, 3 themes".
/// </summary>
public sealed record ThemeTag(string Name, int Count, bool IsOn) { public override string ToString() { return $"{Name}, {Count} {(Count == 1 ? "theme" : "themes")}"; } }
public sealed record NavItem(NavKind Kind, string Name, string Short, SymbolRegular Icon) { public override string ToString() { return Name; } }
public sealed record StationRow(IReadOnlyList<Station> Items) { public override string ToString() { return string.Join(", ", Items.Select(s => s.Name)); } }

public sealed class ThemeOption
{
    /// <summary>
    /// A null second theme means a scene theme with its own tags and group. A non-null second makes
    /// a light/dark colour pair whose Night brush has hard stops at 0.5: the left half fades
    /// look.Top to look.Bottom and the right half second.Top to second.Bottom.
    /// </summary>
    public ThemeOption(string key, string title, Theme look, Theme second, bool custom = false) { Key = key; Title = title; HasScene = second == null; IsCustom = custom; Tags = second == null ? ThemeManager.TagsOf(look) : new[] { "Colors", "Light", "Dark" }; Group = second == null ? ThemeManager.GroupOf(look, custom) : "Colors"; Look = look; Night = second == null ? ThemeManager.CardBrush(look) : Frozen(new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0), GradientStops = { new GradientStop(look.Top, 0.0), new GradientStop(look.Bottom, 0.5), new GradientStop(second.Top, 0.5), new GradientStop(second.Bottom, 1.0) } }); Holo = Frozen(new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(1, 0), GradientStops = { new GradientStop(look.Accent1, 0.0), new GradientStop(look.Accent2, 0.55), new GradientStop(look.Accent3, 1.0) } }); CardBack = Frozen(new SolidColorBrush(look.Bottom)); CardInk = Frozen(new SolidColorBrush(look.Ink)); }
    public string Key { get; }
    public string Title { get; }
    public bool HasScene { get; }
    public bool IsCustom { get; }
    public IReadOnlyList<string> Tags { get; init; }
    public SharedThemeCard Shared { get; init; }
    public bool IsShared { get { return Shared != null; } }
    /// <summary>
    /// True only for a shared card whose Look is still null, so a preview is shown in place of the
    /// theme.
    /// </summary>
    public bool ShowsPreview { get { return Shared != null && Shared.Look == null; } }
    public bool IsNew { get; init; }
    /// <summary>
    /// Null for themes that are not shared, so no byline appears.
    /// </summary>
    public string ByLine { get { return Shared == null ? null : "by " + Shared.Theme.By; } }
    public string Group { get; init; }
    public int GroupRank { get { return ThemeManager.GroupRank(Group); } }
    public int Order { get; init; }
    public Theme Look { get; }
    public Brush Night { get; }
    public Brush Holo { get; }
    public Brush CardBack { get; }
    public Brush CardInk { get; }
    /// <summary>
    /// A frozen brush cannot be changed afterwards, and WPF can share it across threads without
    /// copying.
    /// </summary>
    private static T Frozen<T>(T brush) where T : Freezable { brush.Freeze(); return brush; }
}

/// <summary>
/// The main window: browsing by country, category and search, the station tiles and the player bar,
/// all bound to the one view model. The pages, the equalizer and the walkthrough are hosted here and
/// shown as the view model opens them.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The room one tile takes across: its Width (220) and its Margin (6 each side) in MainWindow.xaml.
    /// </summary>
    private const double TileSlot = 232;

    private readonly MainViewModel _vm;

    /// <summary>Builds the window on the view model and starts the title icon and the logo.</summary>
    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        TitleIcon.Animate(AppIcon);
        Loaded += (_, _) => TitleLogo.PlayOnce();
    }

    /// <summary>
    /// As many tile columns as fit beside the list's scroll bar, at least one. At 1000 wide with a
    /// 17 wide scroll bar, (1000 - 17) / 232 gives 4 columns.
    /// </summary>
    private void OnTilesSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The tiles are collapsed, and 0 wide, while the Watching list shows; the columns then stay
        // as they were.
        if (e.NewSize.Width <= 0) return;
        _vm.TileColumns = Math.Max(1, (int)((e.NewSize.Width - SystemParameters.VerticalScrollBarWidth) / TileSlot));
    }

    /// <summary>The chips' height as the user last dragged the split to; the shelf's old 96 until then.</summary>
    private double _chipsKept = 96;

    /// <summary>One row of chips: the first chip with its margin, or a usual row while there is none.</summary>
    private double ChipRow => Chips.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement { ActualHeight: > 0 } chip ? chip.ActualHeight : 28;

    /// <summary>The heights the filter box may take, as the window is laid out now.</summary>
    private (double Min, double Max) FilterLimits() =>
        FilterSplit.Limits(FilterLine.ActualHeight, ChipRow, Chips.ActualHeight, Split.ActualHeight - SplitThumb.ActualHeight);

    /// <summary>Dragging the split sets the filter box's height, held within its limits; the chips keep what it gives them.</summary>
    private void OnFilterSplitDragged(object sender, DragDeltaEventArgs e)
    {
        _chipsKept = FilterSplit.Clamp(FilterLine.ActualHeight + ChipsBox.ActualHeight + e.VerticalChange, FilterLimits()) - FilterLine.ActualHeight;
        FitChips();
    }

    /// <summary>The window, the shelf or its chips changed size: the chips are fitted again.</summary>
    private void OnFilterSplitChanged(object sender, SizeChangedEventArgs e) => FitChips();

    /// <summary>
    /// The chips take the height the user kept, but no more than the room the limits leave, so a
    /// shrinking window never squeezes the stations below FilterSplit.MinTiles; grown again, the
    /// kept height comes back.
    /// </summary>
    private void FitChips()
    {
        // Collapsed while another list shows; it is fitted when it shows again.
        if (!FilterBox.IsVisible) return;
        ChipsBox.Height = FilterSplit.ChipsMost(_chipsKept, ChipRow, FilterLimits().Max - FilterLine.ActualHeight);
    }

    /// <summary>A click on a tile gives it the keyboard, which selects its station.</summary>
    private void OnTileMouseDown(object sender, MouseButtonEventArgs e) => ((UIElement)sender).Focus();

    /// <summary>
    /// The tile with the keyboard, or one of its buttons, is the selected station: the one Space plays
    /// when nothing is playing.
    /// </summary>
    private void OnTileFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is Station station) _vm.SelectedStation = station;
    }

    /// <summary>
    /// The player's keys, as in the mini player and the side panel. A text box keeps Space, M and E
    /// for typing, and a focused button keeps Space for its own click.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var typing = Keyboard.FocusedElement is TextBoxBase;
        switch (e.Key)
        {
            case Key.M when Keyboard.Modifiers == ModifierKeys.Control: _vm.ToggleMiniCommand.Execute(null); break;
            case Key.M when Keyboard.Modifiers == ModifierKeys.None && !typing: _vm.ToggleMuteCommand.Execute(null); break;
            case Key.E when Keyboard.Modifiers == ModifierKeys.None && !typing: _vm.ToggleEqualizerPanelCommand.Execute(null); break;
            // ButtonBase covers the toggle buttons and check boxes of the hosted pages too.
            case Key.Space when typing || Keyboard.FocusedElement is ButtonBase: return;
            case Key.Space:
            case Key.Pause:
            case Key.MediaPlayPause:
            case Key.Play: _vm.TogglePlayCommand.Execute(null); break;
            case Key.MediaStop: _vm.StopCommand.Execute(null); break;
            case Key.MediaNextTrack: _vm.NextStationCommand.Execute(null); break;
            case Key.MediaPreviousTrack: _vm.PreviousStationCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }
}
