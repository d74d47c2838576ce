using System.Net.Http;

namespace MideVio.Core.Network;

/// <summary>One request route: its kind, the id or number it is about, its path and its verb.</summary>
public sealed class APIEndpoint
{
    public EndpointKind Kind { get; }
    /// <summary>The number, call id or conversation id the route is about, as text.</summary>
    public string? Arg { get; }
    /// <summary>Path below <see cref="APIConfig.BaseURL"/>, with its query.</summary>
    public string Path { get; }
    public HttpMethod Method { get; }

    private APIEndpoint(EndpointKind kind, string path, HttpMethod? method = null, string? arg = null)
    {
        Kind = kind; Path = path; Arg = arg;
        Method = method ?? (kind.ToString().StartsWith("Update") ? HttpMethod.Put : HttpMethod.Get);
    }

    private const string Op = "/api/operator";
    private const string Conv = "/api/v2/conversations";

    private static APIEndpoint Action(EndpointKind kind, string path) => new(kind, path, HttpMethod.Post);

    public static APIEndpoint Me => new(EndpointKind.Me, "/api/me");
    public static APIEndpoint Contacts => new(EndpointKind.Contacts, "/api/contacts");
    public static APIEndpoint CallHistory => new(EndpointKind.CallHistory, "/api/calls");

    public static APIEndpoint ExtensionByNumber(string number) =>
        new(EndpointKind.ExtensionByNumber, $"/api/extensions/by-number/{number}", arg: number);
    public static APIEndpoint VoipnowSettings(int id) => new(EndpointKind.VoipnowSettings, $"/api/extensions/{id}/voipnow", arg: $"{id}");
    public static APIEndpoint UpdateGeneral(int id) => new(EndpointKind.UpdateGeneral, $"/api/extensions/{id}/general", arg: $"{id}");
    public static APIEndpoint UpdateVoicemail(int id) => new(EndpointKind.UpdateVoicemail, $"/api/extensions/{id}/voicemail", arg: $"{id}");
    public static APIEndpoint UpdateRecording(int id) => new(EndpointKind.UpdateRecording, $"/api/extensions/{id}/recording", arg: $"{id}");
    public static APIEndpoint UpdateSip(int id) => new(EndpointKind.UpdateSip, $"/api/extensions/{id}/sip", arg: $"{id}");

    public static APIEndpoint BridgeStatus(string ext) => new(EndpointKind.BridgeStatus, $"/api/bridge/{ext}/status", arg: ext);
    public static APIEndpoint BridgeSaveAll(string ext) =>
        new(EndpointKind.BridgeSaveAll, $"/api/bridge/{ext}/save-all", HttpMethod.Post, ext);

    public static APIEndpoint OperatorPanel => new(EndpointKind.OperatorPanel, $"{Op}/panel");
    public static APIEndpoint OperatorExtensionCalls(string number, int? limit = null) =>
        new(EndpointKind.OperatorExtensionCalls,
            $"{Op}/extensions/{number}/calls{(limit is { } l ? $"?limit={l}" : "")}", arg: number);
    public static APIEndpoint OperatorCopilot(string callId) =>
        new(EndpointKind.OperatorCopilot, $"{Op}/copilot/{callId}", arg: callId);
    public static APIEndpoint OperatorHangup => Action(EndpointKind.OperatorHangup, $"{Op}/hangup");
    public static APIEndpoint OperatorHold => Action(EndpointKind.OperatorHold, $"{Op}/hold");
    public static APIEndpoint OperatorResume => Action(EndpointKind.OperatorResume, $"{Op}/resume");
    public static APIEndpoint OperatorTransfer => Action(EndpointKind.OperatorTransfer, $"{Op}/transfer");
    public static APIEndpoint OperatorPark => Action(EndpointKind.OperatorPark, $"{Op}/park");
    public static APIEndpoint OperatorRetrievePark => Action(EndpointKind.OperatorRetrievePark, $"{Op}/park/retrieve");
    public static APIEndpoint OperatorPickup => Action(EndpointKind.OperatorPickup, $"{Op}/pickup");
    public static APIEndpoint OperatorSetDND => Action(EndpointKind.OperatorSetDND, $"{Op}/dnd");
    public static APIEndpoint OperatorOriginate => Action(EndpointKind.OperatorOriginate, $"{Op}/originate");
    public static APIEndpoint OperatorMonitor => Action(EndpointKind.OperatorMonitor, $"{Op}/monitor");
    public static APIEndpoint OperatorQueueAgent => Action(EndpointKind.OperatorQueueAgent, $"{Op}/queue-agent");

    public static APIEndpoint ConvList => new(EndpointKind.ConvList, Conv);
    public static APIEndpoint ConvAgents => new(EndpointKind.ConvAgents, $"{Conv}/agents");
    public static APIEndpoint ConvDetail(int id) => new(EndpointKind.ConvDetail, $"{Conv}/{id}", arg: $"{id}");
    public static APIEndpoint ConvWindowStatus(int id) => new(EndpointKind.ConvWindowStatus, $"{Conv}/{id}/window", arg: $"{id}");
    public static APIEndpoint ConvMessages(int id, int afterId) =>
        new(EndpointKind.ConvMessages, $"{Conv}/{id}/messages?after_id={afterId}", arg: $"{id}");
    public static APIEndpoint ConvSend(int id) => new(EndpointKind.ConvSend, $"{Conv}/{id}/messages", HttpMethod.Post, $"{id}");
    public static APIEndpoint ConvTake(int id) => new(EndpointKind.ConvTake, $"{Conv}/{id}/take", HttpMethod.Post, $"{id}");
    public static APIEndpoint ConvClose(int id) => new(EndpointKind.ConvClose, $"{Conv}/{id}/close", HttpMethod.Post, $"{id}");
    public static APIEndpoint ConvTransfer(int id) => new(EndpointKind.ConvTransfer, $"{Conv}/{id}/transfer", HttpMethod.Post, $"{id}");
    public static APIEndpoint ConvTransferToAi(int id) =>
        new(EndpointKind.ConvTransferToAi, $"{Conv}/{id}/transfer-ai", HttpMethod.Post, $"{id}");
}

public static class EndpointKindExtensions
{
    /// <summary>
    /// Conversation routes that carry the operator's or customer's own text (translations,
    /// language, a first WhatsApp message) and answer a bare success.
    /// </summary>
    public static bool KeepsRawStrings(this EndpointKind kind) => kind is EndpointKind.ConvTranslateMessage
        or EndpointKind.ConvTranslateConversation or EndpointKind.ConvSetCustomerLanguage
        or EndpointKind.ConvStartWhatsapp;
}
