/*
 * Tests the app's Json settings against server-shaped payloads. A field may arrive as a number or
 * a string, and 0/1 or "0"/"1" read as booleans. Server spellings map onto the app's enums, and
 * dates come with or without the T separator. Items that can't be mapped, such as an extension
 * without a number or an unknown rule type, are dropped from their lists. Unknown enum text falls
 * back to the enum's default, and a CallRecord is written in snake_case and read back equal.
 */
using System.Collections.Generic;
using MideVio.Core.Network;
using MideVio.Models;
using MideVio.Models.Operator;
using Xunit;

namespace MideVio.Tests;

public class JsonTests
{
    [Fact]
    public void OperatorPanelSnapshotDecodes()
    {
        const string json = """
        {"success":true,"data":{
          "extensions":[
            {"number":1001,"name":"Ana","type":"user","department":"Ventas","presence":"on_call","dnd":0,
             "calls":[{"id":"c1","peer_number":"600111222","direction":"in","state":"hold","started_at":"2026-12-01T10:00:00"}]},
            {"number":"1002","presence":"registered","dnd":1},
            {"name":"sin número"}],
          "queues":[{"number":"800","name":"Soporte","waiting":2,"longest_wait_seconds":130,
             "agents":[{"number":"1001","name":"Ana","presence":"talking","paused":"1"}]}],
          "parked":[{"id":"p-1","lot":"701","peer_number":"611000000","since":"2026-12-01 10:05:00"}]}}
        """;
        var snap = Json.Deserialize<APIResponse<OperatorPanelSnapshot>>(json)!.Data;

        // The third extension has a name but no number and is dropped, leaving two.
        Assert.Equal(2, snap.Extensions.Count);
        var ana = snap.Extensions[0];
        // 1001 arrives as a JSON number and is read as the string "1001".
        Assert.Equal("1001", ana.Number);
        // Presence "on_call" maps to Talking, state "hold" to Held and direction "in" to Inbound.
        Assert.Equal(PresenceState.Talking, ana.Presence);
        Assert.Equal(LiveCallState.Held, ana.Calls[0].State);
        Assert.Equal(CallDirection.Inbound, ana.Calls[0].Direction);
        // Ana's only call is her CurrentCall even though it is on hold.
        Assert.Equal(ana.Calls[0], ana.CurrentCall);
        // Extension 1002 has no name, so Name falls back to its number.
        Assert.Equal("1002", snap.Extensions[1].Name);
        // Presence is "registered" but dnd is 1, so EffectivePresence reports Dnd.
        Assert.Equal(PresenceState.Dnd, snap.Extensions[1].EffectivePresence);

        var queue = Assert.Single(snap.Queues);
        // Two callers waiting and a longest wait of 130 seconds give High pressure.
        Assert.Equal(QueuePressure.High, queue.Pressure);
        // paused arrives as the string "1" and reads as true.
        Assert.True(queue.Agents[0].Paused);
        // A date with a space instead of T still parses.
        Assert.Equal(new DateTime(2026, 12, 1, 10, 5, 0), Assert.Single(snap.Parked).Since);
    }

    [Fact]
    public void ConversationWithMessagesDecodesServerDates()
    {
        var conv = Json.Deserialize<Conversation>("""
            {"id":7,"channel":"wa","status":"queued","contact_name":"Lucía","unread_count":3,
             "last_message_at":"2026-12-01 09:30:15"}
            """)!;
        Assert.Equal(ConversationChannel.WhatsApp, conv.Channel);
        // Status "queued" maps to Waiting, and channel "wa" maps to WhatsApp.
        Assert.Equal(ConversationStatus.Waiting, conv.Status);
        Assert.Equal(3, conv.UnreadCount);
        // SortTime here comes from last_message_at.
        Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 15), conv.SortTime);

        var messages = Json.Deserialize<List<ChatMessage>>("""
            [{"id":1,"conversation_id":7,"direction":"incoming","sender_type":"customer","body":"Hola",
              "created_at":"2026-12-01 09:30:00"},
             {"id":2,"conversation_id":7,"direction":"out","sender_type":"operator","body":"Buenos días",
              "created_at":"2026-12-01T09:31:00Z"}]
            """)!;
        // "incoming" and "out" are accepted as direction spellings beside the short forms.
        Assert.Equal(MessageDirection.Inbound, messages[0].Direction);
        Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), messages[0].CreatedAt);
        Assert.True(messages[1].IsOutbound);
    }

    [Fact]
    public void BridgeStatusReadsFlagsAndDropsUnknownRuleTypes()
    {
        var status = Json.Deserialize<BridgeStatusData>("""
            {"extension_number":"1001","dnd":1,"rules":[
              {"type":"always","destination":"600000001","enabled":1},
              {"type":"teleport","destination":"x","enabled":1},
              {"type":"busy","destination":"600000002","enabled":"0","timeout":20}]}
            """)!;
        Assert.True(status.Dnd);
        // The teleport rule has an unknown type and is left out, so only two rules remain. Its
        // neighbour's enabled "0", sent as a string, reads as false.
        Assert.Collection(status.Rules,
            r => { Assert.Equal(ForwardingType.Always, r.Type); Assert.True(r.Enabled); },
            r => { Assert.Equal(ForwardingType.Busy, r.Type); Assert.False(r.Enabled); Assert.Equal(20, r.Timeout); });
    }

    [Fact]
    public void UnknownEnumValueFallsBackToItsDefault()
    {
        // Unrecognised direction and status text doesn't make the whole record fail.
        var record = Json.Deserialize<CallRecord>("""{"id":1,"direction":"sideways","status":"weird","start_time":"2026-12-01 08:00:00"}""")!;
        Assert.Equal(CallDirection.Inbound, record.Direction);
        Assert.Equal(CallStatus.Answered, record.Status);
    }

    [Fact]
    public void CallRecordRoundTrips()
    {
        var record = new CallRecord
        {
            Id = 42, CallerNumber = "600111222", CalleeNumber = "1001", CalleeName = "Ana",
            Direction = CallDirection.Internal, Status = CallStatus.Voicemail,
            StartTime = new DateTime(2026, 12, 1, 8, 0, 0), EndTime = new DateTime(2026, 12, 1, 8, 1, 5), Duration = 65,
        };
        var json = Json.Serialize(record);
        // Properties are written in snake_case and enums as lowercase names.
        Assert.Contains("\"caller_number\":\"600111222\"", json);
        Assert.Contains("\"status\":\"voicemail\"", json);
        Assert.Equal(record, Json.Deserialize<CallRecord>(json));
    }
}
