/*
 * A custom WPF element that draws a circular progress gauge itself. Setting Value does not draw
 * anything directly: OnValueChanged clamps the target to 0–100 and animates the private Display
 * property toward it. Display is registered AffectsRender, so each animation tick invalidates
 * rendering. OnRender then draws the full track circle, plus an arc covering Display/100 of the
 * circle, starting at 12 o'clock and running clockwise.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VelneLix.App.Ui;

/// <summary>The dashboard gauge: an animated, rounded-ended arc (0–100) around a dim track.
/// Set <see cref="Value"/>; colors bind <see cref="Stroke"/> / <see cref="TrackBrush"/>.
/// Drawn entirely in OnRender.</summary>
public sealed class RingProgress : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingProgress),
            new PropertyMetadata(0d, OnValueChanged));

    /// <summary>
    /// A private animated copy of Value that OnRender reads. Keeping it separate lets Value hold
    /// the target while the drawn value moves toward it.
    /// </summary>
    private static readonly DependencyProperty DisplayProperty =
        DependencyProperty.Register("Display", typeof(double), typeof(RingProgress),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RingProgress),
            new FrameworkPropertyMetadata(10d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(RingProgress),
            new FrameworkPropertyMetadata(Brushes.Cyan, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(RingProgress),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Target value, 0–100. The ring sweeps to it over 0.7 s.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ring = (RingProgress)d;
        // The animation has no From value, so it starts from the currently animated value and
        // rapid updates don't jump. Out-of-range targets are clamped: a Value of 150 animates to
        // 100, and -5 animates to 0.
        var anim = new DoubleAnimation(Math.Clamp((double)e.NewValue, 0, 100), TimeSpan.FromMilliseconds(700))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        ring.BeginAnimation(DisplayProperty, anim);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The ring fits the smaller side. If that side is not larger than the stroke, there is no
        // room for a positive radius, so nothing is drawn.
        var d = Math.Min(ActualWidth, ActualHeight);
        var thickness = Thickness;
        if (d <= thickness) return;

        // The radius runs to the middle of the stroke, so the outer edge touches the bounds. For
        // example, d 100 with thickness 10 gives radius 45, and the stroke spans 40 to 50 from the
        // center.
        var radius = (d - thickness) / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        dc.DrawEllipse(null, new Pen(TrackBrush, thickness), center, radius, radius);

        var value = (double)GetValue(DisplayProperty) / 100;
        // A near-zero value draws only the track. A value of 0.999 or more draws a full circle
        // instead, because an arc whose start and end points coincide would draw nothing.
        if (value <= 0.001) return;

        var pen = new Pen(Stroke, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (value >= 0.999)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        var degrees = value * 360;
        // Angles are measured from 3 o'clock, so subtracting 90 puts 0% at 12 o'clock. For
        // example, value 0.25 gives 90 degrees and theta 0, placing the end point at (center.X +
        // radius, center.Y), which is 3 o'clock.
        var theta = (degrees - 90) * Math.PI / 180;   // 0 = 3 o'clock, increasing clockwise
        var start = new Point(center.X, center.Y - radius);
        var end = new Point(center.X + radius * Math.Cos(theta), center.Y + radius * Math.Sin(theta));

        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            gc.BeginFigure(start, isFilled: false, isClosed: false);
            // isLargeArc must be set past 180 degrees; otherwise, for the same endpoints, WPF
            // picks the short arc. For example, 75% (270 degrees) needs the large arc.
            gc.ArcTo(end, new Size(radius, radius), 0, isLargeArc: degrees > 180,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        // Freezing makes this per-frame geometry read-only, so WPF need not track changes to it.
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }
}
