using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace FMBrowser.Views;

/// <summary>
/// A band of the equalizer opts into tube dragging with <c>views:TubeDrag.IsEnabled="true"</c>.
/// Dragging along a column does what sliding does, except where the pointer passes between two
/// bands: those in between follow, interpolated between the last two values. The mode is picked
/// from the modifier held at the grab and kept for the whole drag: Ctrl scales the whole bank,
/// Shift (or a linked bank) shifts the whole bank, and otherwise the drag is a plain sweep.
/// </summary>
public static class TubeDrag
{
    /// <summary>
    /// What to do with the bands when one of them is grabbed.
    /// </summary>
    private enum Mode
    {
        /// <summary>
        /// The pointer sweeps over the bands, setting the one under it.
        /// </summary>
        One,
        /// <summary>
        /// Shift all of the bands by the distance the pointer moved, keeping their shape, clamped
        /// so that no band leaves the slider's range.
        /// </summary>
        Shift,
        /// <summary>
        /// Scale all of the bands by a factor that grows with the distance the pointer moved up,
        /// clamped so that the largest band stays within the slider's range.
        /// </summary>
        Scale,
    }

    private sealed class Drag
    {
        public required Slider Pressed;
        public required Mode Mode;
        public required List<Slider> Bands;
        public required double[] Start;
        public double StartValue;
        public double StartY;
        public double LastValue;
        public int Last = -1;
    }

