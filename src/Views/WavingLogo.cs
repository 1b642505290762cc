using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using FMBrowser.Services;

namespace FMBrowser.Views;

/// <summary>
/// A window's own animated logo: it plays a clip frame by frame, each frame for its own time, the way
/// TitleIcon.Animate plays one in a title bar. It moves only while it is loaded, shown and Windows has
/// animations on; otherwise it rests on the first frame.
/// </summary>
public sealed class WavingLogo : FrameworkElement
{
    /// <summary>The clip shown; a new clip starts again from its first frame.</summary>
    public static readonly DependencyProperty AnimationProperty =
        DependencyProperty.Register(nameof(Animation), typeof(LogoClip), typeof(WavingLogo),
            new FrameworkPropertyMetadata(null, (d, _) => ((WavingLogo)d).Restart()));

    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background);
    private int _frame;

    /// <summary>Hooks the timer and the events that start and stop it.</summary>
    public WavingLogo()
    {
        _timer.Tick += (_, _) => Next();
        Loaded += (_, _) => Drive();
        // An unloaded logo keeps no timer running for a window that's gone; Loaded starts it again.
        Unloaded += (_, _) => Rest();
        IsVisibleChanged += (_, _) => Drive();
    }

    /// <summary>The clip to play, or null for nothing.</summary>
    public LogoClip? Animation
    {
        get => (LogoClip?)GetValue(AnimationProperty);
        set => SetValue(AnimationProperty, value);
    }

    /// <summary>The frame on screen; a new clip resets the frame number before it is drawn.</summary>
    private ImageSource? Current => Animation is { Images.Length: > 0 } clip ? clip.Images[_frame] : null;

    /// <summary>A new clip plays from its first frame.</summary>
    private void Restart()
    {
        _timer.Stop();
        _frame = 0;
        Drive();
    }

    /// <summary>
    /// Runs the timer while the logo can be seen moving, and stops it on the first frame otherwise.
    /// A timer already running keeps its place, so repeated visibility events don't restart it.
    /// </summary>
    private void Drive()
    {
        if (!(IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation && Animation is { Images.Length: > 1 } clip))
        {
            Rest();
            return;
        }
        if (_timer.IsEnabled) return;
        _frame = 0;
        _timer.Interval = clip.Times[0];
        _timer.Start();
        InvalidateVisual();
    }

    /// <summary>Stops on the first frame.</summary>
    private void Rest()
    {
        _timer.Stop();
        _frame = 0;
        InvalidateVisual();
    }

    /// <summary>One step on: the frame number wraps to 0 after the last frame, and each frame sets the wait until the next.</summary>
    private void Next()
    {
        if (Animation is not { Images.Length: > 1 } clip)
        {
            _timer.Stop();
            return;
        }
        _frame = (_frame + 1) % clip.Images.Length;
        _timer.Interval = clip.Times[_frame];
        InvalidateVisual();
    }

    /// <summary>With no size given, the logo takes the title icon's slot, or less if that is all there is.</summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(TitleIcon.Size, availableSize.Width), Math.Min(TitleIcon.Size, availableSize.Height));

    /// <summary>
    /// Draws the frame as large as fits, keeping its shape, centred: a 128×64 frame in a 24×24 slot
    /// is drawn 24×12, 6 from the top.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        if (Current is not { Width: > 0, Height: > 0 } image) return;
        var scale = Math.Min(ActualWidth / image.Width, ActualHeight / image.Height);
        var w = image.Width * scale;
        var h = image.Height * scale;
        dc.DrawImage(image, new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h));
    }
}
