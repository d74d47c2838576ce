using System;
using System.Windows;
using System.Windows.Controls;

namespace MideVio.Theme;

/// <summary>
/// Auto-capsule: any <see cref="Border"/> with CornerRadius >= 99 gets
/// a radius equal to min(Width, Height)/2, so the ends look like
/// perfect semicircles as the element grows & shrinks.
/// </summary>
public static class Capsule
{
    // Marker so we don't run this twice on the same element.
    private static readonly DependencyProperty IsCapsuleProperty =
        DependencyProperty.RegisterAttached(
            "IsCapsule",
            typeof(bool),
            typeof(Capsule),
            new PropertyMetadata(false));

    public static void Register()
    {
        // This applies to every Border in the application, so call it once at startup.
        EventManager.RegisterClassHandler(
            typeof(Border),
            FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(OnSizeChanged));
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Border b) return;

        // First time we see a big radius, opt-in.
        if (!(bool)b.GetValue(IsCapsuleProperty))
        {
            // Only the first check sees the authored radius, because the line below overwrites it
            // with a smaller value. The marker keeps the border opted in after that.
            if (b.CornerRadius.TopLeft < 99) return;
            b.SetValue(IsCapsuleProperty, true);
        }

        var w = b.ActualWidth;
        var h = b.ActualHeight;
        // For example, a 200×40 border gets a radius of 20.
        var r = Math.Min(w, h) / 2.0;
        // Skips zero-size borders, which have not been laid out yet.
        if (r > 0) b.CornerRadius = new CornerRadius(r);
    }
}
