/*
 * Draws a vertical meter as horizontal segments stacked down the element's height, with values
 * from 0 to 1 measured upward from the bottom. Level and Peak are attached properties that also
 * serve as plain instance properties, and any change to them or to Fill causes a redraw. Segments
 * at or below the level are painted at half opacity, and the one segment holding the peak is
 * painted at near full opacity.
 */
using System.Windows;
using System.Windows.Media;

namespace FMBrowser.Views;

/// Renders a signal gauge in LED segments.
public sealed class LevelMeter : FrameworkElement {
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.RegisterAttached("Level", typeof(double), typeof(LevelMeter),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static double GetLevel(DependencyObject o) => (double)o.GetValue(LevelProperty);
    public static void SetLevel(DependencyObject o, double value) => o.SetValue(LevelProperty, value);

    /// The peak hold, drawn as a single segment.
    public static readonly DependencyProperty PeakProperty =
        DependencyProperty.RegisterAttached("Peak", typeof(double), typeof(LevelMeter),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static double GetPeak(DependencyObject o) => (double)o.GetValue(PeakProperty);
    public static void SetPeak(DependencyObject o, double value) => o.SetValue(PeakProperty, value);

    public double Level {
        get => GetLevel(this);
        set => SetLevel(this, value);
    }

    public double Peak {
        get => GetPeak(this);
        set => SetPeak(this, value);
    }

    private const double Pitch = 7;             // one segment and its gap
    private const double Lit = 5;               // segment height; a 2 px gap separates

    public Brush? Fill {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(LevelMeter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    protected override void OnRender(DrawingContext dc) {
        double h = ActualHeight;
        var fill = Fill;
        if (fill is null || h <= 0 || (Level <= 0 && Peak <= 0)) return;
        // With a height of 30 this gives ceil(30/7) = 5 segments, the last starting at 28 and
        // clipped to 2 px.
        int segments = (int)Math.Ceiling(h / Pitch);
        int SegmentAt(double value)
            => Math.Clamp((int)(h * (1 - value) / Pitch), 0, segments - 1);
        int peakAt = Peak > 0 ? SegmentAt(Peak) : -1;
        double boundary = h * (1 - Level);
        for (int i = 0; i < segments; i++) {
            double top = i * Pitch;
            double bottom = Math.Min(top + Lit, h);
            if (bottom <= top) continue;
            var rect = new Rect(0, top, ActualWidth, bottom - top);
            if (i == peakAt) {                               // the peak-hold tip
                dc.PushOpacity(0.95);
                dc.DrawRectangle(fill, null, rect);
                dc.Pop();
            } else if (Level > 0 && (top + bottom) / 2 >= boundary) {
                dc.PushOpacity(0.5);
                dc.DrawRectangle(fill, null, rect);
                dc.Pop();
            }
        }
    }
}
