using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Models;

namespace MideVio.Core.Extensions;

/// <summary>
/// Mapeo teléfono → nombre para mostrar escuchas y llamadas con el nombre del contacto en
/// lugar del número. Primero los contactos del usuario, y sólo rellena huecos con la
/// agenda de Windows cuando el usuario la ha compartido con esta app.
///
/// Coincidencia por número normalizado (dígitos, y los 9 últimos si supera esa longitud)
/// para que "+34 600 00 00 00" y "600000000" casen.
/// </summary>
public sealed partial class ContactMatcher : ObservableObject
{
    /// <summary>
    /// Single shared instance, so every ViewModel sees the same name map.
    /// </summary>
    public static ContactMatcher Shared { get; } = new();
    private ContactMatcher() { }

    /// <summary>Teléfono normalizado → nombre. ObservableProperty para que los ViewModels la escuchen.</summary>
    [ObservableProperty] private IReadOnlyDictionary<string, string> _resolvedNames = new Dictionary<string, string>();

    private List<Contact> _appContacts = [];
    private List<(string Name, List<string> Phones)> _deviceContacts = [];

    /// <summary>Nombre para un teléfono, o null si no hay coincidencia o el nombre está vacío.</summary>
    public string? ResolvedName(string phone)
    {
        if (string.IsNullOrEmpty(phone)) return null;
        // Names are checked for emptiness here as well, because the map is public and can be
        // replaced.
        return ResolvedNames.TryGetValue(Normalize(phone), out var name) && name.Length > 0 ? name : null;
    }

    /// <summary>
    /// Recarga la agenda del dispositivo y recalcula el mapa. Limitada a una vez cada 60 s:
    /// llega en cada refresh de escuchas y no merece abrir el <c>ContactStore</c> tan a menudo.
    /// </summary>
    public async Task RefreshIfNeeded(List<Contact> appContacts)
    {
        var now = DateTime.Now;
        // The first call always loads because _lastRefresh starts as null; inside the 60 s window
        // the new appContacts are ignored too.
        if (_lastRefresh is { } last && (now - last).TotalSeconds < 60) return;
        _appContacts = appContacts;
        await LoadDeviceContacts();
        BuildLookup();
        // Set only after the load finishes; if it throws, the next call tries again.
        _lastRefresh = now;
    }

    private DateTime? _lastRefresh;

    /// <summary>
    /// Todos los contactos conocidos como filas (nombre, teléfono, origen) para un selector
    /// tipo "para" — con o sin la agenda de Windows compartida, lo que haya.
    /// </summary>
    public List<(string Name, string Phone, string Source)> Directory()
    {
        return [
            .. _appContacts
                .Where(c => c.FullName.Length > 0 && c.PrimaryPhone is not null)
                .Select(c => (c.FullName, c.PrimaryPhone!, "Contacto")),
            .. _deviceContacts
                .Where(d => d.Phones.Count > 0)
                .Select(d => (d.Name, d.Phones[0], "Agenda de Windows")),
        ];
    }

    /// <summary>Actualiza los contactos de la app y refresca el mapa (los números nuevos resuelven al instante).</summary>
    public void UpdateAppContacts(List<Contact> contacts)
    {
        _appContacts = contacts;
        BuildLookup();
    }

    private async Task LoadDeviceContacts()
    {
        var list = await DeviceContactsProvider.LoadAsync();
        // If the address book is unavailable, the contacts from the last successful load are kept.
        if (list is null) return;
        _deviceContacts = list
            .Where(c => c.FullName.Length > 0 && c.Phones.Count > 0)
            .Select(c => (c.FullName, c.Phones.Select(p => p.Number).ToList()))
            .ToList();
    }

    private void BuildLookup()
    {
        // Los contactos propios van primero; la agenda compartida sólo rellena los números
        // que todavía no tienen nombre.
        var map = new Dictionary<string, string>();
        // Within app contacts a later contact overwrites an earlier one on the same number, and
        // the mobile, work, home order decides which phone key is assigned last.
        foreach (var c in _appContacts)
        {
            var name = c.FullName;
            if (name.Length == 0) continue;
            foreach (var phone in new[] { c.PhoneMobile, c.PhoneWork, c.PhoneHome })
            {
                if (phone is null) continue;
                var key = Normalize(phone);
                if (key.Length > 0) map[key] = name;
            }
        }
        foreach (var d in _deviceContacts)
        {
            var name = d.Name;
            foreach (var phone in d.Phones)
            {
                var key = Normalize(phone);
                // Address-book entries never replace an app contact's name, and the first
                // address-book entry wins.
                if (key.Length > 0 && !map.ContainsKey(key)) map[key] = name;
            }
        }
        // Replaces the whole dictionary rather than editing it, so observers get a change
        // notification and readers never see a half-built map.
        ResolvedNames = map;
    }

    // Quita el código de país si el número es más largo que 9 dígitos: "600000000" y
    // "+34600000000" del mismo titular coinciden igualmente.
    public static string Normalize(string phone)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // "+34 600 00 00 00" gives "34600000000" and then "600000000"; numbers of 9 digits or
        // fewer stay whole.
        return digits.Length > 9 ? digits[^9..] : digits;
    }
}
