/*
 * An activity indicator built entirely in code: eight rounded bars spaced around a centre, fading
 * from opacity 1 down to 0.23, inside an inner grid whose rotation jumps 45° eight times per 0.8 s
 * loop. Build throws away and recreates every child and the animation. It runs from the
 * constructor, on every Loaded, and whenever Size or Color changes, so the visuals always match
 * the current properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Indicador de actividad: 8 trazos radiales con opacidad decreciente que giran a saltos.
/// </summary>
public sealed class Spinner : Grid
{
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(Spinner), new PropertyMetadata(20d, (d, _) => ((Spinner)d).Build()));

    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Brush), typeof(Spinner), new PropertyMetadata(AppTheme.TextSecondaryBrush, (d, _) => ((Spinner)d).Build()));

    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public Brush Color { get => (Brush)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

    public Spinner()
    {
        Build();
        // Se reconstruye al cargarse para reiniciar la animación.
        Loaded += (_, _) => Build();
    }

    private void Build()
    {
        // Build can run many times, and without this Clear each run would stack another set of
        // bars and another animated grid.
        Children.Clear();
        Width = Size;
        Height = Size;
        var canvas = new Grid { RenderTransformOrigin = new Point(0.5, 0.5) };
        var spin = new RotateTransform();
        canvas.RenderTransform = spin;
        for (int i = 0; i < 8; i++)
        {
            // For Size 20, the bar is max(1.5, 2) = 2 wide and 5.6 high. The pivot y is 10 / 5.6 ≈
            // 1.79 bar-heights, which is 10 px below its top edge, the centre of the 20 px box.
            // Each bar is top-aligned, so rotating it by −45·i swings it around the spinner's
            // centre.
            var tick = new Rectangle
            {
                Width = Math.Max(1.5, Size * 0.1),
                Height = Size * 0.28,
                RadiusX = Size * 0.05,
                RadiusY = Size * 0.05,
                Fill = Color,
                Opacity = 1.0 - i * 0.11,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, (Size / 2) / (Size * 0.28)),
                RenderTransform = new RotateTransform(-i * 45)
            };
            canvas.Children.Add(tick);
        }
        Children.Add(canvas);

        // Salto brusco cada 45°: 8 pasos por vuelta.
        var anim = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(0.8) };
        // Keyframes fall at 0%, 12.5% … 87.5% with angles 0 … 315. Discrete frames jump with no
        // tweening, and the wrap from 315 back to 0 looks the same as a step to 360.
        for (int i = 0; i < 8; i++)
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(i * 45, KeyTime.FromPercent(i / 8.0)));
        spin.BeginAnimation(RotateTransform.AngleProperty, anim);
    }
}
