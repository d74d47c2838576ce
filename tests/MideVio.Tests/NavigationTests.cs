/*
 * Checks that the sections' tabs list every sidebar destination exactly once, that each tab maps
 * back to the section listing it, and that AllCases holds every AppSection.
 */
using System.Linq;
using MideVio.Navigation;
using Xunit;

namespace MideVio.Tests;

public class NavigationTests
{
    [Fact]
    public void EveryDestinationIsATabOfTheSectionItBelongsTo()
    {
        var listed = AppSectionExtensions.AllCases.SelectMany(s => s.Tabs().Select(t => (Section: s, Tab: t))).ToList();
        Assert.Equal(Enum.GetValues<SidebarItem>().Order(), listed.Select(l => l.Tab).Order());
        Assert.All(listed, l => Assert.Equal(l.Section, l.Tab.Section()));
        Assert.Equal(Enum.GetValues<AppSection>().Order(), AppSectionExtensions.AllCases.Order());
    }
}
