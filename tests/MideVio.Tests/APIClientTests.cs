/*
 * Checks the API client against demo mode's simulated server. A panel snapshot comes back with
 * extensions and queues, and a hangup posted for one of its calls removes that call from the next
 * snapshot. The conversations list holds both WhatsApp and voice items, and the endpoint table
 * maps each case to its path, argument and HTTP verb. The "demo" collection keeps xUnit from
 * running this class in parallel with the other classes in that collection, which also activate
 * the shared DemoMode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using MideVio.Core.Conversations;
using MideVio.Core.Network;
using MideVio.Models;
using MideVio.Models.Operator;
using Xunit;

namespace MideVio.Tests;

[Collection("demo")]
public class APIClientTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so demo mode is activated before every test, not
    /// once.
    /// </summary>
    public APIClientTests() => DemoMode.Shared.Activate();

    [Fact]
    public async Task DemoPanelAnswersAndActionsChangeTheNextSnapshot()
    {
        var api = APIClient.Shared;
        var snap = (await api.Get<APIResponse<OperatorPanelSnapshot>>(APIEndpoint.OperatorPanel)).Data;
        Assert.NotEmpty(snap.Extensions);
        Assert.NotEmpty(snap.Queues);

        // This takes the first live call on any extension; First throws if the demo data has no
        // calls at all.
        var call = snap.Extensions.SelectMany(e => e.Calls).First();
        var ack = await api.Request<APIResponse<OperatorActionResult>>(APIEndpoint.OperatorHangup,
            new Dictionary<string, object> { ["call_id"] = call.Id });
        Assert.True(ack.Success);

        var next = (await api.Get<APIResponse<OperatorPanelSnapshot>>(APIEndpoint.OperatorPanel)).Data;
        // The check is by id, so the hangup must have changed the server's state, not just been
        // acknowledged.
        Assert.DoesNotContain(next.Extensions.SelectMany(e => e.Calls), c => c.Id == call.Id);
    }

    [Fact]
    public async Task DemoConversationsListComesBack()
    {
        var list = await APIClient.Shared.Request<ConvResponse<List<Conversation>>>(
            APIEndpoint.ConvList, query: new Dictionary<string, string> { ["compact"] = "1" });
        Assert.True(list.Success);
        Assert.Contains(list.Data!, c => c.Channel == ConversationChannel.WhatsApp);
        Assert.Contains(list.Data!, c => c.Channel == ConversationChannel.Voice);
    }

    [Fact]
    public void EndpointsHavePathsAndVerbs()
    {
        Assert.Equal(("/api/operator/panel", HttpMethod.Get), (APIEndpoint.OperatorPanel.Path, APIEndpoint.OperatorPanel.Method));
        Assert.Equal(HttpMethod.Post, APIEndpoint.OperatorHangup.Method);
        // The limit is appended to the path as a query string, while Arg carries the extension
        // number on its own.
        Assert.Equal("/api/operator/extensions/1001/calls?limit=20", APIEndpoint.OperatorExtensionCalls("1001", 20).Path);
        Assert.Equal("1001", APIEndpoint.OperatorExtensionCalls("1001").Arg);

        // ConvMessages(42, 900) puts 900 into after_id and keeps the id 42 as the text "42" in
        // Arg.
        var messages = APIEndpoint.ConvMessages(42, 900);
        Assert.Equal(("/api/v2/conversations/42/messages?after_id=900", "42", HttpMethod.Get),
            (messages.Path, messages.Arg, messages.Method));
        Assert.Equal(HttpMethod.Post, APIEndpoint.ConvTake(42).Method);

        Assert.Equal(("/api/extensions/7/voicemail", HttpMethod.Put),
            (APIEndpoint.UpdateVoicemail(7).Path, APIEndpoint.UpdateVoicemail(7).Method));
        Assert.Equal(HttpMethod.Get, APIEndpoint.VoipnowSettings(7).Method);

        Assert.Equal(HttpMethod.Get, APIEndpoint.BridgeStatus("1001").Method);
        Assert.Equal(("/api/bridge/1001/save-all", HttpMethod.Post),
            (APIEndpoint.BridgeSaveAll("1001").Path, APIEndpoint.BridgeSaveAll("1001").Method));
    }
}
