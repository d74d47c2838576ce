/*
 * Shows a chat photo or sticker as a thumbnail you can click, with its box sized before loading
 * from the dimensions in the message, or 220×160 without them. On Loaded it fetches the bytes,
 * decodes them at 560 px wide and puts the picture in place of the placeholder icon. If decoding
 * fails it shows a note with open and save buttons and lets the box size itself. If the fetch
 * throws, it logs the error, shows it in the tooltip and allows a later Loaded to retry. A click
 * or keyboard activation opens ImageViewerWindow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Core.Conversations;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Features.Operator;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Conversations;

/// <summary>
/// Una foto o un sticker del chat: se carga y se ve en la burbuja; al hacer clic se
/// abre a tamaño completo.
/// </summary>
internal sealed class ImageAttachmentView : ActionBorder
{
    private readonly ChatAttachment _a;
    /// <summary>
    /// Set at the start of Load so repeated Loaded events don't fetch twice, and reset when the
    /// fetch fails.
    /// </summary>
    private bool _loaded;

    public ImageAttachmentView(ChatAttachment a)
    {
        _a = a;
        ControlType = System.Windows.Automation.Peers.AutomationControlType.Button;

        var width = 220.0;
        var height = 160.0;
        if (a.Width is > 0 && a.Height is > 0)
        {
            // El tamaño que trae el mensaje, reducido al hueco que doy: si no llegara, la foto salta
            // cuando se termina de cargar y "empuja" la parte de abajo de la lista.
            var scale = System.Math.Min(280d / a.Width.Value, 220d / a.Height.Value);
            // A 1080×1920 photo gives scale min(0.259, 0.1146) = 0.1146 and a 124×220 box. Min(1,
            // scale) never enlarges, so a 40×30 sticker stays 40 tall and is widened to the 60
            // floor.
            width = System.Math.Max(60, a.Width.Value * System.Math.Min(1, scale));
            height = System.Math.Max(40, a.Height.Value * System.Math.Min(1, scale));
        }

        Width = width;
        Height = height;
        CornerRadius = new CornerRadius(8);
        Background = AppTheme.Brush(Colors.Black, .05);
        Margin = new Thickness(0, 2, 0, 4);
        HorizontalAlignment = HorizontalAlignment.Left;
        Cursor = System.Windows.Input.Cursors.Hand;
        ClipToBounds = true;
        Child = new Grid
        {
            Children =
            {
                new SfIcon { Symbol = "photo", FontSize = 26, Foreground = AppTheme.TextTertiaryBrush,
                             HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            }
        };
        ToolTip = a.Name + " · " + a.SizeText + " — clic para verla en grande";
        KeyboardActivation.Make(this, () => ImageViewerWindow.Open(_a),
            AttachmentViews.KindName(a) + " " + a.Name + ". Intro la abre en grande");

        MouseLeftButtonUp += (_, _) => ImageViewerWindow.Open(_a);
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            var bytes = await AttachmentsService.Shared.Bytes(_a, true);
            // Decoding at 560 px wide instead of full size saves memory, and Decode returns null
            // on any decode error.
            var image = AttachmentViews.Decode(bytes, decodeWidth: 560);
            if (image is null)
            {
                Child = OpUI.Box(OpUI.V(4,
                    OpUI.T("Esta foto no se puede mostrar aquí", "Footnote", AppTheme.TextSecondaryBrush),
                    OpUI.H(0,
                        AttachmentViews.SmallButton("arrow.up.forward.square", "Abrir", () => AttachmentViews.OpenExternally(_a)),
                        AttachmentViews.SmallButton("square.and.arrow.down", "Guardar…", () => AttachmentViews.SaveAs(_a)))),
                    null, 0, new Thickness(10, 8, 10, 8));
                // NaN means Auto in WPF, so the box shrinks or grows to fit the note instead of
                // keeping the photo's size.
                Height = double.NaN;
                Width = double.NaN;
                return;
            }

            // UniformToFill fills the fixed box, and ClipToBounds crops whatever overflows.
            Child = new Image
            {
                Source = image,
                Stretch = Stretch.UniformToFill
            };
        }
        catch (Exception e)
        {
            // Reset so the next Loaded tries the download again.
            _loaded = false;
            ActivityLogManager.Shared.Log($"No se pudo cargar la foto {_a.Id}: {e.Message}", LogLevel.Warning, "CHAT");
            ToolTip = "No se pudo cargar: " + APIError.Friendly(e);
        }
    }
}
