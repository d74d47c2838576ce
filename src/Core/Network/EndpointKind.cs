/*
 * Names the server endpoints the client addresses, grouped by area: auth, extensions and settings,
 * bridge, call history and calls, operator panel actions, contacts, push tokens and conversations.
 */
namespace MideVio.Core.Network;

public enum EndpointKind
{
    Login, VerifyOTP, Logout, Me,
    Extensions, ExtensionByNumber, ExtensionDetail, VoipnowSettings,
    UpdateGeneral, UpdateVoicemail, UpdateRecording, UpdateSip,
    BridgeStatus, BridgeSetDND, BridgeSetForwarding, BridgeSaveAll,
    CallHistory, CallDetail, MakeCall, TransferCall,
    OperatorPanel, OperatorExtensionCalls,
    OperatorTransfer, OperatorHangup, OperatorHold, OperatorResume, OperatorPark,
    OperatorRetrievePark, OperatorPickup, OperatorOriginate, OperatorMonitor,
    OperatorSetDND, OperatorQueueAgent, OperatorCopilot,
    Contacts, ContactDetail, ContactCreate, ContactSearch,
    RegisterPushToken, UnregisterPushToken,
    /// <summary>
    /// Conv entries cover conversation listing, messaging, handoff, translation and media upload.
    /// </summary>
    ConvList, ConvDetail, ConvMessages, ConvSend, ConvTake, ConvTransfer,
    ConvTransferToAi, ConvClose, ConvAgents, ConvAiProfiles, ConvWindowStatus, ConvTemplates, ConvStartWhatsapp,
    ConvTranslateMessage, ConvTranslateConversation, ConvSetCustomerLanguage, ConvUploadMedia
}
