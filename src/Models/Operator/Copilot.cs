/*
 * Immutable records for one call's copilot suggestion and the transcript lines it carries, with
 * non-null string defaults so a partly filled instance still has usable values.
 */
using System;
using System.Collections.Generic;
using MideVio.Core.Network;

namespace MideVio.Models.Operator
{
    /// Sugerencia para la llamada en curso: intención detectada, extensión
    /// a la que pasarla, sentimiento, resumen y transcripción.
    public sealed record CopilotSuggestion : IEquatable<CopilotSuggestion>
    {
        public string Intent { get; init; } = "";
        public string? SuggestedExtension { get; init; }
        public string? SuggestedName { get; init; }
        public string Reason { get; init; } = "";
        /// <summary>
        /// Defaults to "neutral" when no sentiment is given.
        /// </summary>
        public string Sentiment { get; init; } = "neutral";
        public string? Summary { get; init; }
        /// <summary>
        /// Starts as an empty list, not null; record equality compares this list by reference, so
        /// equal contents in separate lists still make two suggestions unequal.
        /// </summary>
        public List<CopilotLine> Transcript { get; init; } = new();
    }

    public sealed record CopilotLine : IEquatable<CopilotLine>
    {
        public string Id { get; init; } = "";
        public string Speaker { get; init; } = "";
        public string Text { get; init; } = "";
    }
}
