/*
 * Checks that the extension settings view model turns a server settings JSON payload into its form
 * properties, and that the forwarding view model, loaded with no extension, offers every
 * forwarding type and leaves all of them disabled. The first test calls the non-public
 * PopulateFromSettings through reflection. Renaming that method or changing its signature
 * therefore fails at run time, not at compile time.
 */
using System.Linq;
using System.Reflection;
using MideVio.Core.Network;
using MideVio.Features.Forwarding;
using MideVio.Features.Settings;
using MideVio.Models;
using Xunit;

namespace MideVio.Tests;

public class SettingsTests
{
    [Fact]
    public void ServerSettingsFillTheExtensionSettingsForm()
    {
        // The null-forgiving operator assumes the fixed payload parses. Only its Data part is
        // handed to the view model.
        var settings = Json.Deserialize<APIResponse<VoipnowSettings>>("""
            {"success":true,"data":{
              "terminal":{"registered":1,"dnd":1,"noAnswer":0},
              "voicemail":{"status":1,"directory":2,"autoDelDays":7,"exitToOperator":"100"},
              "recording":{"status":0,"trigger":2},
              "sip":{"dtmf":"inband","sipTransport":"tls","forceMWI":1}}}
            """)!.Data;
        var vm = new ExtensionSettingsViewModel();
        typeof(ExtensionSettingsViewModel).GetMethod("PopulateFromSettings", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, [settings]);

        Assert.True(vm.DndEnabled);
        Assert.True(vm.CallWaitingEnabled);
        Assert.Equal(0, vm.NoAnswerTimeout);
        Assert.True(vm.VmActive);
        Assert.Equal("message", vm.VmNotify);
        Assert.True(vm.VmDirectory);
        Assert.False(vm.VmEnvelope);
        Assert.Equal("7", vm.VmAutoDelDays);
        Assert.Equal("100", vm.VmExitOperator);
        Assert.False(vm.RecActive);
        Assert.Equal(2, vm.RecTrigger);
        // The sip block in the payload has no encryption field, yet "None" is expected here.
        Assert.Equal(("inband", "tls", "None"), (vm.SipDtmf, vm.SipTransport, vm.SipEncryption));
        Assert.True(vm.SipQualify);
        Assert.True(vm.SipForceMWI);
        Assert.False(vm.SipPublishStatus);
    }

    [Fact]
    public async Task ForwardingWithoutAnExtensionOffersEveryRule()
    {
        var vm = new ForwardingViewModel();
        await vm.Load();
        // Both sides are sorted, so the order of the listed rules does not matter. A missing or
        // duplicated forwarding type still fails the comparison.
        Assert.Equal(Enum.GetValues<ForwardingType>().Order(), vm.Rules.Select(r => r.Type).Order());
        Assert.All(vm.Rules, r => Assert.False(r.Enabled));
        Assert.NotNull(vm.StatusMessage);
    }
}
