/*
 * Holds a logged call record whose display helpers are left out of JSON, and extension methods
 * that map call direction and status to icon names, Spanish labels and hex colour strings.
 * ActiveCall tracks a live call. Its state, start time, hold, mute and speaker fields raise change
 * notifications through the MVVM toolkit, while elapsed time is recomputed from the local clock on
 * every read.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MideVio.Models;

public sealed record CallRecord
{
    public int Id { get; init; }
    public int TenantId { get; init; }
    public int? ExtensionId { get; init; }
    public string CallerNumber { get; init; } = "";
    public string? CallerName { get; init; }
    public string CalleeNumber { get; init; } = "";
    public string? CalleeName { get; init; }
    public CallDirection Direction { get; init; }
    public CallStatus Status { get; init; }
    public DateTime StartTime { get; init; }
    public DateTime? EndTime { get; init; }
    public int? Duration { get; init; }
    public string? RecordingUrl { get; init; }
    public string? Transcription { get; init; }
    public string? Sentiment { get; init; }

    // Computed helpers
    [JsonIgnore] public string DisplayName => Direction == CallDirection.Inbound ? (CallerName ?? CallerNumber) : (CalleeName ?? CalleeNumber);
    [JsonIgnore] public string DisplayNumber => Direction == CallDirection.Inbound ? CallerNumber : CalleeNumber;
    [JsonIgnore] public string FormattedDuration
    {
        get
        {
            // A null Duration gives "0:00"; otherwise 125 seconds gives mm=2, ss=5, which yields
            // "2:05".
            if (Duration is not int s) return "0:00";
            var mm = s / 60; var ss = s % 60;
            return $"{mm}:{ss:00}";
        }
    }
}

public static class CallEnumExtensions
{
    /// <summary>
    /// Any direction other than Inbound or Outbound gets the third icon name.
    /// </summary>
    public static string Icon(this CallDirection d) => d switch
    {
        CallDirection.Inbound => "phone.arrow.down.left",
        CallDirection.Outbound => "phone.arrow.up.right",
        _ => "arrow.left.arrow.right"
    };

    /// <summary>
    /// Statuses not listed here get an empty label.
    /// </summary>
    public static string DisplayName(this CallStatus s) => s switch
    {
        CallStatus.Answered => "Contestada",
        CallStatus.Missed => "Perdida",
        CallStatus.Busy => "Ocupado",
        CallStatus.Failed => "Fallida",
        CallStatus.Voicemail => "Buzón de voz",
        _ => ""
    };

    /// <summary>
    /// Colours are six hex digits with no leading '#'; Missed and Failed share one value, and
    /// unlisted statuses get the fallback.
    /// </summary>
    public static string Color(this CallStatus s) => s switch
    {
        CallStatus.Answered => "00B894",
        CallStatus.Missed => "E74C3C",
        CallStatus.Busy => "F39C12",
        CallStatus.Failed => "E74C3C",
        CallStatus.Voicemail => "6C5CE7",
        _ => "636E72"
    };
}

public sealed partial class ActiveCall : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();
    public string RemoteNumber { get; }
    public string? RemoteName { get; }
    public CallDirection Direction { get; }

    /// <summary>
    /// The toolkit generates State, StartTime and the other properties from these fields; the
    /// constructor sets _state directly, so no change notification fires there.
    /// </summary>
    [ObservableProperty] private ActiveCallState _state;
    [ObservableProperty] private DateTime? _startTime;
    [ObservableProperty] private bool _isOnHold;
    [ObservableProperty] private bool _isMuted;
    [ObservableProperty] private bool _isSpeaker;

    public ActiveCall(string remoteNumber, string? remoteName, CallDirection direction, ActiveCallState state)
    {
        RemoteNumber = remoteNumber; RemoteName = remoteName; Direction = direction; _state = state;
    }

    public string DisplayName => RemoteName ?? RemoteNumber;
    /// <summary>
    /// This is zero until StartTime is set and raises no notification as time passes, so callers
    /// must re-read it.
    /// </summary>
    public TimeSpan Elapsed => StartTime is DateTime d ? DateTime.Now - d : TimeSpan.Zero;
    public string FormattedElapsed
    {
        get
        {
            var total = (int)Elapsed.TotalSeconds;
            // 3725 seconds gives h=1, m=2, s=5, which yields "1:02:05"; 125 seconds gives "02:05".
            var h = total / 3600; var m = (total % 3600) / 60; var s = total % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
        }
    }
}
