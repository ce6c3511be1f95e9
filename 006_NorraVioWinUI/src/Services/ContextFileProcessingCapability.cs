/*
 * Names how a context file can be processed, ranging from unsupported, through text or structured
 * extraction, to transcription candidates.
 */
namespace NorraVio.WinUI.Services;

public enum ContextFileProcessingCapability
{
    Unsupported,
    TextSupported,
    AlreadyText,
    TextExtractable,
    StructuredExtractable,
    MetadataOnlyPlaceholder,
    TeacherContextMediaTranscriptionCandidate,
    TeacherContextAudioTranscriptionCandidate
}
