using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FMBrowser.Services;
using Wpf.Ui.Controls;

namespace FMBrowser.Views;

/// <summary>
/// The logo in the title bars, tinted with the theme's ink.
/// </summary>
public static class TitleIcon
{
    /// <summary>The size of the icon's slot in the title bar.</summary>
    public const double Size = 24;

    static LogoClip? _themed;
    /// <summary>
    /// This is the ink the cached frames were tinted with.
    /// </summary>
    static Color _themedFor;

    static LogoClip? Clip => LogoClip.FromFolder("TitleIcon", "Assets");

    /// <summary>The title icon in the current theme's ink, or null if it can't be read. Tinted again only when the ink changes.</summary>
    public static LogoClip? Themed
    {
        get
        {
            var ink = InkColor();
            // If the clip can't be read, _themed stays null and the read is tried again on every
            // get.
            if (_themed is null || ink != _themedFor)
            {
                var clip = Clip;
                _themed = clip is null
                    ? null
                    : new LogoClip(clip.Images.Select(i => Tint((BitmapSource)i, ink)).ToArray(), clip.Times);
                _themedFor = ink;
            }
            return _themed;
        }
    }

    static Color InkColor() =>
        (Application.Current?.TryFindResource("Ink") as SolidColorBrush)?.Color ?? Colors.White;

    /// <summary>
    /// One frame in the theme's colours: every pixel takes the ink's colour, and its brightness in the
    /// picture, times its own alpha and the ink's, becomes how opaque it is.
    /// </summary>
    internal static BitmapSource Tint(BitmapSource frame, Color ink)
    {
        // Bgra32 gives four bytes per pixel, in the order B, G, R, A.
        var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var w = bgra.PixelWidth;
        var h = bgra.PixelHeight;
        var stride = w * 4;
        var p = new byte[stride * h];
        bgra.CopyPixels(p, stride, 0);

        for (var i = 0; i < p.Length; i += 4)
        {
            var b = p[i];
            var g = p[i + 1];
            var r = p[i + 2];
            // These are the 0.299/0.587/0.114 brightness weights in thousandths, so white gives
            // 255 and black gives 0.
            var luma = (b * 114 + g * 587 + r * 299) / 1000;
            // For an opaque pixel with luma 128 and ink alpha 255: 255*128/255 = 128, then
            // 128*255/255 = 128. The result never exceeds 255.
            var alpha = p[i + 3] * luma / 255 * ink.A / 255;
            p[i] = ink.B;
            p[i + 1] = ink.G;
            p[i + 2] = ink.R;
            p[i + 3] = (byte)alpha;
        }

        var tinted = BitmapSource.Create(w, h, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null, p, stride);
        // Frozen frames can be shared by every window's logo.
        tinted.Freeze();
        return tinted;
    }

    /// <summary>
    /// A window's own logo control: it shows the themed clip and takes the new one whenever the theme
    /// changes while it's loaded.
    /// </summary>
    public static void Follow(WavingLogo logo)
    {
        void Recolour() => logo.Dispatcher.BeginInvoke(() => logo.Animation = Themed, DispatcherPriority.Background);
        // The logo listens only while loaded and recolours on load, so it catches any theme change
        // it missed while unloaded.
        void Loaded(object a, RoutedEventArgs b) { ThemeManager.Changed += Recolour; Recolour(); }
        void Unloaded(object a, RoutedEventArgs b) => ThemeManager.Changed -= Recolour;
        logo.Animation = Themed;
        logo.Loaded += Loaded;
        logo.Unloaded += Unloaded;
    }

    /// <summary>
    /// Puts the animation into a title bar's icon, sized to the icon's slot. The frames are in the current
    /// theme's colours and follow the theme when it changes.
    /// </summary>
    public static void Animate(ImageIcon icon)
    {
        icon.Width = icon.Height = Size;

        // Centred in its slot and lifted a little, to sit on the row's line with the title.
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.RenderTransform = new TranslateTransform(0, -3);

        // Every parent up to the title bar gives up its fixed height and centres, so the icon isn't clipped
        // to the row; the content presenter is the last one that needs it.
        icon.Loaded += (_, _) =>
        {
            for (DependencyObject? p = VisualTreeHelper.GetParent(icon); p is not null && p is not TitleBar; p = VisualTreeHelper.GetParent(p))
            {
                if (p is FrameworkElement fe)
                {
                    fe.Height = double.NaN;
                    fe.MinHeight = 0;
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    // The content presenter is the last parent that needs changing, so the walk
                    // stops there.
                    if (fe is ContentPresenter) break;
                }
            }
        };

        var clip = Themed;
        // With no frames, the icon gets no source and no timer.
        if (clip?.Images is not { Length: > 0 }) return;

        var frame = 0;
        var timer = new DispatcherTimer(DispatcherPriority.Background);

        // Frame by frame, each for its own time.
        void Show(LogoClip c)
        {
            // The frame index wraps to 0 after the last frame, and each frame sets the wait until
            // the next one.
            frame = (frame + 1) % c.Images.Length;
            icon.Source = c.Images[frame];
            timer.Interval = c.Times[frame];
        }

        // Switching themes swaps in the newly tinted frames, keeping the place in the animation.
        void Reload()
        {
            // The same cached instance means the ink hasn't changed. Math.Min keeps the index in
            // range if the new clip has fewer frames.
            if (Themed is not { Images.Length: > 0 } c || ReferenceEquals(c, clip)) return;
            clip = c;
            icon.Source = clip.Images[Math.Min(frame, clip.Images.Length - 1)];
        }
        void Recolour() => icon.Dispatcher.BeginInvoke(Reload, DispatcherPriority.Background);

        // The icon listens only while loaded, so a closed window isn't kept alive by the theme's
        // event; a window loaded after a theme change picks up the new frames.
        void Loaded(object a, RoutedEventArgs b) { ThemeManager.Changed += Recolour; Reload(); }
        void VisibilityChanged(object a, DependencyPropertyChangedEventArgs b) => Drive();

        // Only animates while visible and while Windows has animations on.
        void Drive()
        {
            if (icon.IsVisible && SystemParameters.ClientAreaAnimation && clip.Images.Length > 1)
            {
                // A timer that is already running keeps its place, so repeated visibility events
                // don't restart the animation.
                if (!timer.IsEnabled)
                {
                    frame = 0;
                    icon.Source = clip.Images[0];
                    timer.Interval = clip.Times[0];
                    timer.Start();
                }
            }
            else
            {
                timer.Stop();
                // Rests on the first frame when it can't move.
                icon.Source = clip.Images[0];
            }
        }

        timer.Tick += (_, _) => Show(clip);

        icon.Loaded += Loaded;
        icon.IsVisibleChanged += VisibilityChanged;
        // Drive starts the timer again when the icon is shown once more.
        icon.Unloaded += (_, _) => { timer.Stop(); ThemeManager.Changed -= Recolour; };
        Drive();
    }
}
