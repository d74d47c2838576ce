namespace MideVio.Navigation;

public enum AppSection { Switchboard, Conversations, Calls, Contacts, Settings }

/// <summary>
/// Sidebar entries; Settings is selected by the Ctrl+, shortcut.
/// </summary>
public enum SidebarItem
{
    Panel, Parked, Queues, Conversations, Calls, Contacts, History, ActivityLog, Settings
}
