/*
 * Names where a transcript review began; StandaloneContext, not Unknown, is the default value.
 */
namespace NorraVio.WinUI.Services;

public enum TranscriptReviewOrigin
{
    StandaloneContext,
    Materials,
    Worksheet,
    Lesson,
    Sequence,
    Evaluation,
    Unknown,
}
