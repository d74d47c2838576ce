using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Janela modal sem moldura com um cartão de cantos arredondados e sombra, que assenta
/// no conteúdo (`SizeToContent.WidthAndHeight`) com a largura/altura mínimas dadas.
/// Com dono, fica centrada na horizontal e ~30px abaixo do topo dele; sem dono, ao centro
/// do ecrã. Esc fecha com DialogResult = false.
/// </summary>
public static class Sheet
{
    /// <returns>o valor do DialogResult (null se cancelado)</returns>
    public static bool? Show(FrameworkElement content, double minWidth, double minHeight, Window? owner = null)
    {
        // With no owner given, the main window is used. Only when that is null too does the sheet
        // centre on the screen.
        owner ??= System.Windows.Application.Current.MainWindow;
        var card = new Border
        {
            Background = AppTheme.BackgroundBrush,
            CornerRadius = new System.Windows.CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x00, 0x00)),
            BorderThickness = new System.Windows.Thickness(0.5),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 30,
                ShadowDepth = 8,
                Direction = 270,
                Opacity = 0.3,
            },
            Margin = new System.Windows.Thickness(24),
        };
        // o clip arredonda o conteúdo pelos cantos do cartão
        var clipper = new Border { CornerRadius = new System.Windows.CornerRadius(10), ClipToBounds = true };
        clipper.Child = content;
        card.Child = clipper;
        card.MinWidth = minWidth;
        card.MinHeight = minHeight;        

        // o Geometry de recorte é calculado com a `ActualWidth`/`Height` — atualiza
        // sempre que muda
        card.Loaded += (_, _) =>
        {
            // The same rebuild runs on Loaded and on SizeChanged, because a RectangleGeometry
            // keeps the size it was created with.
            if (card.Child is Border b)
                b.Clip = new RectangleGeometry(new Rect(0, 0, b.ActualWidth, b.ActualHeight), 10, 10);
        };
        card.SizeChanged += (_, _) =>
        {
            if (card.Child is Border b)
                b.Clip = new RectangleGeometry(new Rect(0, 0, b.ActualWidth, b.ActualHeight), 10, 10);
        };

        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = card,
            Owner = owner,
            WindowStartupLocation = owner is not null ? WindowStartupLocation.Manual : WindowStartupLocation.CenterScreen,
            // fonte do tema: Poppins por omissão
            FontFamily = AppTypography.Poppins,
        };

        // centra na horizontal sobre o dono e assenta ~30px abaixo do topo dele
        if (owner is not null)
            win.ContentRendered += (_, _) =>
            {
                // ActualWidth is only known after layout, which is why this runs on
                // ContentRendered. With an owner 800 wide and a sheet 400 wide, Left is owner.Left
                // + 200.
                win.Left = owner.Left + (owner.ActualWidth - win.ActualWidth) / 2;
                win.Top = owner.Top + 30;
            };

        // Esc fecha como cancelado
        win.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                // Setting DialogResult closes the window, and ShowDialog then returns false.
                win.DialogResult = false;
            }
        };

        return win.ShowDialog();
    }

    /// <summary>
    /// Never closes the main window, or an element with no window. A null result closes as false.
    /// </summary>
    public static void Dismiss(DependencyObject element, bool? result = null)
    {
        var window = Window.GetWindow(element);
        if (window is null || window == System.Windows.Application.Current.MainWindow) return;
        // Setting DialogResult throws when the window was not shown with ShowDialog, so a plain
        // Close is used then.
        try { window.DialogResult = result ?? false; }
        catch { window.Close(); }
    }
}
