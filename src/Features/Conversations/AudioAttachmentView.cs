/*
 * Plays chat audio attachments inside the message list and lets only one of them sound at a time
 * in the whole app. The first Toggle calls Prepare, which downloads the bytes, writes a temporary
 * file (turning Ogg Opus into WAV), opens a MediaPlayer and waits up to eight seconds for it.
 * Before playing, a view calls AttachmentPlayer.Claim, which pauses the view that held the shared
 * slot. While playing, a 250 ms timer drives Tick to move the slider and the clock. Dispose closes
 * the player and deletes the temporary file, and media that won't open gets open and save buttons
 * instead.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MideVio.Components;
using MideVio.Core.Conversations;
using MideVio.Core.Media;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Features.Operator;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Conversations;

/// <summary>
/// Quién manda ahora en el audio.
/// Solo puede sonar uno a la vez en la app: al poner otro se pausa el anterior.
/// <see cref="StopAll"/> pausa el que esté sonando.
/// </summary>
internal static class AttachmentPlayer
{
    /// <summary>
    /// The view that claimed playback last, shared by every audio view. It is null before any play
    /// and after StopAll.
    /// </summary>
    private static AudioAttachmentView? _current;

    public static void Claim(AudioAttachmentView v)
    {
        // Pause does nothing on a view that isn't playing, so a stale _current is harmless.
        if (_current is not null && _current != v) _current.Pause();
        _current = v;
    }

    public static void StopAll()
    {
        _current?.Pause();
        _current = null;
    }
}

/// <summary>
/// Un audio del chat: el botón de play, la posición, la duración y, si no se puede
/// reproducir en este equipo, los botones de abrirlo o guardarlo.
/// </summary>
internal sealed class AudioAttachmentView : Border, IDisposable
{
    private readonly ChatAttachment _a;
    private readonly Button _play;
    private readonly SfIcon _playIcon;
    private readonly Slider _bar;
    private readonly TextBlock _time;
    private readonly StackPanel _extra;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Null until Prepare has opened the media, and Toggle reads null as "prepare first".
    /// </summary>
    private MediaPlayer? _player;
    private string? _file;
    /// <summary>
    /// Stops a second click from starting another Prepare while the first one is still downloading
    /// or converting.
    /// </summary>
    private bool _preparing;
    private bool _playing;
    /// <summary>
    /// True while the thumb is dragged, so Tick leaves the slider alone and the clock follows the
    /// dragged position.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// Lets a Prepare that is still running throw away the player it opens after the view was
    /// disposed.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Comes from the Opus conversion or from NaturalDuration. Zero means unknown, and the clock
    /// then shows only the position.
    /// </summary>
    private TimeSpan _duration;

    public AudioAttachmentView(ChatAttachment a)
    {
        _a = a;
        Margin = new Thickness(0, 2, 0, 4);
        HorizontalAlignment = HorizontalAlignment.Left;

        _play = new Button { Style = OpUI.S("PlainButton"), Width = 34, Height = 34, Margin = new Thickness(0, 0, 8, 0) };
        _playIcon = new SfIcon { Symbol = "play.fill", FontSize = 14, Foreground = Brushes.White };
        _play.Content = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = AppTheme.PrimaryBrush,
            Child = _playIcon
        };
        _playIcon.HorizontalAlignment = HorizontalAlignment.Center;
        _playIcon.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(_play, "Reproducir audio " + a.Name);
        _play.Click += (_, _) => Toggle();

        // The slider works in seconds, and its Maximum stays 1 until Prepare knows the duration.
        _bar = new Slider { Minimum = 0, Maximum = 1, Width = 170, IsMoveToPointEnabled = true, Focusable = true, VerticalAlignment = VerticalAlignment.Center };
        _bar.Style = OpUI.S("MacSlider");
        AutomationProperties.SetName(_bar, "Posición del audio");
        // Un arrastre se espera a soltarlo; un clic o una tecla, se aplican en el acto.
        _bar.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _seeking = true));
        _bar.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _seeking = false; Seek(); }));
        // A plain click seeks here, while a drag waits for DragCompleted.
        _bar.PreviewMouseLeftButtonUp += (_, _) => { if (!_seeking) Seek(); };
        _bar.KeyUp += (_, e) => { if (e.Key is Key.Left or Key.Right or Key.Home or Key.End or Key.PageUp or Key.PageDown) Seek(); };
        // These are seconds, so the arrow keys move 5 s and PageUp or PageDown move 15 s.
        _bar.SmallChange = 5; _bar.LargeChange = 15;

        _time = OpUI.T("0:00", "Caption2", AppTheme.TextSecondaryBrush);
        _extra = new StackPanel { Orientation = Orientation.Horizontal };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Tick();

        var info = OpUI.H(0, _play,
            OpUI.V(2,
                _bar,
                OpUI.H(6,
                    OpUI.I("waveform", 10, AppTheme.TextTertiaryBrush),
                    _time,
                    OpUI.T("· " + a.SizeText, "Caption2", AppTheme.TextTertiaryBrush))));
        info.VerticalAlignment = VerticalAlignment.Center;
        Child = OpUI.V(4, info, _extra);
        ToolTip = a.Name;
    }

    // ---------------------------------------------------------------- reproducción

    /// <summary>Pone en marcha o pausa, preparando el audio la primera vez.</summary>
    private async void Toggle()
    {
        if (_preparing) return;
        // When Prepare fails it has already shown its error or the unplayable buttons.
        if (_player is null && !await Prepare()) return;

        if (_playing)
        {
            Pause();
            return;
        }

        // Claiming before Play pauses the other audio first.
        AttachmentPlayer.Claim(this);
        _player!.Play();
        _playing = true;
        _timer.Start();
        SetIcon();
    }

    /// <summary>
    /// Descarga el audio y deja un fichero temporal que WPF pueda abrir.
    /// Los ogg con codificación opus no los reproduce, así que se convierten a wav.
    /// </summary>
    private async Task<bool> Prepare()
    {
        _preparing = true;
        _time.Text = "Preparando…";
        try
        {
            var bytes = await AttachmentsService.Shared.Bytes(_a, false);
            var dir = Directory.CreateDirectory(Path.Combine(AppPaths.MediaTempDir, _a.Id.ToString())).FullName;

            // The Opus check reads the bytes themselves, not the Mime field.
            if (OggOpus.IsOggOpus(bytes))
            {
                var wav = Path.Combine(dir, "audio.wav");
                // The conversion runs off the UI thread, and the duration it returns covers the
                // case where NaturalDuration has none.
                _duration = await Task.Run(() => OggOpus.ToWav(bytes, wav));
                _file = wav;
            }
            else
            {
                // The extension tells MediaPlayer the format. An unlisted mime named "nota.ogg"
                // gives ".ogg", and a name with no extension (or just ".") gives ".bin".
                var ext = _a.Mime switch
                {
                    "audio/mpeg" => ".mp3",
                    "audio/mp4" => ".m4a",
                    "audio/aac" => ".aac",
                    "audio/wav" => ".wav",
                    "audio/amr" => ".amr",
                    "audio/3gpp" => ".3gp",
                    _ => Path.GetExtension(_a.Name) is { Length: > 1 } e ? e : ".bin"
                };
                _file = Path.Combine(dir, "audio" + ext);
                await File.WriteAllBytesAsync(_file, bytes);
            }

            // Turns the MediaOpened and MediaFailed events into something to await, and only the
            // first result counts.
            var opened = new TaskCompletionSource<bool>();
            var p = new MediaPlayer();
            p.MediaOpened += (_, _) => opened.TrySetResult(true);
            p.MediaFailed += (_, _) => opened.TrySetResult(false);
            // Stop puts the position back at the start, and the rest resets the button, timer and
            // slider for the next play.
            p.MediaEnded += (_, _) =>
            {
                p.Stop();
                _playing = false;
                _timer.Stop();
                _bar.Value = 0;
                Tick();
                SetIcon();
            };
            p.Open(new Uri(_file));
            // A timeout and a failed open are both treated as unplayable.
            if (await Task.WhenAny(opened.Task, Task.Delay(TimeSpan.FromSeconds(8))) != opened.Task
                || !opened.Task.Result)
            {
                // No hay códec, el fichero está corrupto o no se abrió a tiempo.
                p.Close();
                Unplayable();
                return false;
            }
            // The player's own duration wins over the conversion's when it has one.
            if (p.NaturalDuration.HasTimeSpan) _duration = p.NaturalDuration.TimeSpan;
            // Keeps the slider range above zero: a 0.4 s clip still gets Maximum 1.
            _bar.Maximum = Math.Max(1, _duration.TotalSeconds);
            // The player is stored only after it has opened, so a null _player means "not ready".
            // A view disposed meanwhile closes it and deletes its file instead.
            if (_disposed) { p.Close(); try { File.Delete(_file); } catch { } return false; }
            _player = p;
            Tick();
            return true;
        }
        catch (Exception e)
        {
            ActivityLogManager.Shared.Log($"No se pudo preparar el audio {_a.Id}: {e.Message}", LogLevel.Warning, "CHAT");
            // A download error leaves the play button enabled, and _player stays null, so a later
            // click tries again. Other errors disable playback for good.
            if (e is APIError)
            {
                _time.Text = "No se pudo descargar";
                Notices.Error("No se pudo descargar el audio: " + APIError.Friendly(e));
            }
            else
            {
                Unplayable();
            }
            return false;
        }
        finally { _preparing = false; }
    }

    /// <summary>
    /// Clearing _extra first keeps repeated calls from adding the buttons twice.
    /// </summary>
    private void Unplayable()
    {
        _time.Text = "No se puede reproducir aquí";
        _play.IsEnabled = false;
        _extra.Children.Clear();
        _extra.Children.Add(AttachmentViews.SmallButton("arrow.up.forward.square", "Abrir con otra app", () => AttachmentViews.OpenExternally(_a)));
        _extra.Children.Add(AttachmentViews.SmallButton("square.and.arrow.down", "Guardar…", () => AttachmentViews.SaveAs(_a)));
    }

    private void Seek()
    {
        // Before the audio is prepared, this only refreshes the label.
        if (_player is not null) _player.Position = TimeSpan.FromSeconds(_bar.Value);
        Tick();
    }

    private void Tick()
    {
        var pos = _player?.Position ?? TimeSpan.Zero;
        // Clamped so the value never goes past the slider's Maximum.
        if (!_seeking && _player is not null) _bar.Value = Math.Min(_bar.Maximum, pos.TotalSeconds);
        // At 7 s into a 1:42 audio this shows "0:07 / 1:42", and while dragging it shows the
        // thumb's position instead.
        _time.Text = _duration > TimeSpan.Zero
            ? AttachmentViews.Clock(_seeking ? TimeSpan.FromSeconds(_bar.Value) : pos) + " / " + AttachmentViews.Clock(_duration)
            : AttachmentViews.Clock(pos);
    }

    private void SetIcon()
    {
        _playIcon.Symbol = _playing ? "pause.fill" : "play.fill";
        AutomationProperties.SetName(_play, (_playing ? "Pausar" : "Reproducir") + " audio " + _a.Name);
    }

    /// <summary>Para la reproducción. Lo pide también <see cref="AttachmentPlayer"/> al poner otro audio.</summary>
    public void Pause()
    {
        // Returns early when nothing is loaded or already paused, so Claim and StopAll can call it
        // at any time.
        if (_player is null || !_playing) return;
        _player.Pause();
        _playing = false;
        _timer.Stop();
        Tick();
        SetIcon();
    }

    /// <summary>Cierra el reproductor y borra el fichero temporal.</summary>
    public void Dispose()
    {
        // Set first so a Prepare still in flight discards its player instead of storing it.
        _disposed = true;
        _timer.Stop();
        if (_player is not null)
        {
            _player.Stop();
            _player.Close();
            _player = null;
        }
        _playing = false;
        if (_file is not null)
        {
            // Delete errors are swallowed so Dispose never throws.
            try { File.Delete(_file); } catch { }
        }
    }
}
