using Linphone;
using Microsoft.Toolkit.Uwp.Notifications;
using MideVio.App;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Timers;

namespace MideVio.Core.SIP;

/// <summary>
/// Sin CallKit: el aviso de llamada entrante sale como notificación toast de Windows.
/// No existe en Windows una "pantalla de llamada entrante" de fábrica; un toast con
/// botones Contestar / Rechazar es el patrón estándar.
/// </summary>
public sealed class CallManager
{
    /// <summary>
    /// Single shared instance; the constructor is private so the activation handler is registered
    /// only once.
    /// </summary>
    public static CallManager Shared { get; } = new();

    const string IncomingTag = "incoming_call";
    readonly ActivityLogManager _log = ActivityLogManager.Shared;

    CallManager()
    {
        // Subscribing here means activations are handled from the first use of Shared; toasts
        // clicked before that are not routed.
        SetupNotificationActivation();
        _log.Log("CallManager inicializado", LogLevel.Info, "APP");
    }

    void SetupNotificationActivation()
    {
        try
        {
            // Clic en el toast / botón del toast.
            ToastNotificationManagerCompat.OnActivated += args =>
            {
                // The body click carries action=open and falls to the default branch; a missing
                // action also lands there.
                var parts = ToastArguments.Parse(args.Argument);
                parts.TryGetValue("action", out var action);

                // OnActivated is raised off the UI thread, so SIP calls and window handling are
                // marshalled to the WPF dispatcher; if there is no Application the action is
                // silently dropped.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    switch (action)
                    {
                        case "answer":
                            ActivityLogManager.Shared.Log("Usuario contestó la llamada", LogLevel.Info, "CALL");
                            SIPManager.Shared.AnswerCall();

                            AppShell.ShowMainWindow();
                            break;

                        case "decline":
                            ActivityLogManager.Shared.Log("Usuario rechazó la llamada", LogLevel.Info, "CALL");
                            SIPManager.Shared.RejectCall();
                            break;

                        default:
                            // Clic en el cuerpo: traer la ventana al frente
                            AppShell.ShowMainWindow();
                            break;
                    }
                });
            };
            _log.Log("Permisos notificación: OK", LogLevel.Info, "APP");
        }
        catch (Exception ex)
        {
            _log.Log($"Permisos notificación: error {ex.Message}", LogLevel.Error, "APP");
        }
    }

    // MARK: - Outgoing call

    public void ReportOutgoingCall(string number, string? displayName)
        => _log.Log($"Llamada saliente a {displayName ?? number}", LogLevel.Sent, "CALL");

    public void ReportOutgoingCallStartedConnecting()
        => _log.Log("Llamada saliente: conectando...", LogLevel.Info, "CALL");

    public void ReportOutgoingCallConnected()
        => _log.Log("Llamada saliente: CONECTADA", LogLevel.Received, "CALL");

    // MARK: - Incoming call

    /// <summary>
    /// Notifica una llamada entrante mostrando un toast en el Centro de notificaciones con
    /// botones Contestar / Rechazar. El audio lo toca la notificación (escenario de llamada
    /// entrante con sonido de notificación).
    /// </summary>
    public void ReportIncomingCall(
        string number,
        string? displayName,
        Action<bool> completion)
    {
        _log.Log($"Llamada entrante de {displayName ?? number}", LogLevel.Received, "CALL");

        try
        {
            // The toast body argument "open" keeps a click on the toast itself out of the
            // answer/decline branches.
            var xml = new ToastContentBuilder()
                .AddArgument("action", "open")
                .SetToastScenario(ToastScenario.IncomingCall)
                .AddText("Llamada entrante")
                .AddText(displayName != null ? $"{displayName} ({number})" : number)
                .AddButton(new ToastButton()
                    .SetContent("Contestar")
                    .AddArgument("action", "answer")
                    .SetBackgroundActivation())
                .AddButton(new ToastButton()
                    .SetContent("Rechazar")
                    .AddArgument("action", "decline")
                    .SetBackgroundActivation())
                .AddAudio(new Uri("ms-winsoundevent:Notification.Default"))
                .GetXml();

            // Colorear los botones (verde Contestar, rojo Rechazar)
            ApplyCallButtonStyles(xml);

            // The tag lets DismissIncomingNotification remove this toast later; a second incoming
            // toast with the same tag takes its place.
            var toast = new Windows.UI.Notifications.ToastNotification(xml)
            {
                Tag = IncomingTag,
                ExpirationTime = DateTimeOffset.Now.AddMinutes(2)
            };

            // Si el usuario cierra el aviso sin contestar/rechazar: traer la ventana al frente
            toast.Dismissed += (_, args) =>
            {
                // Only a user close brings the window forward; expiry after two minutes or removal
                // by the app is ignored.
                if (args.Reason != Windows.UI.Notifications.ToastDismissalReason.UserCanceled)
                    return;

                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // Si la llamada sigue pendiente, queda la barra de contestar visible en la ventana:
                    // recordarlo en el log y traer la ventana al frente.
                    if (!SIPManager.Shared.IncomingCallPending) return;
                    _log.Log("Usuario cerró el aviso de entrante: la llamada sigue sonando en la ventana",
                             LogLevel.Info, "CALL");
                    AppShell.ShowMainWindow();
                });
            };

            ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);
            // completion reports only whether the toast was shown, not whether the call was
            // answered.
            completion.Invoke(true);
        }
        catch (Exception ex)
        {
            _log.Log($"Toast error: {ex.Message}", LogLevel.Warning, "CALL");
            completion.Invoke(false);
        }
    }

    /// <summary>
    /// Toast de Windows coloreado: "useButtonStyle" en el toast + hint-buttonStyle en cada
    /// botón según su acción (Success = verde = Contestar, Critical = rojo = Rechazar).
    /// El toolkit no tiene API de "color" por botón, hay que editar el XML.
    /// </summary>
    static void ApplyCallButtonStyles(Windows.Data.Xml.Dom.XmlDocument xml)
    {
        //  Los estilos de botón solo se respetan con useButtonStyle en el toast
        if (xml.SelectSingleNode("/toast") is Windows.Data.Xml.Dom.XmlElement toastElement)
            toastElement.SetAttribute("useButtonStyle", "true");

        // Button elements are matched by their arguments string because the toolkit gives no
        // per-button handle after GetXml.
        var actions = xml.SelectNodes("/toast/actions/action");

        // Copying to a list before editing avoids changing the node list while it is enumerated.
        foreach (Windows.Data.Xml.Dom.IXmlNode node in actions.ToList())
        {
            if (node is not Windows.Data.Xml.Dom.XmlElement element) continue;
            var args = element.GetAttribute("arguments");

            // The arguments are toolkit-encoded key=value pairs, so "action=answer" appears as a
            // substring; buttons with other actions keep the default style.
            if (args.Contains("action=answer"))
                element.SetAttribute("hint-buttonStyle", "Success");
            else if (args.Contains("action=decline"))
                element.SetAttribute("hint-buttonStyle", "Critical");
        }
    }

    public void DismissIncomingNotification()
    {
        // Removing a tag that is no longer in history may throw; that case is ignored because the
        // goal is only that the toast is gone.
        try { ToastNotificationManagerCompat.History.Remove(IncomingTag); }
        catch { /* ya no existía */ }
    }

    /// <summary>
    /// Removes the incoming toast first so a finished call leaves no answer button behind.
    /// </summary>
    public void EndCurrentCall()
    {
        DismissIncomingNotification();
        _log.Log("Llamada finalizada", LogLevel.Info, "CALL");
    }
}
