/*
 * Drives OperatorService against the demo world. A refresh fills extensions, queues and parked
 * calls, and each action (originate, hold, resume, park, retrieve, transfer, DND) shows up in the
 * next snapshot. Every action goes through Act, and state is read only after a Refresh. Two tests
 * need no server: the panel view model's grouping and filters, and the layout store's favorites
 * and hidden sets being seen by a new instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MideVio.Core.Network;
using MideVio.Core.Operator;
using MideVio.Features.Operator;
using MideVio.Models;
using MideVio.Models.Operator;
using Xunit;

namespace MideVio.Tests;

[Collection("demo")]
public class OperatorTests
{
    private readonly OperatorService _service = OperatorService.Shared;

    public OperatorTests() => DemoMode.Shared.Activate();

    // An action posts, then announces its result through Notices, which needs WPF's dispatcher
    // and so fails here once the server (the demo world) has taken the action.
    private static async Task Act(Task action)
    {
        // Only FileNotFoundException is swallowed; any other failure of the action still fails the
        // test.
        try { await action; } catch (FileNotFoundException) { }
    }

    /// <summary>
    /// Single throws unless exactly one call on that extension has this peer, so the peers must not
    /// collide with calls already in the demo world.
    /// </summary>
    private LiveCall CallOf(string number, string peer) =>
        _service.Ext(number).Calls.Single(c => c.PeerNumber == peer);

    [Fact]
    public async Task RefreshFillsTheBoard()
    {
        await _service.Refresh();
        Assert.Contains(_service.Extensions, e => e.Number == "200" && e.Department == "Ventas");
        // The demo world has the queues 900 and 901, in that order.
        Assert.Equal(["900", "901"], _service.Queues.Select(q => q.Number));
        Assert.NotEmpty(_service.Parked);
        Assert.True(_service.HasLoadedOnce);
    }

    [Fact]
    public async Task ActionsChangeTheNextSnapshot()
    {
        await _service.Refresh();
        // A random peer starting with 9 lets CallOf find this test's call alone among calls left
        // in the shared demo world.
        var peer = $"9{Random.Shared.Next(10_000_000, 99_999_999)}";
        await Act(_service.Originate(peer, "401"));
        await _service.Refresh();
        var call = CallOf("401", peer);

        await Act(_service.Hold(call));
        await _service.Refresh();
        Assert.Equal(LiveCallState.Held, CallOf("401", peer).State);
        // Holding the call also shows in the extension's presence.
        Assert.Equal(PresenceState.Held, _service.Ext("401").Presence);

        await Act(_service.Resume(call));
        await _service.Refresh();
        Assert.Equal(LiveCallState.Talking, CallOf("401", peer).State);

        await Act(_service.Park(call));
        await _service.Refresh();
        // Parking removes the call from extension 401 altogether.
        Assert.Empty(_service.Ext("401").Calls);
        // Last picks the newest parked entry for this peer.
        var parked = _service.Parked.Last(p => p.PeerNumber == peer);

        await Act(_service.Retrieve(parked, "301"));
        await _service.Refresh();
        // Id and peer are matched together, so a lot id given to some other parked call doesn't
        // fail the check.
        Assert.DoesNotContain(_service.Parked, p => p.Id == parked.Id && p.PeerNumber == peer);
        var retrieved = CallOf("301", peer);

        await Act(_service.Transfer(retrieved, "501"));
        await _service.Refresh();
        Assert.Empty(_service.Ext("301").Calls.Where(c => c.PeerNumber == peer));
        // The transferred call leaves 301 and arrives ringing at 501.
        Assert.Equal(LiveCallState.Ringing, CallOf("501", peer).State);

        await Act(_service.SetDND("101", true));
        await _service.Refresh();
        Assert.True(_service.Ext("101").Dnd);
        // DND is switched back off so extension 101 is as before for later tests.
        await Act(_service.SetDND("101", false));
    }

    [Fact]
    public async Task ParkedCallsNeverShareALot()
    {
        // Three random peers starting with 8 keep these calls apart from those of other tests.
        var peers = Enumerable.Range(0, 3).Select(_ => $"8{Random.Shared.Next(10_000_000, 99_999_999)}").ToList();
        foreach (var peer in peers) await Act(_service.Originate(peer, "400"));
        await _service.Refresh();
        ParkedCall ParkedOf(string peer) => _service.Parked.Single(p => p.PeerNumber == peer);

        // Parking two, retrieving the first and parking a third frees a lot between parks. The
        // assertion then checks that no two parked calls share an id.
        await Act(_service.Park(CallOf("400", peers[0])));
        await Act(_service.Park(CallOf("400", peers[1])));
        await _service.Refresh();
        await Act(_service.Retrieve(ParkedOf(peers[0]), "400"));
        await Act(_service.Park(CallOf("400", peers[2])));
        await _service.Refresh();
        Assert.Equal(_service.Parked.Count, _service.Parked.Select(p => p.Id).Distinct().Count());

        await Act(_service.Retrieve(ParkedOf(peers[2]), "400"));
        await _service.Refresh();
        // Retrieving peers[2] must leave peers[1] parked.
        Assert.Contains(_service.Parked, p => p.PeerNumber == peers[1]);
    }

    [Fact]
    public void PanelFiltersAndGroups()
    {
        var exts = new List<OperatorExtensionDTO>
        {
            new() { Number = "100", Name = "Marta Gómez", Department = "Recepción", Presence = PresenceState.Available },
            new() { Number = "200", Name = "Carlos Ruiz", Department = "Ventas", Presence = PresenceState.Talking,
                    Calls = [new LiveCall { Id = "c1", PeerNumber = "611", PeerName = "Olivo" }] },
            new() { Number = "201", Name = "Nuria Pérez", Department = "Ventas", Presence = PresenceState.Offline },
            new() { Number = "202", Name = "Diego", Department = "Ventas", Presence = PresenceState.Ringing },
        };
        var layout = new OperatorLayout { GroupMode = GroupMode.Department };
        var vm = new OperatorPanelViewModel();

        var sections = vm.Sections(exts, layout);
        // Sections follow the department titles in order.
        Assert.Equal(["Recepción", "Ventas"], sections.Select(s => s.Title));
        // Order() is used because the order within a section isn't fixed here.
        Assert.Equal(["200", "201", "202"], sections[1].Items.Select(e => e.Number).Order());

        // Search also reaches into calls: "olivo" matches only the peer name on 200's call.
        vm.SearchText = "olivo";
        Assert.Equal("200", vm.Sections(exts, layout).Single().Items.Single().Number);
        // Department text matches too, giving the three Ventas extensions in one section.
        vm.SearchText = "ventas";
        Assert.Equal(3, vm.Sections(exts, layout).Single().Items.Count);

        vm.SearchText = "";
        vm.StatusFilter = OperatorPanelViewModel.StatusFilterOption.Ringing;
        Assert.Equal("202", vm.Sections(exts, layout).Single().Items.Single().Number);
        vm.StatusFilter = OperatorPanelViewModel.StatusFilterOption.Offline;
        Assert.Equal("201", vm.Sections(exts, layout).Single().Items.Single().Number);
        // Favorites and hidden live on the layout passed in, not on the view model.
        layout.Favorites.Add("100");
        layout.Hidden.Add("201");
        vm.StatusFilter = OperatorPanelViewModel.StatusFilterOption.Favorites;
        Assert.Equal("100", vm.Sections(exts, layout).Single().Items.Single().Number);
        vm.StatusFilter = OperatorPanelViewModel.StatusFilterOption.Offline;
        // 201 is now hidden, so the Offline filter finds nothing and no empty section is returned.
        Assert.Empty(vm.Sections(exts, layout));
    }

    [Fact]
    public void LayoutFavouritesAndHiddenSurviveAReload()
    {
        var store = OperatorLayoutStore.Shared;
        // A random number keeps this from touching flags saved for real extensions.
        var number = $"{Random.Shared.Next(1000, 9999)}";
        store.ToggleFavorite(number);
        store.ToggleHidden(number);

        // A new instance built through the non-public constructor stands for the next start of the
        // app, and it sees the toggles only through what the store saved.
        var reloaded = (OperatorLayoutStore)Activator.CreateInstance(typeof(OperatorLayoutStore), nonPublic: true)!;
        Assert.True(reloaded.IsFavorite(number));
        Assert.True(reloaded.IsHidden(number));

        // Toggling again clears both flags and leaves the store as it was.
        store.ToggleFavorite(number);
        store.ToggleHidden(number);
    }
}