    private static Drag? _drag;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(TubeDrag), new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject o, bool value) => o.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not Slider slider)
        {
            return;
        }
        if ((bool)e.NewValue)
        {
            // Passing true makes the handlers run even when the event was already marked handled.
            slider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnDown), true);
            slider.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMove), true);
            slider.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnUp), true);
            // The drag ends when capture is lost, whether through release or otherwise.
            slider.LostMouseCapture += OnLostCapture;
        }
        else
        {
            // Static-method delegates compare equal by method, so new instances remove the ones
            // added.
            slider.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnDown));
            slider.RemoveHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMove));
            slider.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnUp));
            slider.LostMouseCapture -= OnLostCapture;
        }
    }

    /// <summary>
    /// A plain drag on a band of a linked bank shifts the whole bank, as Shift does. Inherited.
    /// </summary>
    public static readonly DependencyProperty LinkedProperty =
        DependencyProperty.RegisterAttached(
            "Linked", typeof(bool), typeof(TubeDrag),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetLinked(DependencyObject o) => (bool)o.GetValue(LinkedProperty);
    public static void SetLinked(DependencyObject o, bool value) => o.SetValue(LinkedProperty, value);

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        var slider = (Slider)sender;
        var track = Track(slider);
        if (track is null)
        {
            return;
        }
        var bands = BandsBeside(slider);
        _drag = new Drag
        {
            Pressed = slider,
            Bands = bands,
            // Which modifier a drag holds it by is read once, at the grab, like the grab point and its
            // value.
            Mode = bands.Count == 0 ? Mode.One
                : Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? Mode.Scale
                : Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || GetLinked(slider) ? Mode.Shift
                : Mode.One,
            Start = bands.Select(b => b.Value).ToArray(),
            StartValue = track.ValueFromPoint(e.GetPosition(track)),
            StartY = e.GetPosition(slider).Y,
            Last = bands.IndexOf(slider),
        };
        slider.Focus();
        // Capture keeps moves coming to the pressed slider while the pointer crosses other bands.
        // That is why OnMove only acts for the pressed one and Nearest measures against each band.
        slider.CaptureMouse();
        if (_drag.Mode is Mode.One)
        {
            Follow(slider, e);
            // The grabbed value is the first endpoint for interpolation.
            _drag.LastValue = slider.Value;
        }
        // Marking the press handled keeps the slider's own click handling from also moving the
        // value.
        e.Handled = true;
    }

    private static void OnMove(object sender, MouseEventArgs e)
    {
        var drag = _drag;
        if (drag is null || sender != drag.Pressed)
        {
            return;
        }
        switch (drag.Mode)
        {
            case Mode.Shift:
                ShiftAll(drag, e);
                break;
            case Mode.Scale:
                ScaleAll(drag, e);
                break;
            default:
                Sweep(drag, e);
                break;
        }
        e.Handled = true;
    }

    private static void OnUp(object sender, MouseButtonEventArgs e)
    {
        var drag = _drag;
        if (drag is null || sender != drag.Pressed)
        {
            return;
        }
        drag.Pressed.ReleaseMouseCapture();
        e.Handled = true;
    }

    private static void OnLostCapture(object sender, MouseEventArgs e)
    {
        if (_drag is not null && sender == _drag.Pressed)
        {
            // Only the pressed slider's loss of capture ends the drag.
            _drag = null;
        }
    }

    private static void Sweep(Drag drag, MouseEventArgs e)
    {
        if (drag.Bands.Count == 0)
        {
            Follow(drag.Pressed, e);
            return;
        }
        var now = Nearest(drag.Bands, e);
        var slider = drag.Bands[now];
        Follow(slider, e);
        var value = slider.Value;
        // Only a jump past at least one band needs filling. Last is -1 only when there is no bank.
        if (drag.Last >= 0 && Math.Abs(now - drag.Last) > 1)
        {
            var step = Math.Sign(now - drag.Last);
            for (var i = drag.Last + step; i != now; i += step)
            {
                // Fills the skipped bands on a straight line between the last band set and this
                // one, ends excluded. From band 1 at 2 to band 4 at 8, bands 2 and 3 get 4 and 6.
                Set(drag.Bands[i], drag.LastValue + (value - drag.LastValue) * (i - drag.Last) / (now - drag.Last));
            }
        }
        drag.Last = now;
        drag.LastValue = value;
    }

    private static void ShiftAll(Drag drag, MouseEventArgs e)
    {
        var track = Track(drag.Pressed);
        if (track is null)
        {
            return;
        }
        var min = drag.Pressed.Minimum;
        var max = drag.Pressed.Maximum;
        var delta = track.ValueFromPoint(e.GetPosition(track)) - drag.StartValue;
        // Caps the shift so the lowest and highest starting bands just reach the range ends, and
        // the shape is kept rather than clipped band by band. With starts from -4 to 6 on -12..12,
        // the delta stays within -8..6.
        delta = Math.Clamp(delta, min - drag.Start.Min(), max - drag.Start.Max());
        for (var i = 0; i < drag.Bands.Count; i++)
        {
            Set(drag.Bands[i], drag.Start[i] + delta);
        }
    }

    /// <summary>
    /// Ctrl-drag: every band's starting value is multiplied by a factor that grows exponentially
    /// with the distance the pointer moved up from the grab. The factor is capped so the band
    /// furthest from zero stays within the range.
    /// </summary>
    private static void ScaleAll(Drag drag, MouseEventArgs e)
    {
        // Y grows downward, so moving up gives an exponent above zero. 120 units up gives about
        // 2.72, 120 down about 0.37, and no move gives 1.
        var factor = Math.Exp((drag.StartY - e.GetPosition(drag.Pressed).Y) / 120);
        var largest = drag.Start.Max(Math.Abs);
        // The smaller distance from zero to either end, so the band furthest from zero, of either
        // sign, stays in range. On -12..12 with a largest magnitude of 4, the factor is capped at
        // 3.
        var limit = Math.Min(drag.Pressed.Maximum, -drag.Pressed.Minimum);
        // A flat bank at zero stays at zero, and this avoids dividing by zero.
        if (largest > 0)
        {
            factor = Math.Min(factor, limit / largest);
        }
        for (var i = 0; i < drag.Bands.Count; i++)
        {
            Set(drag.Bands[i], drag.Start[i] * factor);
        }
    }

    /// <summary>
    /// The bands of the bank this one is in, in the order they are drawn, or nothing.
    /// </summary>
    private static List<Slider> BandsBeside(Slider slider)
    {
        var panel = ItemsControl.ItemsControlFromItemContainer(ContainerOf(slider));
        if (panel is null)
        {
            return [];
        }
        var bands = new List<Slider>();
        for (var i = 0; i < panel.Items.Count; i++)
        {
            // Items without a generated container are skipped, so indexes count only the realised
            // bands.
            if (panel.ItemContainerGenerator.ContainerFromIndex(i) is { } container && Find<Slider>(container) is { } band)
            {
                bands.Add(band);
            }
        }
        // If this slider is not among those found, it is treated as standing alone.
        return bands.Contains(slider) ? bands : [];
    }

    /// <summary>
    /// The ancestor of <paramref name="o"/> that sits directly in an items host panel, or
    /// <paramref name="o"/> itself if there is none.
    /// </summary>
    private static DependencyObject ContainerOf(DependencyObject o)
    {
        for (var current = o; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (VisualTreeHelper.GetParent(current) is Panel { IsItemsHost: true })
            {
                return current;
            }
        }
        return o;
    }

    /// <summary>
    /// The first descendant of <paramref name="root"/> that is a <typeparamref name="T"/>, counting
    /// <paramref name="root"/> itself.
    /// </summary>
    private static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T found)
        {
            return found;
        }
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            if (Find<T>(VisualTreeHelper.GetChild(root, i)) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Vertically over a column of sliders every one of them spans the same X range, so the nearest
    /// one is the one nearest horizontally.
    /// </summary>
    private static int Nearest(List<Slider> bands, MouseEventArgs e)
    {
        var nearest = 0;
        var distance = double.MaxValue;
        for (var i = 0; i < bands.Count; i++)
        {
            // The distance is measured from each band's horizontal centre, in that band's own
            // coordinates.
            var offset = Math.Abs(e.GetPosition(bands[i]).X - bands[i].ActualWidth / 2);
            if (offset < distance)
            {
                (nearest, distance) = (i, offset);
            }
        }
        return nearest;
    }

    /// <summary>
    /// This is null when no template is applied or it has no PART_Track.
    /// </summary>
    private static Track? Track(Slider slider) =>
        slider.Template?.FindName("PART_Track", slider) as Track;

    /// <summary>
    /// Sets the slider to the value under the pointer on its track.
    /// </summary>
    private static void Follow(Slider slider, MouseEventArgs e)
    {
        var track = Track(slider);
        if (track is null)
        {
            return;
        }
        Set(slider, track.ValueFromPoint(e.GetPosition(track)));
    }

    /// <summary>
    /// Sets the value, snapped to ticks if the slider snaps and clamped to its range.
    /// </summary>
    private static void Set(Slider slider, double value)
    {
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            // Snapping comes before clamping, so a value rounded past an end is still brought into
            // range. With ticks of 0.5, 1.3 becomes 1.5.
            value = Math.Round(value / slider.TickFrequency) * slider.TickFrequency;
        }
        slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
    }
}
