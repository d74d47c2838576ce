/*
 * Holds one forwarding rule as an observable object whose generated properties notify bindings
 * when they change.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Core.Network;

namespace MideVio.Models;

/// <summary>A call-forwarding rule attached to an extension (always, busy, no answer, unavailable).</summary>
public sealed partial class ForwardingRule : ObservableObject
{
    public int? Id { get; init; }

    [ObservableProperty][property: JsonConverter(typeof(StrictEnumConverter<ForwardingType>))]
    private ForwardingType _type;

    [ObservableProperty] private string _destination = "";
    [ObservableProperty] private string? _destinationName;

    /// <summary>
    /// Enabled is read through FlexibleBoolConverter rather than the default bool handling.
    /// </summary>
    [ObservableProperty][property: JsonConverter(typeof(FlexibleBoolConverter))]
    private bool _enabled;

    [ObservableProperty] private int? _timeout;

    /// <summary>
    /// The name wins whenever it is not null, even if empty, and this property is never serialized.
    /// </summary>
    [JsonIgnore] public string DisplayDestination => DestinationName ?? Destination;
}
