using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MideVio.Components;
using MideVio.Core.Conversations;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Features.Operator;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Conversations;

/// <summary>
/// El contenido multimedia de un mensaje del chat.
/// </summary>
/// <remarks>
/// Las fotos y los stickers se muestran en la propia lista, y los audios se reproducen en
/// ella. Para "abrir" un adjunto se extrae una copia a una carpeta temporal propia y la abre
/// la aplicación por defecto de Windows; "guardar" lo escribe donde elija el operador. Los
/// adjuntos arriesgados de abrir no se abren desde aquí: solo se ofrece guardarlos.
/// </remarks>
internal static class AttachmentViews
{
    /// <summary>
    /// Any status other than these four is treated as downloaded and goes to the kind-specific
    /// view. An unknown kind falls back to the generic file view.
    /// </summary>
    public static FrameworkElement Create(ChatAttachment a) => a.Status switch
    {
        "pending" => StatusChip("clock", "Descargando de WhatsApp…", a),
        "failed" => StatusChip("exclamationmark.triangle", "No se pudo descargar de WhatsApp", a),
        "too_large" => StatusChip("exclamationmark.triangle", "Demasiado grande: no se ha guardado", a),
        "expired" => StatusChip("clock", "Ya no está disponible: los archivos se guardan 3 meses", a),
        _ => a.Kind switch
        {
            "image" or "sticker" => new ImageAttachmentView(a),
            "audio" => new AudioAttachmentView(a),
            "video" => new VideoAttachmentView(a),
            _ => new FileAttachmentView(a)
        }
    };

    private static FrameworkElement StatusChip(string icon, string text, ChatAttachment a)
    {
        var chip = new ActionBorder
        {
            ControlType = System.Windows.Automation.Peers.AutomationControlType.Text,
            Child = OpUI.H(6, OpUI.I(icon, 12, AppTheme.TextSecondaryBrush), OpUI.T(text, "Footnote", AppTheme.TextSecondaryBrush)),
            Background = AppTheme.Brush(Colors.Black, .05),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 2, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The name joins kind, file name and status, so a screen reader announces which attachment
        // failed, not just the status text.
        AutomationProperties.SetName(chip, $"{KindName(a)} {a.Name}: {text}");
        return chip;
    }

    public static string KindName(ChatAttachment a) => a.Kind switch
    {
        "image" => "Foto",
        "sticker" => "Sticker",
        "audio" => "Audio",
        "video" => "Vídeo",
        "contact" => "Contacto",
        "document" => "Documento",
        _ => "Archivo"
    };

    /// <summary>El nombre del fichero tal como lo mandaron, saneado para usarlo en disco.</summary>
    private static string SafeName(ChatAttachment a)
    {
        // Backslashes become slashes first so that both separators cut the name down to its last
        // segment. A sent name carrying a path cannot then choose the folder it is written into.
        var raw = Path.GetFileName(a.Name.Replace('\\', '/').Split('/').Last());
        // This replaces each character Windows forbids in a file name with an underscore.
        foreach (var c in Path.GetInvalidFileNameChars()) raw = raw.Replace(c, '_');
        // An empty result, or one of 150 characters or more, falls back to a name built from the
        // id. For example, a name made only of slashes ends up as "adjunto-42" for id 42.
        return raw.Length is > 0 and < 150 ? raw : $"adjunto-{a.Id}";
    }

    /// <summary>Extrae una copia del adjunto a una carpeta temporal propia y devuelve su ruta.</summary>
    public static async Task<string> TempCopy(ChatAttachment a)
    {
        // Each attachment gets its own folder named by id. Two attachments sent with the same file
        // name then never overwrite each other.
        var dir = Directory.CreateDirectory(Path.Combine(AppPaths.MediaTempDir, a.Id.ToString())).FullName;
        var path = Path.Combine(dir, SafeName(a));
        // An existing copy is reused, so opening the same attachment again does not download it
        // again.
        if (!File.Exists(path)) await AttachmentsService.Shared.SaveTo(a, path);
        return path;
    }

    // ---------------------------------------------------------------- acciones

    /// <summary>Guarda el adjunto en lo que elija el operador. El único camino para los binarios.</summary>
    public static async void SaveAs(ChatAttachment a)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar " + KindName(a).ToLowerInvariant(),
            FileName = SafeName(a),
            Filter = "Todos los archivos|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Cancelling the dialog returns before any download starts.
        if (dlg.ShowDialog(Application.Current.MainWindow) != true) return;
        try
        {
            await AttachmentsService.Shared.SaveTo(a, dlg.FileName);
            // The chosen path is copied into a local here because the "show in folder" action runs
            // later, when the notice is clicked.
            var path = dlg.FileName;
            Notices.Success("Guardado: " + Path.GetFileName(path), "Mostrar en la carpeta", () =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }));
        }
        catch (Exception e)
        {
            ActivityLogManager.Shared.Log($"No se pudo guardar el adjunto {a.Id}: {e.Message}", LogLevel.Error, "CHAT");
            Notices.Error("No se pudo guardar «" + a.Name + "»: " + APIError.Friendly(e));
        }
    }

    /// <summary>Abre el adjunto con la aplicación por defecto de Windows, vía una copia temporal.</summary>
    public static async void OpenExternally(ChatAttachment a)
    {
        // Risky attachments stop here, before any temporary copy is written. The operator is only
        // offered Save As.
        if (a.IsRiskyToOpen)
        {
            Notices.Show("Por seguridad, «" + a.Name + "» no se abre desde aquí: guárdalo y revísalo antes de abrirlo.",
                         NoticeKind.Info, "Guardar…", () => SaveAs(a));
            return;
        }
        try
        {
            var path = await TempCopy(a);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            ActivityLogManager.Shared.Log($"No se pudo abrir el adjunto {a.Id}: {e.Message}", LogLevel.Error, "CHAT");
            // Errors that are not API errors are reported as Windows having no app for the type,
            // since the copy itself succeeded in that case.
            Notices.Error("No se pudo abrir «" + a.Name + "»: " + (e is APIError ? APIError.Friendly(e) : "Windows no tiene ninguna app para este tipo de archivo"));
        }
    }

    /// <summary>Lee una imagen para mostrarla, reducida a lo que se va a ver.</summary>
    public static BitmapImage? Decode(byte[] bytes, int decodeWidth = 0)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = new MemoryStream(bytes);
            // OnLoad reads the whole stream while loading, so the image no longer needs the
            // MemoryStream afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            // A width of 0 or less decodes at full size. A positive width shrinks the decode,
            // which saves memory for thumbnails.
            if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
            img.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from any thread.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>Un botón de imagen y texto, discreto, para los tarjetones de adjunto.</summary>
    public static Button SmallButton(string icon, string text, Action onClick, string? help = null)
    {
        var b = OpUI.Plain(OpUI.H(4, OpUI.I(icon, 11, AppTheme.PrimaryBrush), OpUI.T(text, "Footnote", AppTheme.PrimaryBrush)),
                           onClick, help);
        b.Margin = new Thickness(0, 0, 10, 0);
        return b;
    }

    /// <summary>
    /// Times under an hour drop the hour field. For example, 75 s shows as "1:15", and 3 725 s
    /// shows as "1:02:05".
    /// </summary>
    public static string Clock(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
}
