/*
 * Chat translation modes: off, read-only, or both directions.
 */
namespace MideVio.Features.Conversations;

public enum ChatTranslationMode { Off, Read, Bidirectional }
