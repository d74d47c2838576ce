using System;
using System.Windows;

namespace MideVio.Components;

/// <summary>Mensaje breve que el NoticeHost muestra abajo a la derecha y se descarta solo.</summary>
/// <param name="Text">Mensaje.</param>
/// <param name="Kind">Color del avisito (Success/Error/Info).</param>
/// <param name="ActionLabel">
/// Enlace de acción opcional (p. ej. «Deshacer»). Le da tiempo a leerlo y pulsarlo sin obligar a repetir la operación.
/// </param>
/// <param name="Action">Acción al pulsar el enlace; descarta el aviso.</param>
public sealed record Notice(string Text, NoticeKind Kind, string? ActionLabel = null, Action? Action = null);

/// <summary>
/// Bus de avisos de la app: las vistas y controles (sin una referencia compartida al NoticeHost) publican con
/// <see cref="Show"/>/<see cref="Success"/>/<see cref="Error"/> y el <see cref="NoticeHost"/> los pinta.
/// Publica en el dispatcher principal para poder llamarse desde cualquier hilo de trabajo.
/// </summary>
public static class Notices
{
    /// <summary>
    /// Subscribers run on the UI thread, since raising always goes through the dispatcher.
    /// </summary>
    public static event Action<Notice>? Posted;

    /// <summary>
    /// Raised on the main dispatcher so it can be called from any thread; if there is no current
    /// Application, the notice is dropped silently.
    /// </summary>
    public static void Show(string text, NoticeKind kind = NoticeKind.Info, string? actionLabel = null, Action? action = null)
        => Application.Current?.Dispatcher.BeginInvoke(() => Posted?.Invoke(new Notice(text, kind, actionLabel, action)));

    public static void Error(string text) => Show(text, NoticeKind.Error);

    public static void Success(string text, string? actionLabel = null, Action? action = null)
        => Show(text, NoticeKind.Success, actionLabel, action);
}
