/*
 * Kinds of representation a source can have: the original file or text, extracted and OCR text,
 * transcripts and image descriptions, teacher edits, excerpts, or metadata only. OriginalFile is
 * value 0.
 */
namespace NorraVio.WinUI.Models;

public enum SourceRepresentationKind
{
    OriginalFile,
    OriginalText,
    OriginalExtraction,
    DeterministicExtraction,
    DeterministicExtractedText,
    ExtractedText,
    OcrText,
    OcrVisionTranscript,
    AiTranscript,
    AudioTranscript,
    ImageDescription,
    EldeNorTranscript,
    EldeNorImageDescription,
    EldeNorDocumentUnderstanding,
    EldeNorVisualOrScanned,
    TeacherEdited,
    WrittenNote,
    RelevantExcerpt,
    MetadataOnly,
    LegacyAmbiguous
}
