// Stand-in for the WPF-UI library (package WPF-UI), written from the callers: only what the
// program's files use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window's header row: the icon on the left, then the title. The icon sits in a content
/// presenter, which is where a walk up from the icon meets the title bar.
/// </summary>
public class TitleBar : DockPanel
{
    /// <summary>The dependency property behind <see cref="Title"/>.</summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

    /// <summary>The dependency property behind <see cref="Icon"/>.</summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(TitleBar), new PropertyMetadata(null));

    /// <summary>The text of the header.</summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>What is shown left of the title, usually an <see cref="ImageIcon"/>.</summary>
    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Builds the row: the icon's presenter and the title text, both bound to this bar.</summary>
    public TitleBar()
    {
        var icon = new ContentPresenter { Margin = new Thickness(8, 0, 8, 0) };
        icon.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Icon)) { Source = this });
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });
        SetDock(icon, Dock.Left);
        Children.Add(icon);
        Children.Add(title);
    }
}
