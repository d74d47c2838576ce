/*
 * Tests local call history and contact matching. The first test registers a call made on this
 * device and resets CallViewModel's static cache by reflection, as a fresh process would. It then
 * expects that call to be read back beside the server records. The second test checks that
 * differently written forms of a number resolve to the same contact.
 */
using System.Collections.Generic;
using System.Reflection;
using MideVio.Core.Extensions;
using MideVio.Core.Network;
using MideVio.Features.Calls;
using MideVio.Models;
using Xunit;

namespace MideVio.Tests;

[Collection("demo")]
public class CallsTests
{
    [Fact]
    public async Task LocalCallJoinsTheHistoryAndSurvivesAReload()
    {
        DemoMode.Shared.Activate();
        // A random eight-digit tail after 6 keeps the number unique, so Assert.Single isn't
        // tripped by calls saved in earlier runs.
        var number = $"6{Random.Shared.Next(10_000_000, 99_999_999)}";
        var start = DateTime.Now.AddMinutes(-1);
        CallViewModel.RegisterLocalCall(number, "Prueba", CallDirection.Outbound, CallStatus.Answered, start, 42);

        // A new process starts with nothing loaded: reset the shared store and read the disk again.
        var type = typeof(CallViewModel);
        type.GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        type.GetField("_localCalls", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new List<CallRecord>());

        var vm = new CallViewModel();
        await vm.LoadCallHistory();
        var call = Assert.Single(vm.CallHistory, c => c.CalleeNumber == number);
        // Local records have negative ids, while the server records checked next have positive
        // ones.
        Assert.True(call.Id < 0);
        Assert.Equal(42, call.Duration);
        Assert.Contains(vm.CallHistory, c => c.Id > 0);
    }

    [Fact]
    public void ContactMatcherResolvesOtherSpellingsOfANumber()
    {
        ContactMatcher.Shared.UpdateAppContacts([
            new Contact { FirstName = "Lucía", LastName = "Pérez", PhoneMobile = "600 123 456" },
            new Contact { FirstName = "Mario", PhoneWork = "+34 911 22 33 44" },
        ]);
        Assert.Equal("Lucía Pérez", ContactMatcher.Shared.ResolvedName("+34600123456"));
        Assert.Equal("Mario", ContactMatcher.Shared.ResolvedName("911223344"));
        // A number one digit away from Lucía's matches no one.
        Assert.Null(ContactMatcher.Shared.ResolvedName("600 123 457"));
    }
}
