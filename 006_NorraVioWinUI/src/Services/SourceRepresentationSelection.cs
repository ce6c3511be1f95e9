/*
 * Lists the ways a source can be represented: preferred, original, transcript, both, or an
 * excerpt.
 */
namespace NorraVio.WinUI.Services;

public enum SourceRepresentationSelection
{
    Preferred,
    Original,
    Transcript,
    OriginalAndTranscript,
    RelevantExcerpt,
}
