/*
 * Attaches a horizontal opacity mask to any FrameworkElement whose Sides property is set true, so
 * its content fades to transparent over the outer 7% at each side. Turning Sides on subscribes to
 * SizeChanged and builds a mask at once. Each resize rebuilds the mask for the new width. Turning
 * Sides off unsubscribes and clears the mask.
 */
using System.Windows;
using System.Windows.Media;

namespace FMBrowser.Views;

/// Fades an element to nothing over a few percent at each end,
/// leaving the middle untouched.
public static class EdgeFade {
    private const double Fraction = 0.07;           // each ramp, as a share of the width

    public static readonly DependencyProperty SidesProperty =
        DependencyProperty.RegisterAttached("Sides", typeof(bool), typeof(EdgeFade),
            new PropertyMetadata(false, OnSidesChanged));

    public static bool GetSides(DependencyObject d) => (bool)d.GetValue(SidesProperty);
    public static void SetSides(DependencyObject d, bool value) => d.SetValue(SidesProperty, value);

    private static void OnSidesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not FrameworkElement element) return;
        // Unsubscribing first keeps repeated true settings from attaching the handler twice.
        element.SizeChanged -= OnSizeChanged;
        if ((bool)e.NewValue) {
            element.SizeChanged += OnSizeChanged;
            Apply(element);
        } else {
            element.OpacityMask = null;
        }
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Apply((FrameworkElement)sender);

    private static void Apply(FrameworkElement element) {
        double w = element.ActualWidth;
        // Before layout the width is zero, so no mask is built here and the first SizeChanged
        // supplies it.
        if (w <= 0) return;
        var brush = new LinearGradientBrush {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(w, 0),
            GradientStops = new GradientStopCollection {
                new(Colors.Transparent, 0),
                new(Colors.Black, Fraction),
                new(Colors.Black, 1 - Fraction),
                new(Colors.Transparent, 1),
            },
        };
        brush.Freeze();
        element.OpacityMask = brush;
    }
}
