/*
 * Builds the chat's views and viewer windows for non-image attachments. A video becomes a 16:9
 * dark tile that opens VideoViewerWindow; any other file becomes a card whose buttons call the
 * shared AttachmentViews helpers to save or open it. ImageViewerWindow shows a photo at full size,
 * and its static ViewerButton also supplies the Save, Open and Close buttons of the video player.
 * Each viewer loads its bytes only when its Loaded event fires. Until then it shows a status text,
 * which is replaced by the media on success or by an error message on failure.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Core.Conversations;
using MideVio.Core.Network;
using MideVio.Features.Operator;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Conversations;
// Vídeos y archivos del chat: un vídeo es un recuadro oscuro con el botón ▶; al pulsar se abre un
// reproductor INTEGRADO — ventana propia con controles de toda la vida (reproducir/pausa, barra,
// tiempo, guardar, abrir fuera). Un archivo sale como una tarjeta con lo que tiene: guardar o abrir.

internal sealed class VideoAttachmentView : ActionBorder
{
    /// <summary>
    /// Fixed 240×135 tile (16:9). The play glyph, the corner video icon and the bottom name caption
    /// share one Grid cell and are placed only by alignment.
    /// </summary>
    public VideoAttachmentView(ChatAttachment a)
    {
        ControlType = AutomationControlType.Button;
        Width = 240;
        Height = 135;
        CornerRadius = new CornerRadius(8);
        Background = AppTheme.Brush(AppTheme.Hex("1F2933"));
        Margin = new Thickness(0, 2, 0, 4);
        HorizontalAlignment = HorizontalAlignment.Left;
        Cursor = System.Windows.Input.Cursors.Hand;

        var play = new Border
        {
            Width = 44, Height = 44,
            CornerRadius = new CornerRadius(22),
            Background = AppTheme.Brush(Colors.White, 0.85),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new SfIcon { Symbol = "play.fill", FontSize = 18, Foreground = AppTheme.Brush(AppTheme.Hex("1F2933")), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        // Name and size share one line; CharacterEllipsis cuts long names so the tile width stays
        // fixed.
        var label = OpUI.T($"{a.Name} · {a.SizeText}", "Caption2", Brushes.White);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Margin = new Thickness(10, 0, 10, 8);
        label.VerticalAlignment = VerticalAlignment.Bottom;
        Child = new Grid
        {
            Children =
            {
                new SfIcon { Symbol = "video.fill", FontSize = 14, Foreground = AppTheme.Brush(Colors.White, 0.7), Margin = new Thickness(10, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top },
                play, label
            }
        };
        ToolTip = "Clic para ver el vídeo";
        // Keyboard activation and the mouse release below both call the same Open, which builds
        // and shows a new viewer window on each call.
        KeyboardActivation.Make(this, () => VideoViewerWindow.Open(a), $"Vídeo {a.Name}. Intro lo reproduce");
        MouseLeftButtonUp += (_, _) => VideoViewerWindow.Open(a);
    }
}

/// <summary>Lo que NO es imagen ni vídeo: un documento, un audio, un contacto… Se ve qué es (nombre y
/// tamaño) y se ofrecen las dos acciones útiles — guardar y, salvo las peligrosas, abrir.</summary>
internal sealed class FileAttachmentView : Border
{
    /// <summary>
    /// The card is capped at 320 px wide. The name line trims with an ellipsis, so a long name does
    /// not widen the bubble.
    /// </summary>
    public FileAttachmentView(ChatAttachment a)
    {
        Margin = new Thickness(0, 2, 0, 4);
        Padding = new Thickness(10, 8, 10, 8);
        CornerRadius = new CornerRadius(8);
        Background = AppTheme.Brush(Colors.Black, 0.05);
        HorizontalAlignment = HorizontalAlignment.Left;
        MaxWidth = 320;

        var name = OpUI.T(a.Name, "Callout", null, FontWeights.SemiBold);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var meta = OpUI.T($"{AttachmentViews.KindName(a)} · {a.SizeText}", "Caption2", AppTheme.TextSecondaryBrush);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // The Open button exists only when IsRiskyToOpen is false; Save is always offered.
        if (!a.IsRiskyToOpen)
            actions.Children.Add(AttachmentViews.SmallButton("arrow.up.forward.square", "Abrir", () => AttachmentViews.OpenExternally(a), $"Abrir «{a.Name}» con la app de Windows"));
        actions.Children.Add(AttachmentViews.SmallButton("square.and.arrow.down", "Guardar…", () => AttachmentViews.SaveAs(a), $"Guardar «{a.Name}»"));
        // The vertical stack starts as name, meta, actions, so those are children 0, 1 and 2.
        var text = OpUI.V(1, name, meta, actions);
        if (a.IsRiskyToOpen)
        {
            var why = OpUI.T("Por seguridad no se abre desde aquí: guárdalo y revísalo antes.", "Caption2", AppTheme.ErrorBrush);
            why.TextWrapping = TextWrapping.Wrap;
            // Index 2 puts the warning between the meta line and the action row, just above the
            // buttons.
            text.Children.Insert(2, why);
        }

        // The icon is a person for Kind "contact" and a document otherwise. It turns red whenever
        // the file is risky, matching the warning text.
        Child = OpUI.H(10,
            OpUI.I(a.Kind == "contact" ? "person.fill" : "doc.fill", 22, a.IsRiskyToOpen ? AppTheme.ErrorBrush : AppTheme.PrimaryBrush),
            text);
    }
}

// MARK: - Visores

/// <summary>Una foto vista en grande, con sus acciones. Se decodifica la versión completa y, si no se
/// puede, la de avance.</summary>
internal sealed class ImageViewerWindow : Window
{
    /// <summary>
    /// Each call builds and shows a separate, modeless window; nothing tracks windows already open.
    /// </summary>
    public static void Open(ChatAttachment a) => new ImageViewerWindow(a).Show();

    private ImageViewerWindow(ChatAttachment a)
    {
        Title = a.Name + " — MideVio";
        Width = 900;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // With the main window as Owner, CenterOwner centres the viewer over it, and the viewer
        // stays tied to that window.
        Owner = Application.Current.MainWindow;
        Background = AppTheme.Brush(AppTheme.Hex("111418"));

        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        var status = OpUI.T("Cargando…", "Callout", Brushes.White);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.VerticalAlignment = VerticalAlignment.Center;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 12, 10)
        };
        buttons.Children.Add(ViewerButton("square.and.arrow.down", "Guardar…", () => AttachmentViews.SaveAs(a)));
        buttons.Children.Add(ViewerButton("arrow.up.forward.square", "Abrir con otra app", () => AttachmentViews.OpenExternally(a)));
        buttons.Children.Add(ViewerButton("xmark", "Cerrar", Close));

        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        // Status and image share one Grid cell. The status text stays visible until a decoded
        // image replaces it.
        root.Children.Add(new Grid { Children = { status, image } });
        Content = root;

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };

        // Loading starts only once the window is shown, so it opens at once with "Cargando…". Both
        // fetches are awaited on the UI thread's context, so the text and image can be set
        // directly.
        Loaded += async (_, _) =>
        {
            try
            {
                var svc = AttachmentsService.Shared;
                // La completa primero; si no se decodifica (formato poco habitual), la de avance.
                var file = AttachmentViews.Decode(await svc.Bytes(a, false), 0);
                // ??= runs the second fetch only when the first decode gave null, so a good full
                // image costs one download.
                file ??= AttachmentViews.Decode(await svc.Bytes(a, true), 0);
                if (file is null)
                {
                    status.Text = "Esta foto no se puede mostrar aquí. Prueba «Abrir con otra app».";
                    return;
                }
                image.Source = file;
                status.Visibility = Visibility.Collapsed;
            }
            catch (Exception e)
            {
                status.Text = "No se pudo cargar: " + APIError.Friendly(e);
            }
        };
    }

    /// <summary>Botón de la barra del visor: el estilo de los de la app con su icono y su texto.</summary>
    internal static Button ViewerButton(string icon, string text, Action onClick)
    {
        var button = new Button
        {
            Style = OpUI.S("MacButton"),
            Margin = new Thickness(8, 0, 0, 0),
            Content = OpUI.H(5, OpUI.I(icon, 12, AppTheme.TextPrimaryBrush), OpUI.T(text, "Callout"))
        };
        button.Click += (_, _) => onClick();
        return button;
    }
}

/// <summary>El reproductor integrado: ventana propia con play/pausa, barra de progreso, tiempo, guardar
/// y abrir con otra app. El vídeo completo se trae a temporal antes de reproducirlo.</summary>
internal sealed class VideoViewerWindow : Window
{
    private readonly MediaElement _media;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly Slider _bar;
    private readonly TextBlock _time;
    private readonly SfIcon _playIcon;
    /// <summary>
    /// _playing mirrors whether the player should be running, because MediaElement exposes no play
    /// state. _seeking is true while the slider thumb is being dragged.
    /// </summary>
    private bool _playing, _seeking;

    public static void Open(ChatAttachment a) => new VideoViewerWindow(a).Show();

    private VideoViewerWindow(ChatAttachment a)
    {
        Title = a.Name + " — MideVio";
        Width = 960;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = Application.Current.MainWindow;
        Background = AppTheme.Brush(AppTheme.Hex("111418"));
        // Manual LoadedBehavior is what lets Play, Pause and Stop be called from code;
        // UnloadedBehavior Stop halts playback when the element leaves the tree.
        _media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        // 250 ms gives four position and time updates a second. The timer starts only after
        // MediaOpened, once the duration is known.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        var status = OpUI.T("Descargando el vídeo…", "Callout", Brushes.White);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.TextWrapping = TextWrapping.Wrap;
        status.TextAlignment = TextAlignment.Center;

        // Los controles: reproducir/pausa, la barra de posición (estilo del diseño, arrastrable), el
        // tiempo «posición / duración» y compartir.
        _playIcon = new SfIcon { Symbol = "pause.fill", FontSize = 13, Foreground = AppTheme.TextPrimaryBrush };
        var play = new Button { Style = OpUI.S("MacButton"), Content = _playIcon, Width = 40 };
        AutomationProperties.SetName(play, "Reproducir o pausar");
        play.Click += (_, _) => Toggle();
        // The slider's value is in seconds. Maximum stays 1 until MediaOpened sets the real
        // duration.
        _bar = new Slider { Style = OpUI.S("MacSlider"), Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        AutomationProperties.SetName(_bar, "Posición del vídeo");
        _bar.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _seeking = true));
        // While dragging, Tick leaves the slider alone; the seek happens once, on release.
        _bar.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _seeking = false; _media.Position = TimeSpan.FromSeconds(_bar.Value); }));
        // Covers a plain click, which moves the thumb to the click point without a drag, so no
        // DragCompleted seek follows.
        _bar.PreviewMouseLeftButtonUp += (_, _) => { if (!_seeking) _media.Position = TimeSpan.FromSeconds(_bar.Value); };
        _time = OpUI.T("0:00", "Caption1", Brushes.White);
        var share = new StackPanel { Orientation = Orientation.Horizontal };
        share.Children.Add(ImageViewerWindow.ViewerButton("square.and.arrow.down", "Guardar…", () => AttachmentViews.SaveAs(a)));
        share.Children.Add(ImageViewerWindow.ViewerButton("arrow.up.forward.square", "Abrir con otra app", () => AttachmentViews.OpenExternally(a)));
        share.Children.Add(ImageViewerWindow.ViewerButton("xmark", "Cerrar", Close));
        var bar = new DockPanel { Margin = new Thickness(12, 0, 12, 10), LastChildFill = true };
        DockPanel.SetDock(play, Dock.Left);
        DockPanel.SetDock(_time, Dock.Left);
        DockPanel.SetDock(share, Dock.Right);
        _time.VerticalAlignment = VerticalAlignment.Center;
        _time.Margin = new Thickness(10, 0, 0, 0);
        // Last child fills: the slider takes whatever width remains between the left controls and
        // the right buttons.
        bar.Children.Add(play); bar.Children.Add(_time); bar.Children.Add(share); bar.Children.Add(_bar);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new Grid { Children = { status, _media } });
        Content = root;

        _timer.Tick += (_, _) => Tick();
        _media.MediaOpened += (_, _) =>
        {
            status.Visibility = Visibility.Collapsed;
            if (_media.NaturalDuration.HasTimeSpan)
                _bar.Maximum = Math.Max(1, _media.NaturalDuration.TimeSpan.TotalSeconds);
            _timer.Start();
        };
        // Stop rewinds to the start. The flag and icon return to "play", and Tick moves the slider
        // and time back to zero without waiting for the timer.
        _media.MediaEnded += (_, _) => { _media.Stop(); _playing = false; _playIcon.Symbol = "play.fill"; Tick(); };
        // Playback failure hides the player and reuses the status text. It points to the outside
        // app or saving, and the share buttons still work.
        _media.MediaFailed += (_, _) =>
        {
            _timer.Stop(); _playing = false;
            _media.Visibility = Visibility.Collapsed;
            status.Visibility = Visibility.Visible;
            status.Text = "Este vídeo no se puede reproducir aquí.\nPrueba «Abrir con otra app» o guárdalo.";
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
            else if (e.Key == Key.Space && e.OriginalSource is not ButtonBase) { e.Handled = true; Toggle(); }
        };
        // Stops the timer so it no longer ticks for a closed window. Close releases the media
        // source opened from the temporary copy.
        Closed += (_, _) => { _timer.Stop(); _media.Stop(); _media.Close(); };

        Loaded += async (_, _) =>
        {
            AttachmentPlayer.StopAll();    // el mensaje de voz que sonara se calla: dos audios a la vez no
            try
            {
                // The whole video is copied to a temporary file first, and MediaElement plays that
                // local path. A failed copy only changes the status text, and Source stays null.
                var file = await AttachmentViews.TempCopy(a);
                _media.Source = new Uri(file);
                _media.Play();
                _playing = true;
            }
            catch (Exception e)
            {
                status.Text = "No se pudo descargar: " + APIError.Friendly(e);
            }
        };
    }

    /// <summary>
    /// Does nothing until a Source is set, so Space or the button before the download ends is
    /// ignored. Otherwise it flips the player, the flag and the icon together.
    /// </summary>
    private void Toggle()
    {
        if (_media.Source is null) return;
        if (_playing) _media.Pause(); else _media.Play();
        _playing = !_playing;
        _playIcon.Symbol = _playing ? "pause.fill" : "play.fill";
    }

    private void Tick()
    {
        // Skipped during a drag so the timer does not pull the thumb back under the mouse. Min
        // clamps the position to Maximum.
        if (!_seeking) _bar.Value = Math.Min(_bar.Maximum, _media.Position.TotalSeconds);
        var duration = _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan : TimeSpan.Zero;
        // With a known duration this shows "position / duration"; otherwise the position alone, as
        // in the initial "0:00".
        _time.Text = duration > TimeSpan.Zero ? $"{AttachmentViews.Clock(_media.Position)} / {AttachmentViews.Clock(duration)}" : AttachmentViews.Clock(_media.Position);
    }
}
