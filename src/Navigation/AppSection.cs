using System.Windows;
using MideVio.Features.Calls;
using MideVio.Features.Contacts;
using MideVio.Features.Conversations;
using MideVio.Features.Logging;
using MideVio.Features.Operator;
using MideVio.Features.Settings;

namespace MideVio.Navigation;

/// <summary>
/// Navegación por categorías estilo macOS Big Sur: una barra de categorías
/// arriba (Centralita/Conversaciones/Llamadas/Contactos/Ajustes) y, dentro de
/// cada una, los destinos concretos se reparten en un toolbar de pestañas
/// (segmented control).
///
/// SidebarItem es la unidad de contenido intercambiable (Destination) y
/// Section agrupa los que comparten un mismo "segmented control".
/// </summary>
public enum AppSection
{
    Switchboard,
    Conversations,
    Calls,
    Contacts,
    Settings,
}

/// <summary>Destinos concretos de navegación dentro de una categoría; Settings is selected by the Ctrl+, shortcut.</summary>
public enum SidebarItem
{
    Panel,           // Extensiones (Switchboard)
    Queues,          // Colas en tiempo real
    Parked,          // Llamadas aparcadas
    Conversations,
    Calls,           // Teclado (DialpadView)
    Contacts,
    History,         // Historial de llamadas
    Settings,
    ActivityLog,     // Registros de actividad
}

public static class AppSectionExtensions
{
    /// <summary>Orden canónico = orden de la barra de categorías de arriba.</summary>
    public static readonly AppSection[] AllCases =
    {
        AppSection.Switchboard,
        AppSection.Conversations,
        AppSection.Calls,
        AppSection.Contacts,
        AppSection.Settings,
    };

    /// <summary>
    /// The default arm covers Settings and any value added to the enum later.
    /// </summary>
    public static string Title(this AppSection s) => s switch
    {
        AppSection.Switchboard => "Centralita",
        AppSection.Conversations => "Conversaciones",
        AppSection.Calls => "Llamadas",
        AppSection.Contacts => "Contactos",
        _ => "Ajustes",
    };

    public static string Icon(this AppSection s) => s switch
    {
        AppSection.Switchboard => "person.crop.rectangle.stack.fill",
        AppSection.Conversations => "bubble.left.and.bubble.right.fill",
        AppSection.Calls => "phone.fill",
        AppSection.Contacts => "person.2.fill",
        _ => "gearshape.fill",
    };

    /// <summary>
    /// Only the first two categories are limited to operators; Calls, Contacts and Settings are
    /// not.
    /// </summary>
    public static bool IsOperatorOnly(this AppSection s) => s is AppSection.Switchboard or AppSection.Conversations;

    /// <summary>
    /// Las pestañas visibles dentro de cada categoría, en orden. Cada
    /// SidebarItem es exclusivo de una categoría, así que cada item del
    /// segmented control sólo aparece en su propia sección.
    /// </summary>
    public static SidebarItem[] Tabs(this AppSection s) => s switch
    {
        AppSection.Switchboard => new[] { SidebarItem.Panel, SidebarItem.Queues, SidebarItem.Parked },
        AppSection.Conversations => new[] { SidebarItem.Conversations },
        AppSection.Calls => new[] { SidebarItem.Calls, SidebarItem.History },
        AppSection.Contacts => new[] { SidebarItem.Contacts },
        _ => new[] { SidebarItem.Settings, SidebarItem.ActivityLog },
    };

    /// <summary>La categoría a la que pertenece un destino concreto de navegación.</summary>
    public static AppSection Section(this SidebarItem item) => item switch
    {
        SidebarItem.Panel or SidebarItem.Parked or SidebarItem.Queues => AppSection.Switchboard,
        SidebarItem.Conversations => AppSection.Conversations,
        SidebarItem.Calls or SidebarItem.History => AppSection.Calls,
        SidebarItem.Contacts => AppSection.Contacts,
        _ => AppSection.Settings,
    };

    /// <summary>Título corto de cada pestaña (texto del segmento).</summary>
    public static string TabTitle(this SidebarItem item) => item switch
    {
        SidebarItem.Panel => "Extensiones",
        SidebarItem.Parked => "Aparcadas",
        SidebarItem.Queues => "Colas",
        SidebarItem.Conversations => "Conversaciones",
        SidebarItem.Calls => "Teclado",
        SidebarItem.Contacts => "Contactos",
        SidebarItem.History => "Historial",
        SidebarItem.ActivityLog => "Registros",
        _ => "Ajustes",
    };

    /// <summary>Devuelve el UserControl de cada destino.</summary>
    public static FrameworkElement Destination(this SidebarItem item) => item switch
    {
        SidebarItem.Panel => new OperatorPanelView(),
        SidebarItem.Parked => new ParkedCallsView(),
        SidebarItem.Queues => new QueuesView(),
        SidebarItem.Conversations => new ConversationsView(),
        SidebarItem.Calls => new DialpadView(),
        SidebarItem.Contacts => new ContactsView(),
        SidebarItem.History => new CallHistoryView(),
        SidebarItem.ActivityLog => new ActivityLogView(),
        _ => new SettingsView(),
    };
}
