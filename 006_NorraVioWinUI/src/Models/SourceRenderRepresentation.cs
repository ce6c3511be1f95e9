/*
 * Whether a source is rendered as its original, its transcript, or both.
 */
namespace NorraVio.WinUI.Models;

public enum SourceRenderRepresentation
{
    Original,
    Transcript,
    OriginalAndTranscript
}
