namespace MideVio.Core.Extensions;

public sealed record DeviceContact(
    string? Id,
    string FirstName,
    string LastName,
    string? Company,
    List<(string Kind, string Number)> Phones,
    string? Email)
{
    /// <summary>
    /// Empty parts are left out, so no stray spaces appear when one of the names is missing.
    /// </summary>
    public string FullName => string.Join(" ", new[] { FirstName, LastName }.Where(s => s.Length > 0));
    public string Initials =>
        (FirstName.Length > 0 ? FirstName[..1].ToUpperInvariant() : "") + (LastName.Length > 0 ? LastName[..1].ToUpperInvariant() : "");
    public string? PrimaryPhone => Phones.Count > 0 ? Phones[0].Number : null;
}

/// <summary>
/// Lee la agenda del dispositivo vía <c>ContactStore</c>.
///
/// Requiere la capability "contacts" en el manifest del paquete; si no se puede abrir la
/// agenda devuelve null.
/// </summary>
public static class DeviceContactsProvider
{
    public static async Task<List<DeviceContact>?> LoadAsync()
    {
        try
        {
            // ReadOnly basta y no desencadena el "access denied" del modo escritura en algunos terminales.
            var store = await Windows.ApplicationModel.Contacts.ContactManager.RequestStoreAsync(Windows.ApplicationModel.Contacts.ContactStoreAccessType.AllContactsReadOnly);
            if (store is null) return null;
            var raw = await store.FindContactsAsync();
            // Sorted by first name using the current culture, ignoring case.
            return [.. raw.Select(c => new DeviceContact(
                    c.Id,
                    c.FirstName ?? "",
                    c.LastName ?? "",
                    c.JobInfo.FirstOrDefault()?.CompanyName is { Length: > 0 } co ? co : null,
                    [.. c.Phones.Select(p => (Label(p.Kind), p.Number))],
                    c.Emails.FirstOrDefault()?.Address))
                .OrderBy(c => c.FirstName, StringComparer.CurrentCultureIgnoreCase)];
        }
        catch
        {
            // Sin capability en el manifest o RequestStoreAsync lanza — null = "no disponible".
            return null;
        }
    }

    private static string Label(Windows.ApplicationModel.Contacts.ContactPhoneKind kind) => kind switch
    {
        Windows.ApplicationModel.Contacts.ContactPhoneKind.Mobile => "móvil",
        Windows.ApplicationModel.Contacts.ContactPhoneKind.Work => "trabajo",
        Windows.ApplicationModel.Contacts.ContactPhoneKind.Home => "casa",
        _ => "otro",
    };
}
