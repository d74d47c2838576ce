using System.Collections.Generic;
using System.Text.Json.Serialization;
using MideVio.Core.Network;

namespace MideVio.Models.Operator
{
    /// Un agente dentro de la cola que seguimos en el panel de operador:
    /// presencia, pausa y la extension con la que esta hablando, si habla.
    public sealed record QueueAgent
    {
        public string Number { get; init; } = "";
        public string Name { get; init; } = "";

        // PresenceState viene del modelo del buzon unificado (Models/PresenceState.cs).
        public PresenceState Presence { get; init; } = PresenceState.Offline;

        [JsonConverter(typeof(FlexibleBoolConverter))]
        public bool Paused { get; init; }
        public string? TalkingTo { get; init; }
        public int? CallsToday { get; init; }

        /// <summary>
        /// The queue number doubles as the identity, so two agents with the same number count as
        /// the same item.
        /// </summary>
        [JsonIgnore]
        public string Id => Number;
    }

    /// Una cola de llamadas entrantes que supervisa el operador.
    public sealed record QueueStatus
    {
        public string Number { get; init; } = "";
        public string Name { get; init; } = "";
        public int Waiting { get; init; }
        public int LongestWaitSeconds { get; init; }
        public int AgentsAvailable { get; init; }
        public int AgentsBusy { get; init; }
        public int AgentsPaused { get; init; }
        public int? AnsweredToday { get; init; }
        public int? AbandonedToday { get; init; }
        public double? SlaPercent { get; init; }
        public List<QueueAgent> Agents { get; init; }

        [JsonIgnore]
        public string Id => Number;

        /// <summary>
        /// This total comes from the three counters, not from the Agents list, so it can differ
        /// from Agents.Count.
        /// </summary>
        [JsonIgnore]
        public int AgentsTotal => AgentsAvailable + AgentsBusy + AgentsPaused;

        [JsonIgnore]
        public QueuePressure Pressure
        {
            get
            {
                // Pressure is derived from the counts alone. For example, 0 waiting is Calm
                // whatever the wait time, 3 waiting with a 90 s wait is Moderate, and 3 waiting
                // with a 120 s wait or 5 waiting is High.
                if (Waiting == 0) return QueuePressure.Calm;
                if (Waiting >= 5 || LongestWaitSeconds >= 120) return QueuePressure.High;
                return QueuePressure.Moderate;
            }
        }
    }

    /// Tinte hexadecimal (sin '#') para pintar un <see cref="QueuePressure"/>
    /// — verde/naranja/rojo.
    public static class QueuePressureExtensions
    {
        /// <summary>
        /// Any value other than Calm and Moderate falls through to red, including values added to
        /// the enum later.
        /// </summary>
        public static string ColorHex(this QueuePressure p) => p switch
        {
            QueuePressure.Calm => "00B894",
            QueuePressure.Moderate => "F39C12",
            _ => "E74C3C",
        };
    }

    /// La vista completa del panel: extensiones + esperas + colas de un golpe.
    public sealed record OperatorPanelSnapshot
    {
        [JsonConverter(typeof(SkippingListConverter<OperatorExtensionDTO>))]
        public List<OperatorExtensionDTO> Extensions { get; init; } = new();

        [JsonConverter(typeof(SkippingListConverter<ParkedCall>))]
        public List<ParkedCall> Parked { get; init; } = new();

        [JsonConverter(typeof(SkippingListConverter<QueueStatus>))]
        public List<QueueStatus> Queues { get; init; } = new();
    }
}
