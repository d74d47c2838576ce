/*
 * Tests how ContactsViewModel searches and groups a fixed set of app contacts. A query matches,
 * regardless of case, a name, company, email or phone number. Device contacts are searched through
 * their own filtered list. Contacts are grouped under the first letter of their first name.
 */
using System.Linq;
using MideVio.Core.Extensions;
using MideVio.Features.Contacts;
using MideVio.Models;
using Xunit;

namespace MideVio.Tests;

public class ContactsTests
{
    private static ContactsViewModel Model() => new()
    {
        Contacts =
        [
            new Contact { Id = 1, FirstName = "Ana", LastName = "López", Company = "Fibras Norte", PhoneMobile = "600111222" },
            new Contact { Id = 2, FirstName = "alberto", Company = "Olivo SL", PhoneWork = "+34 911 000 333" },
            new Contact { Id = 3, FirstName = "Bea", Email = "bea@correo.example", PhoneHome = "955444555" },
            new Contact { Id = 4, FirstName = "", LastName = "Sin nombre" },
        ],
    };

    [Fact]
    public void SearchMatchesNameCompanyAndNumber()
    {
        var vm = Model();
        vm.SearchQuery = "lópez";
        Assert.Equal([1], vm.FilteredContacts.Select(c => c.Id));
        vm.SearchQuery = "OLIVO";
        Assert.Equal([2], vm.FilteredContacts.Select(c => c.Id));
        // Spaces in the query are kept, and "911 000" is found inside "+34 911 000 333".
        vm.SearchQuery = "911 000";
        Assert.Equal([2], vm.FilteredContacts.Select(c => c.Id));
        vm.SearchQuery = "correo";
        Assert.Equal([3], vm.FilteredContacts.Select(c => c.Id));

        vm.DeviceContacts = [new DeviceContact("d1", "Carmen", "Vidal", null, [("móvil", "644 777 888")], null)];
        vm.SearchQuery = "777";
        Assert.Equal("Carmen Vidal", Assert.Single(vm.FilteredDeviceContacts).FullName);
    }

    [Fact]
    public void GroupsUnderTheInitial()
    {
        var groups = Model().GroupedContacts;
        // Contact 4 has an empty first name, so it lands under "#" rather than "S" from its last
        // name, and "#" comes ahead of the letters.
        Assert.Equal(["#", "A", "B"], groups.Select(g => g.Letter));
        // Ana and the lowercase alberto share "A"; Order() is used because the order within a
        // group isn't fixed here.
        Assert.Equal([1, 2], groups[1].Items.Select(c => c.Id).Order());
    }
}
