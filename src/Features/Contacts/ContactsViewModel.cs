/*
 * Holds app contacts fetched from the API and contacts read from the device, plus one search query
 * that both lists share. Filtered and letter-grouped views of each list are rebuilt on every read.
 * FetchContacts replaces the app list, sorted by full name, and passes it to
 * ContactMatcher.Shared. FetchDeviceContacts either stores the device list or flags that
 * permission was denied. Both fetches set and clear the same IsLoading flag.
 */
using MideVio.Core.Extensions;
using MideVio.Core.Network;
using MideVio.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MideVio.Features.Contacts;

public sealed partial class ContactsViewModel : ObservableObject
{
    [ObservableProperty]
    private List<Models.Contact> _contacts = new();

    [ObservableProperty]
    private List<DeviceContact> _deviceContacts = new();

    [ObservableProperty]
    private ContactSource _selectedSource;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string _searchQuery = "";

    [ObservableProperty]
    private bool _contactsPermissionDenied;

    private readonly APIClient _api = APIClient.Shared;

    public List<Models.Contact> FilteredContacts
    {
        get
        {
            // An empty query returns the stored list itself. Otherwise name, company and email
            // match case-insensitively, while phone numbers use a plain case-sensitive Contains.
            if (SearchQuery.Length == 0) return Contacts;
            return Contacts.Where(c =>
                Contains(c.FullName, SearchQuery) ||
                Contains(c.Company, SearchQuery) ||
                (c.PhoneMobile ?? "").Contains(SearchQuery) ||
                (c.PhoneWork ?? "").Contains(SearchQuery) ||
                Contains(c.Email, SearchQuery)
            ).ToList();
        }
    }

    /// <summary>
    /// Keys are the uppercased first letter of FirstName, or "#" when it is empty. Ordinal ordering
    /// puts "#" before letters, giving groups such as "#", "A", "B".
    /// </summary>
    public List<(string Letter, List<Models.Contact> Items)> GroupedContacts =>
        FilteredContacts
            .GroupBy(c => c.FirstName.Length > 0 ? c.FirstName.Substring(0, 1).ToUpperInvariant() : "#")
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (g.Key, g.ToList()))
            .ToList();

    // ── Device contacts filtered + grouped ─────────────────────────
    public List<DeviceContact> FilteredDeviceContacts
    {
        get
        {
            if (SearchQuery.Length == 0) return DeviceContacts;
            return DeviceContacts.Where(c =>
                Contains(c.FullName, SearchQuery) ||
                Contains(c.Company, SearchQuery) ||
                c.Phones.Any(p => p.Number.Contains(SearchQuery)) ||
                Contains(c.Email, SearchQuery)
            ).ToList();
        }
    }

    public List<(string Letter, List<DeviceContact> Items)> GroupedDeviceContacts =>
        FilteredDeviceContacts
            .GroupBy(c => c.FirstName.Length > 0 ? c.FirstName.Substring(0, 1).ToUpperInvariant() : "#")
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (g.Key, g.ToList()))
            .ToList();

    /// <summary>
    /// A null field counts as an empty string, so it never matches the non-empty queries that reach
    /// this helper.
    /// </summary>
    private static bool Contains(string? haystack, string needle) =>
        (haystack ?? "").Contains(needle, StringComparison.CurrentCultureIgnoreCase);

    public async Task FetchContacts()
    {
        IsLoading = true;
        Error = null;
        try
        {
            var resp = await _api.Get<APIResponse<List<Models.Contact>>>(
                APIEndpoint.Contacts, null);
            if (resp.Data != null)
            {
                // The ordinal sort places uppercase initials before lowercase ones, and accented
                // initials after "Z".
                Contacts = resp.Data.OrderBy(c => c.FullName, StringComparer.Ordinal).ToList();
                // The same list names callers in the call views.
                ContactMatcher.Shared.UpdateAppContacts(Contacts);
            }
        }
        catch (Exception)
        {
            // On failure Contacts keeps its previous value. A response with null Data also leaves
            // it unchanged, but sets no error.
            Error = "No se pudieron cargar los contactos";
        }
        IsLoading = false;
    }

    public async Task FetchDeviceContacts()
    {
        IsLoading = true;
        var list = await DeviceContactsProvider.LoadAsync();
        // A null result is read as denied permission, and the previous DeviceContacts stay in
        // place.
        if (list == null)
        {
            ContactsPermissionDenied = true;
        }
        else
        {
            ContactsPermissionDenied = false;
            DeviceContacts = list!;
        }
        IsLoading = false;
    }
}
