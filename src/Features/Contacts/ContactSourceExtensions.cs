/*
 * Gives each contact source its display label and lists both sources in a fixed order.
 */
namespace MideVio.Features.Contacts;

public static class ContactSourceExtensions
{
    public static string Raw(this ContactSource s) => s == ContactSource.App ? "Centralita" : "PC";
    public static readonly ContactSource[] AllCases = { ContactSource.App, ContactSource.Device };
}
