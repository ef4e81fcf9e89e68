using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BelviRa.Capture.Annotations;

namespace Privilix.Setup;

/// <summary>
/// The few brushes, shapes and animations that the scenes are made of.
/// </summary>
internal static class Fx
{
    public static readonly Color White = Colors.White;
    public static readonly Color Indigo = Theme.C(Argb.Indigo);
    public static readonly Color Maroon = Theme.C(Argb.Maroon);
    public static readonly Color Green = Theme.C(Argb.Green);
    public static readonly Color GreenBright = Theme.C("#22C55E");

    public static SolidColorBrush B(Color color, double opacity) => new(color) { Opacity = opacity };

    /// <summary>A bar with fully rounded ends; the caller sets its margin and alignment.</summary>
    public static Rectangle Bar(double width, double height, Color color, double opacity) => new()
    {
        Width = width, Height = height, RadiusX = height / 2, RadiusY = height / 2, Fill = B(color, opacity)
    };

    /// <summary>
    /// The element's scale, move and turn, about its centre. They are made on the first call and
    /// the same three are returned after that, so every animation of an element drives one set.
    /// </summary>
    public static (ScaleTransform Scale, TranslateTransform Move, RotateTransform Turn) T(UIElement element)
    {
        if (element.RenderTransform is TransformGroup { Children: [ScaleTransform s, RotateTransform r, TranslateTransform t] })
            return (s, t, r);
        var (scale, turn, move) = (new ScaleTransform(), new RotateTransform(), new TranslateTransform());
        // The move comes last, so it is not scaled or turned with the element.
        element.RenderTransform = new TransformGroup { Children = { scale, turn, move } };
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        return (scale, move, turn);
    }

    /// <summary>
    /// Animates a property through key values, straight from one to the next, over
    /// <paramref name="cycle"/> seconds, then holds the last value for <paramref name="rest"/>
    /// seconds and starts again. Every loop of a scene begins at once, so with the same cycle and
    /// rest they stay in step for good.
    /// </summary>
    public static void Loop(IAnimatable target, DependencyProperty property, double cycle, double rest, params (double At, double Value)[] keys)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(cycle + rest),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        foreach (var (at, value) in keys)
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(at))));
        target.BeginAnimation(property, animation);
    }

    /// <summary>
    /// After <paramref name="delayMs"/>, fades the element in while it slides from
    /// (<paramref name="dx"/>, <paramref name="dy"/>) to its place, once.
    /// </summary>
    public static void Enter(UIElement element, double delayMs, double dx, double dy, double durationMs)
    {
        var (_, move, _) = T(element);
        // The start values are set outright, so the element is hidden and away through the delay.
        element.Opacity = 0;
        move.X = dx;
        move.Y = dy;
        var begin = TimeSpan.FromMilliseconds(delayMs);
        var duration = new Duration(TimeSpan.FromMilliseconds(durationMs));
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, duration) { BeginTime = begin });
        move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, duration) { BeginTime = begin });
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, duration) { BeginTime = begin });
    }
}
