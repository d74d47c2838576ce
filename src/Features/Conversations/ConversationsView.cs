using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MideVio.Components;
using MideVio.Core.Conversations;
using MideVio.Features.Operator;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Conversations;

/// <summary>
/// Conversaciones: pestañas por canal con sus no leídas y el cambio abiertas/cerradas, la lista,
/// y la conversación abierta con sus mensajes y adjuntos, el compositor (traducción, adjuntar)
/// y las acciones (tomar, transferir, pasar a la IA, cerrar).
/// </summary>
public sealed class ConversationsView : UserControl
{
    private static readonly ConversationChannel[] Channels =
        [ConversationChannel.WhatsApp, ConversationChannel.WebChat, ConversationChannel.Sms, ConversationChannel.Voice];

    private readonly ConversationsService _service = ConversationsService.Shared;
    private readonly AttachmentsService _attachments = AttachmentsService.Shared;
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(4) };

    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 12, 12, 6) };
    private readonly ToggleButton _closed = new() { Content = "Cerradas", Margin = new Thickness(12, 0, 12, 8), HorizontalAlignment = HorizontalAlignment.Left };
    private readonly StackPanel _list = new();
    private readonly DockPanel _header = new() { Margin = new Thickness(16, 12, 16, 8) };
    private readonly StackPanel _messagesPanel = new() { Margin = new Thickness(16, 8, 16, 8) };
    private readonly ScrollViewer _messagesScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _input = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _translation = new() { Width = 150, Margin = new Thickness(8, 0, 0, 0) };
    private readonly TextBlock _composerNote = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 6, 16, 0), Foreground = AppTheme.TextSecondaryBrush };
    private readonly DockPanel _composer = new() { Margin = new Thickness(16, 8, 16, 12) };
    private readonly Grid _detail = new();
    private readonly EmptyStateView _empty = new() { Icon = "bubble.left.and.bubble.right", Title = "Elige una conversación", Subtitle = "Sus mensajes aparecen aquí." };

    private ConversationChannel _channel = ConversationChannel.WhatsApp;
    private Conversation? _open;
    private List<ChatMessage> _messages = [];

    public ConversationsView()
    {
        _input.Style = OpUI.S("RoundedTextBox");
        Mac.SetPlaceholder(_input, "Escribe un mensaje…");
        // Preview: with AcceptsReturn the TextBox handles Enter itself before KeyDown.
        _input.PreviewKeyDown += (_, e) =>
        {
            // Intro envía; Mayús+Intro salta de línea.
            if (e.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift) { e.Handled = true; Send(); }
        };
        _translation.Style = OpUI.S("MacPopupButton");
        _translation.ItemsSource = new[]
        {
            new Settings.Ui.Opt("Sin traducción", ChatTranslationMode.Off),
            new Settings.Ui.Opt("Traducir lo recibido", ChatTranslationMode.Read),
            new Settings.Ui.Opt("Traducir en los dos sentidos", ChatTranslationMode.Bidirectional),
        };
        _translation.DisplayMemberPath = "Label";
        _translation.SelectedValuePath = "Value";
        _translation.SelectedValue = ChatTranslationMode.Read;
        _translation.SelectionChanged += (_, _) => RenderMessages();
        _closed.Style = OpUI.S("MacSwitch");
        _closed.Checked += (_, _) => ChannelChanged();
        _closed.Unchecked += (_, _) => ChannelChanged();

        var attach = OpUI.Plain(OpUI.I("paperclip", 16, AppTheme.TextSecondaryBrush), Attach, "Adjuntar un archivo");
        attach.Margin = new Thickness(0, 0, 8, 0);
        var send = Settings.Ui.MacButton("Enviar", Send, prominent: true);
        send.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(attach, Dock.Left);
        DockPanel.SetDock(send, Dock.Right);
        DockPanel.SetDock(_translation, Dock.Right);
        _composer.Children.Add(attach);
        _composer.Children.Add(send);
        _composer.Children.Add(_translation);
        _composer.Children.Add(_input);

        var left = new DockPanel { Width = 320, Background = AppTheme.SurfaceBrush };
        var tabsArea = new StackPanel { Children = { _tabs, _closed } };
        DockPanel.SetDock(tabsArea, Dock.Top);
        left.Children.Add(tabsArea);
        left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var chat = new DockPanel();
        var bottom = new StackPanel { Children = { _composerNote, _composer } };
        DockPanel.SetDock(_header, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        chat.Children.Add(_header);
        chat.Children.Add(bottom);
        _messagesScroll.Content = _messagesPanel;
        chat.Children.Add(_messagesScroll);
        _detail.Children.Add(chat);
        _detail.Children.Add(_empty);

        var root = new DockPanel { Background = AppTheme.BackgroundBrush };
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        root.Children.Add(new Border { Width = 1, Background = AppTheme.DividerBrush });
        root.Children.Add(_detail);
        Content = root;

        _poll.Tick += async (_, _) => { if (_open is { } c) await Poll(c.Id); };
        Loaded += (_, _) =>
        {
            _service.Updated += RenderList;
            _service.Start();
            _service.SetVisible(true);
            ChannelChanged();
            _poll.Start();
        };
        Unloaded += (_, _) =>
        {
            _service.Updated -= RenderList;
            _service.SetVisible(false);
            _poll.Stop();
            AttachmentPlayer.StopAll();   // its audio view is gone with the view
        };
        RenderDetail();
    }

    private ChatTranslationMode TranslationMode => _translation.SelectedValue as ChatTranslationMode? ?? ChatTranslationMode.Off;

    private void ChannelChanged()
    {
        _service.Watch(_channel, _closed.IsChecked == true);
        RenderList();
    }

    // ── Lista ────────────────────────────────────────────────────────

    private void RenderList()
    {
        _tabs.Children.Clear();
        foreach (var ch in Channels)
        {
            var unread = _service.Unread(ch);
            var selected = ch == _channel;
            var fg = selected ? AppTheme.WhiteBrush : AppTheme.TextPrimaryBrush;
            var tab = OpUI.Plain(OpUI.Box(OpUI.H(5, OpUI.I(ch.Icon(), 12, fg), OpUI.T(ch.Title(), "Footnote", fg),
                    unread > 0 ? OpUI.Box(OpUI.T($"{unread}", "Caption2", AppTheme.WhiteBrush), AppTheme.ErrorBrush, 100, new Thickness(6, 0, 6, 0)) : null),
                    selected ? AppTheme.Brush(ch.Color()) : AppTheme.SurfaceSecondaryBrush, 100, new Thickness(10, 5, 10, 5)),
                () => { _channel = ch; ChannelChanged(); }, unread > 0 ? $"{ch.Title()}: {unread} sin leer" : ch.Title());
            tab.Margin = new Thickness(0, 0, 6, 0);
            _tabs.Children.Add(tab);
        }

        var closed = _closed.IsChecked == true;
        var items = _service.Conversations
            .Where(c => c.Channel == _channel && (c.Status == ConversationStatus.Closed) == closed)
            .OrderByDescending(c => c.SortTime).ToList();
        _list.Children.Clear();
        if (items.Count == 0)
            _list.Children.Add(OpUI.T(_service.HasLoadedOnce ? "No hay conversaciones." : "Cargando…", "Callout",
                AppTheme.TextSecondaryBrush));
        foreach (var c in items) _list.Children.Add(Row(c));
        if (_open is { } open && _service.Find(open.Id) is { } fresh && fresh != open) { _open = fresh; RenderDetail(); }
    }

    private FrameworkElement Row(Conversation c)
    {
        var selected = _open?.Id == c.Id;
        var title = OpUI.T(c.DisplayName, "BodyMedium");
        var preview = OpUI.ET(c.LastMessagePreview ?? "", "Caption1", AppTheme.TextSecondaryBrush);
        preview.TextTrimming = TextTrimming.CharacterEllipsis;
        var right = OpUI.V(3, OpUI.T(c.SortTime == DateTime.MinValue ? "" : c.SortTime.ToString("HH:mm"), "Caption2", AppTheme.TextTertiaryBrush),
            c.UnreadCount > 0 ? OpUI.Box(OpUI.T($"{c.UnreadCount}", "Caption2", AppTheme.WhiteBrush), AppTheme.PrimaryBrush, 100, new Thickness(6, 0, 6, 0)) : null);
        var row = OpUI.Row(8, [OpUI.Dot(8, AppTheme.Brush(c.StatusColor)), OpUI.V(2, title, preview)], right);
        var button = OpUI.Plain(OpUI.Box(row, selected ? AppTheme.Brush(AppTheme.Primary, 0.1) : null, 8, new Thickness(12, 8, 12, 8)),
            () => Open(c), $"{c.DisplayName} · {c.StatusTitle}");
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    // ── Conversación abierta ─────────────────────────────────────────

    private async void Open(Conversation c)
    {
        _open = c;
        _messages = _service.CachedMessages(c.Id);
        RenderList();
        RenderDetail();
        try
        {
            var (conv, messages) = await _service.OpenConversation(c.Id);
            if (_open?.Id != c.Id) return;
            _open = conv ?? c;
            _messages = messages;
            await _attachments.Refresh(c.Id);
        }
        catch (Exception e) { Notices.Error($"No se pudo abrir la conversación: {e.Message}"); }
        if (_open?.Id == c.Id) RenderDetail();
    }

    private async Task Poll(int id)
    {
        try
        {
            var messages = await _service.PollMessages(id);
            var attachmentsChanged = await _attachments.Refresh(id);
            // Past 500 messages the count stays put, so the newest message is compared too.
            if (_open?.Id != id || (messages.Count == _messages.Count && messages.LastOrDefault()?.Id == _messages.LastOrDefault()?.Id && !attachmentsChanged)) return;
            _messages = messages;
            RenderMessages();
        }
        catch { /* el siguiente sondeo lo intenta de nuevo */ }
    }

    private void RenderDetail()
    {
        var conv = _open;
        _empty.Visibility = conv == null ? Visibility.Visible : Visibility.Collapsed;
        _detail.Children[0].Visibility = conv == null ? Visibility.Collapsed : Visibility.Visible;
        if (conv == null) return;

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        if (!conv.IsReadOnly)
        {
            actions.Children.Add(Action("hand.raised.fill", "Tomar", () => _service.Take(conv.Id), "Conversación tomada"));
            actions.Children.Add(OpUI.MenuButton(OpUI.H(4, OpUI.I("arrow.uturn.right", 12, AppTheme.PrimaryBrush), OpUI.T("Transferir", "Footnote", AppTheme.PrimaryBrush)),
                TransferMenu, "Transferir a otro agente"));
            actions.Children.Add(Action("sparkles", "Pasar a la IA", () => _service.TransferToAi(conv.Id), "Conversación pasada a la IA"));
            actions.Children.Add(Action("xmark.circle", "Cerrar", () => _service.Close(conv.Id), "Conversación cerrada"));
        }
        _header.Children.Clear();
        DockPanel.SetDock(actions, Dock.Right);
        _header.Children.Add(actions);
        _header.Children.Add(OpUI.V(2, OpUI.T(conv.DisplayName, "Title3"),
            OpUI.T($"{conv.Channel.Title()} · {conv.StatusTitle}{(conv.OperatorName is { } op ? $" · {op}" : "")}", "Caption1", AppTheme.TextSecondaryBrush)));

        // Voz y cerradas son de solo lectura; en WhatsApp, con la ventana de 24 h cerrada no se
        // puede escribir texto libre.
        var windowClosed = conv.Channel == ConversationChannel.WhatsApp && _service.WindowClosed(conv.Id) == true;
        _composer.Visibility = conv.IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
        _composer.IsEnabled = !windowClosed;
        _composerNote.Text = conv.IsReadOnly
            ? (conv.Channel == ConversationChannel.Voice ? "Transcripción de una llamada: no admite respuesta." : "Conversación cerrada.")
            : windowClosed ? "Han pasado más de 24 h desde el último mensaje del cliente: WhatsApp no deja escribirle hasta que vuelva a hacerlo." : "";
        _composerNote.Visibility = _composerNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderMessages();
    }

    private Button Action(string icon, string title, Func<Task> run, string done) =>
        AttachmentViews.SmallButton(icon, title, async () =>
        {
            if (_open is not { } conv) return;
            try { await run(); Notices.Success(done); }
            catch (Exception e) { Notices.Error($"No se pudo: {e.Message}"); }
            await _service.Refresh();
            await Reopen(conv.Id);
        });

    // A full sync drops a chat that left the open list (Cerrar), so the open one is read again
    // (OpenConversation also stores it) and shown as it now is: a closed one read-only.
    private async Task Reopen(int id)
    {
        try
        {
            var (fresh, messages) = await _service.OpenConversation(id);
            if (fresh == null || _open?.Id != id) return;
            _open = fresh;
            _messages = messages;
            RenderDetail();
        }
        catch { /* la ficha sigue como estaba */ }
    }

    private ContextMenu TransferMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(OpUI.Disabled("Cargando agentes…"));
        _ = Fill();
        return menu;

        async Task Fill()
        {
            try
            {
                var agents = await _service.Agents();
                menu.Items.Clear();
                foreach (var a in agents)
                    menu.Items.Add(OpUI.MI(a.DisplayName, "person.fill", async () =>
                    {
                        if (_open is not { } conv) return;
                        try { await _service.Transfer(conv.Id, a.Id); Notices.Success($"Transferida a {a.DisplayName}"); }
                        catch (Exception e) { Notices.Error($"No se pudo transferir: {e.Message}"); }
                        await _service.Refresh();
                        await Reopen(conv.Id);
                    }));
                if (agents.Count == 0) menu.Items.Add(OpUI.Disabled("No hay agentes disponibles"));
            }
            catch (Exception e) { menu.Items.Clear(); menu.Items.Add(OpUI.Disabled($"Error: {e.Message}")); }
        }
    }

    private void RenderMessages()
    {
        AttachmentPlayer.StopAll();   // the audio views are rebuilt: none may play on without its control
        _messagesPanel.Children.Clear();
        if (_open is not { } conv) return;
        var translate = TranslationMode != ChatTranslationMode.Off;
        foreach (var m in _messages)
        {
            if (m.IsSystem)
            {
                _messagesPanel.Children.Add(new TextBlock
                {
                    Text = m.Body, Style = OpUI.S("Caption1"), Foreground = AppTheme.TextSecondaryBrush,
                    HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6),
                });
                continue;
            }
            var bubble = new StackPanel();
            if (!m.IsOutbound && m.SenderName is { Length: > 0 } sender)
                bubble.Children.Add(OpUI.T(sender, "Caption2", AppTheme.TextSecondaryBrush));
            if (!string.IsNullOrEmpty(m.Body))
            {
                var body = OpUI.ET(m.Body, "Body", m.IsOutbound ? AppTheme.WhiteBrush : AppTheme.TextPrimaryBrush);
                body.TextWrapping = TextWrapping.Wrap;
                bubble.Children.Add(body);
            }
            if (translate && m.Translation is { } t)
            {
                var tr = OpUI.T(t, "Footnote", m.IsOutbound ? AppTheme.Brush(AppTheme.Surface, 0.8) : AppTheme.TextSecondaryBrush);
                tr.TextWrapping = TextWrapping.Wrap;
                tr.FontStyle = FontStyles.Italic;
                bubble.Children.Add(tr);
            }
            foreach (var a in _attachments.For(conv.Id, m.Id)) bubble.Children.Add(AttachmentViews.Create(a));
            bubble.Children.Add(OpUI.T($"{m.CreatedAt:HH:mm}{(m.IsOutbound && m.DeliveryStatus is { } d ? $" · {d}" : "")}", "Caption2",
                m.IsOutbound ? AppTheme.Brush(AppTheme.Surface, 0.7) : AppTheme.TextTertiaryBrush));
            var box = OpUI.Box(bubble, m.IsOutbound ? AppTheme.PrimaryBrush : AppTheme.SurfaceBrush, 12, new Thickness(12, 8, 12, 8));
            box.MaxWidth = 520;
            box.Margin = new Thickness(0, 4, 0, 4);
            box.HorizontalAlignment = m.IsOutbound ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            _messagesPanel.Children.Add(box);
        }
        if (_attachments.HasPending(conv.Id))
            _messagesPanel.Children.Add(OpUI.T("Hay adjuntos descargándose…", "Caption1", AppTheme.TextSecondaryBrush));
        _messagesScroll.ScrollToEnd();
    }

    // ── Compositor ───────────────────────────────────────────────────

    private async void Send()
    {
        var text = _input.Text.Trim();
        if (_open is not { } conv || text.Length == 0) return;
        _input.Text = "";
        try
        {
            await _service.SendText(conv.Id, text, TranslationMode == ChatTranslationMode.Bidirectional,
                conv.CustomerLanguage ?? conv.DetectedLanguage);
            await Poll(conv.Id);
        }
        catch (Exception e)
        {
            _input.Text = text;
            Notices.Error($"No se pudo enviar: {e.Message}");
        }
    }

    private async void Attach()
    {
        if (_open is not { } conv) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = AttachmentsService.OpenFileFilter };
        if (dialog.ShowDialog() != true) return;
        var bytes = await File.ReadAllBytesAsync(dialog.FileName);
        var name = Path.GetFileName(dialog.FileName);
        if (conv.Channel == ConversationChannel.WhatsApp && AttachmentsService.WhatsAppProblem(name, bytes) is { } problem)
        {
            Notices.Error(problem);
            return;
        }
        try
        {
            var caption = _input.Text.Trim();
            await _attachments.Upload(conv.Id, name, bytes, caption, Guid.NewGuid(), null);
            _input.Text = "";
            Notices.Success($"{name} enviado");
            await Poll(conv.Id);
            RenderMessages();
        }
        catch (Exception e) { Notices.Error($"No se pudo enviar {name}: {e.Message}"); }
    }
}
