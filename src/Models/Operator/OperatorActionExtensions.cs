using System.Text.Json.Serialization;
using MideVio.Core.Network;

namespace MideVio.Models.Operator
{
    /// Etiquetas y valores de cable de <see cref="TransferType"/> y
    /// <see cref="SupervisorMode"/>.
    public static class OperatorActionExtensions
    {
        /// <summary>
        /// Every type other than Blind gets the attended label.
        /// </summary>
        public static string Label(this TransferType t) => t switch
        {
            TransferType.Blind => "Transferencia directa",
            _ => "Transferencia atendida",
        };

        /// <summary>
        /// The wire string comes from TolerantEnumConverter rather than being written here, so this
        /// extension needs no change when that mapping changes.
        /// </summary>
        public static string Raw(this TransferType t)
            => TolerantEnumConverter<TransferType>.ApiValue(t);

        /// Todos los modos, EN EL ORDEN en que se presentan al operador:
        /// del más discreto al más invasivo.
        public static readonly SupervisorMode[] SupervisorModes =
        {
            SupervisorMode.Listen,
            SupervisorMode.Whisper,
            SupervisorMode.Barge,
        };

        /// <summary>
        /// Unknown modes fall through to the barge wording, the most invasive label.
        /// </summary>
        public static string Label(this SupervisorMode m) => m switch
        {
            SupervisorMode.Listen => "Escuchar",
            SupervisorMode.Whisper => "Susurrar",
            _ => "Irrumpir",
        };

        /// Nombre del SF Symbol homólogo en iOS.
        public static string SfSymbol(this SupervisorMode m) => m switch
        {
            SupervisorMode.Listen => "ear.fill",
            SupervisorMode.Whisper => "mouth.fill",
            _ => "person.3.fill",
        };

        public static string Help(this SupervisorMode m) => m switch
        {
            SupervisorMode.Listen => "Escuchar la llamada sin que el agente ni el cliente lo perciban",
            SupervisorMode.Whisper => "Hablar solo con el agente; el cliente no te oye",
            _ => "Entrar en la conversación a tres bandas",
        };

        /// <summary>
        /// The wire string is taken from TolerantEnumConverter, the same as for TransferType.
        /// </summary>
        public static string Raw(this SupervisorMode m)
            => TolerantEnumConverter<SupervisorMode>.ApiValue(m);
    }
}
