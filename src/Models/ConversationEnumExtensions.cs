/*
 * Maps conversation channel and status values to Spanish labels, icon names and theme colors for
 * display. Every switch ends in a discard arm, so a value without its own arm, including an
 * unnamed integer cast to the enum, gets the fallback label, icon or color instead of throwing.
 */
using System.Windows.Media;
using MideVio.Theme;

namespace MideVio.Models;

/// <summary>Display + lookup helpers for the conversation enums (channel + status).</summary>
public static class ConversationEnumExtensions
{
    /// <summary>
    /// Any channel other than the three listed, such as an unknown value, is shown as Web.
    /// </summary>
    public static string Title(this ConversationChannel c) => c switch
    {
        ConversationChannel.WhatsApp => "WhatsApp",
        ConversationChannel.Voice => "Llamadas",
        ConversationChannel.Sms => "SMS",
        _ => "Web"
    };

    public static string Icon(this ConversationChannel c) => c switch
    {
        ConversationChannel.WhatsApp => "message.fill",
        ConversationChannel.Voice => "phone.fill",
        ConversationChannel.Sms => "text.bubble",
        _ => "globe"
    };

    public static Color Color(this ConversationChannel c) => c switch
    {
        ConversationChannel.WhatsApp => AppTheme.WhatsappColor,
        ConversationChannel.Voice => AppTheme.CallColor,
        ConversationChannel.Sms => AppTheme.Info,
        _ => AppTheme.ChatColor
    };

    /// <summary>
    /// The status fallback label is Activa, which pairs with the Success color in Color below.
    /// </summary>
    public static string Title(this ConversationStatus s) => s switch
    {
        ConversationStatus.Ai => "IA",
        ConversationStatus.Waiting => "En espera",
        ConversationStatus.PendingHuman => "Pide una persona",
        ConversationStatus.Closed => "Cerrada",
        _ => "Activa"
    };

    public static Color Color(this ConversationStatus s) => s switch
    {
        ConversationStatus.Ai => AppTheme.Info,
        ConversationStatus.Waiting => AppTheme.Warning,
        ConversationStatus.PendingHuman => AppTheme.AccentOrange,
        ConversationStatus.Closed => AppTheme.TextTertiary,
        _ => AppTheme.Success
    };
}
